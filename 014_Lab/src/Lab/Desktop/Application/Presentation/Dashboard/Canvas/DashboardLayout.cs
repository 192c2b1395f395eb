namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

using Lab.Desktop.Domain.Features.Dashboard.Definitions;

/// <summary>
/// Pure, framework-free layout math for placement on a dashboard grid.
/// </summary>
public static class DashboardLayout
{
    /// <summary>Clamps a rect inside a columns-by-rows grid, at least 1x1 and fully in bounds.</summary>
    public static CellRect Clamp(CellRect rect, int columns, int rows)
    {
        // Columns or rows below 1 still yield a 1x1 rect, so the result is at least 1x1 even on an
        // empty grid, though it then cannot be in bounds.
        var w = Math.Clamp(rect.W, 1, Math.Max(1, columns));
        var h = Math.Clamp(rect.H, 1, Math.Max(1, rows));
        // Position is clamped after size, so a rect pushed off the right or bottom edge slides
        // back by its own width: with 10 columns, X 9 and W 3 gives X 7.
        var x = Math.Clamp(rect.X, 0, Math.Max(0, columns - w));
        var y = Math.Clamp(rect.Y, 0, Math.Max(0, rows - h));
        return new CellRect(x, y, w, h);
    }

    /// <summary>True when the two rects share any cell.</summary>
    public static bool Overlaps(CellRect a, CellRect b)
    {
        // Right and Bottom are exclusive, so rects that only touch along an edge do not overlap.
        return a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;
    }

    /// <summary>True when the rect sits fully inside the grid and every dimension is at least 1.</summary>
    public static bool CanPlace(CellRect rect, int columns, int rows)
    {
        return rect.X >= 0
            && rect.Y >= 0
            && rect.W >= 1
            && rect.H >= 1
            && rect.Right <= columns
            && rect.Bottom <= rows;
    }

    /// <summary>True when the component sits fully inside the grid.</summary>
    public static bool CanPresent(DashboardComponent component, int columns, int rows)
    {
        return CanPlace(new CellRect(component.X, component.Y, component.W, component.H), columns, rows);
    }

    /// <summary>
    /// Scans rows top to bottom, then columns left to right, within the columns-by-rows grid and
    /// returns the first rect of size w-by-h (clamped to the grid) that overlaps no occupied rect,
    /// or null when none is free, so the caller can make room rather than force a position.
    /// </summary>
    public static CellRect? FindFirstFreeCell(
        int w,
        int h,
        IEnumerable<CellRect> occupied,
        int columns,
        int rows)
    {
        var wanted = Clamp(new CellRect(0, 0, w, h), columns, rows);
        // The occupied sequence is materialised once because it is scanned for every candidate
        // cell.
        var taken = occupied as IReadOnlyList<CellRect> ?? [.. occupied];

        // The bound includes rows minus height, so a rect can sit flush against the bottom edge;
        // the column bound does the same for the right edge.
        for (var y = 0; y <= rows - wanted.H; y++)
        {
            for (var x = 0; x <= columns - wanted.W; x++)
            {
                var candidate = new CellRect(x, y, wanted.W, wanted.H);

                if (!taken.Any(other => Overlaps(candidate, other)))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The first free rect of size w-by-h, or the clamped rect at the grid's origin when none is free.
    /// </summary>
    public static CellRect FindPlacement(int w, int h, IEnumerable<CellRect> occupied, int columns, int rows)
    {
        // The origin fallback may overlap existing components.
        return FindFirstFreeCell(w, h, occupied, columns, rows)
            ?? Clamp(new CellRect(0, 0, w, h), columns, rows);
    }
}
