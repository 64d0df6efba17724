namespace Launcher.Core.Configuration;

public enum ScaleMode
{
    None,
    Uniform,
    UniformToFill,
    Stretch
}

public enum LayoutElementType
{
    Label,
    ImageButton,
    Widget,
    ProgressBar
}

/// <summary>
/// The default TopLeft keeps an element in place when the canvas changes size.
/// </summary>
public enum LayoutAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    Center,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
    StretchHorizontal,
    StretchVertical,
    Stretch
}

public enum TextAlignment
{
    MiddleLeft,
    MiddleCenter,
    MiddleRight
}

/// <summary>
/// The default None draws media at its own size.
/// </summary>
public enum MediaFit
{
    None
}

/// <summary>
/// The default None means the element shows no widget icon.
/// </summary>
public enum WidgetIcon
{
    None,
    Minimize,
    Close
}

/// <summary>
/// Default is the plain widget; icon buttons choose IconOnly.
/// </summary>
public enum WidgetVariant
{
    Default,
    IconOnly
}
