/*
 * Adjusts a dragged element's bounds in the layout editor, first to a grid and then to the edges
 * and centers of other elements within a pixel threshold. It reports the lines it snapped to as
 * guides.
 */
using Launcher.Core.Configuration;

namespace Launcher.Core.Editor;

public static class SnapService
{
    public static BoundsDocument Snap(BoundsDocument candidate, IEnumerable<LayoutElement> others, int gridSize, int threshold, out IReadOnlyList<int> verticalGuides, out IReadOnlyList<int> horizontalGuides)
    {
        var result = candidate.Clone();
        var vertical = new List<int>();
        var horizontal = new List<int>();
        if (gridSize > 1)
        {
            // Math.Round rounds midpoints to even, so with a grid of 10, an X of 23 becomes 20, 27
            // becomes 30 and 25 becomes 20.
            result.X = (int)Math.Round(result.X / (double)gridSize) * gridSize;
            result.Y = (int)Math.Round(result.Y / (double)gridSize) * gridSize;
        }
        // Edges are taken once from the grid-snapped box, and later matches overwrite result.X or
        // result.Y, so the last element that matches decides the final position.
        var left = result.X;
        var centerX = result.X + result.Width / 2;
        var right = result.X + result.Width;
        var top = result.Y;
        var centerY = result.Y + result.Height / 2;
        var bottom = result.Y + result.Height;
        foreach (var other in others)
        {
            var xValues = new[] { other.Bounds.X, other.Bounds.X + other.Bounds.Width / 2, other.Bounds.X + other.Bounds.Width };
            var yValues = new[] { other.Bounds.Y, other.Bounds.Y + other.Bounds.Height / 2, other.Bounds.Y + other.Bounds.Height };
            foreach (var x in xValues)
            {
                // For each target line, the left, center and right edges are tried in that order,
                // and the distance limit is inclusive.
                if (Math.Abs(left - x) <= threshold) { result.X = x; vertical.Add(x); }
                else if (Math.Abs(centerX - x) <= threshold) { result.X = x - result.Width / 2; vertical.Add(x); }
                else if (Math.Abs(right - x) <= threshold) { result.X = x - result.Width; vertical.Add(x); }
            }
            foreach (var y in yValues)
            {
                if (Math.Abs(top - y) <= threshold) { result.Y = y; horizontal.Add(y); }
                else if (Math.Abs(centerY - y) <= threshold) { result.Y = y - result.Height / 2; horizontal.Add(y); }
                else if (Math.Abs(bottom - y) <= threshold) { result.Y = y - result.Height; horizontal.Add(y); }
            }
        }
        verticalGuides = vertical.Distinct().ToArray();
        horizontalGuides = horizontal.Distinct().ToArray();
        return result;
    }
}
