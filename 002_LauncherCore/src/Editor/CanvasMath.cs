/*
 * Maps a fixed-size design canvas into an editor viewport and moves element bounds when the canvas
 * size changes. Calculate yields scale and centering offsets, and ToLogical inverts them to turn
 * viewport points back into canvas coordinates.
 */
using Launcher.Core.Configuration;

namespace Launcher.Core.Editor;

public readonly record struct CanvasTransform(double ScaleX, double ScaleY, double OffsetX, double OffsetY)
{
    public (double X, double Y) ToLogical(double x, double y) => ((x - OffsetX) / ScaleX, (y - OffsetY) / ScaleY);
}

public static class CanvasMath
{
    public static CanvasTransform Calculate(double viewportWidth, double viewportHeight, double canvasWidth, double canvasHeight, ScaleMode mode, double zoom = 1)
    {
        // Any non-positive size or zoom yields the identity transform instead of dividing by zero.
        if (viewportWidth <= 0 || viewportHeight <= 0 || canvasWidth <= 0 || canvasHeight <= 0 || zoom <= 0) return new CanvasTransform(1, 1, 0, 0);
        var scaleX = viewportWidth / canvasWidth;
        var scaleY = viewportHeight / canvasHeight;
        switch (mode)
        {
            case ScaleMode.None: scaleX = scaleY = zoom; break;
            // Example: a 1000x500 viewport, an 800x600 canvas and zoom 1 give ratios of 1.25 and
            // about 0.833. Uniform takes 0.833, so the rendered canvas is about 667x500 and the
            // offsets are about (167, 0).
            case ScaleMode.Uniform: scaleX = scaleY = Math.Min(scaleX, scaleY) * zoom; break;
            case ScaleMode.UniformToFill: scaleX = scaleY = Math.Max(scaleX, scaleY) * zoom; break;
            case ScaleMode.Stretch: scaleX *= zoom; scaleY *= zoom; break;
        }
        var renderedWidth = canvasWidth * scaleX;
        var renderedHeight = canvasHeight * scaleY;
        // Offsets center the rendered canvas and go negative when it is larger than the viewport,
        // as with UniformToFill or a zoom above one.
        return new CanvasTransform(scaleX, scaleY, (viewportWidth - renderedWidth) / 2, (viewportHeight - renderedHeight) / 2);
    }

    /// <summary>
    /// The two axes are resolved in separate switches, so each anchor acts once per axis; anchors
    /// not listed for an axis leave that axis unchanged.
    /// </summary>
    public static BoundsDocument ApplyAnchor(BoundsDocument bounds, LayoutAnchor anchor, int originalWidth, int originalHeight, int newWidth, int newHeight)
    {
        var result = bounds.Clone();
        var deltaWidth = newWidth - originalWidth;
        var deltaHeight = newHeight - originalHeight;
        switch (anchor)
        {
            case LayoutAnchor.TopCenter:
            case LayoutAnchor.Center:
            case LayoutAnchor.BottomCenter:
                // This is integer division: growing from 800 to 1001 wide gives a delta of 201 and
                // shifts X by 100.
                result.X += deltaWidth / 2; break;
            case LayoutAnchor.TopRight:
            case LayoutAnchor.MiddleRight:
            case LayoutAnchor.BottomRight:
                result.X += deltaWidth; break;
            case LayoutAnchor.StretchHorizontal:
            case LayoutAnchor.Stretch:
                result.Width = Math.Max(1, result.Width + deltaWidth); break;
        }
        switch (anchor)
        {
            case LayoutAnchor.MiddleLeft:
            case LayoutAnchor.Center:
            case LayoutAnchor.MiddleRight:
                result.Y += deltaHeight / 2; break;
            case LayoutAnchor.BottomLeft:
            case LayoutAnchor.BottomCenter:
            case LayoutAnchor.BottomRight:
                result.Y += deltaHeight; break;
            case LayoutAnchor.StretchVertical:
            case LayoutAnchor.Stretch:
                result.Height = Math.Max(1, result.Height + deltaHeight); break;
        }
        return result;
    }
}
