namespace Launcher.Core.Actions;

/// <summary>
/// What a layout element does when it is clicked. The default None means the element has no
/// action, as with plain labels and progress bars.
/// </summary>
public sealed class LauncherAction
{
    public LauncherActionType Type { get; set; }
}

public enum LauncherActionType
{
    None,
    OpenOptions,
    PlayGame,
    Minimize,
    Close,
    OpenWebsite,
    OpenRegister,
    CancelUpdate
}
