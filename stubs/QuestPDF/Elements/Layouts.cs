// Stand-in for QuestPDF: the column, row and table layouts the reports compose.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Items one below the other; a page ends between items, or inside an item that can be cut.</summary>
internal sealed class ColumnElement : Element
{
    public List<Slot> Items { get; init; } = [];

    public override double Width(RenderContext context, TextStyle style, double? height) =>
        Items.Count == 0 ? 0 : Items.Max(item => item.Width(context, style, null));

    public override double Height(RenderContext context, TextStyle style, double width) =>
        Items.Sum(item => item.Height(context, style, width));

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
        double y = box.Y;
        foreach (var item in Items)
        {
            double height = item.Height(context, style, box.Width);
            item.Draw(context, style, new XRect(box.X, y, box.Width, height));
            y += height;
        }
    }

    public override (Element? First, Element? Next) Split(RenderContext context, TextStyle style, double width, double available, bool force)
    {
        var first = new List<Slot>();
        double used = 0;
        for (int index = 0; index < Items.Count; index++)
        {
            var item = Items[index];
            double height = item.Height(context, style, width);
            if (used + height <= available + Tolerance)
            {
                first.Add(item);
                used += height;
                continue;
            }

            var (head, tail) = item.Split(context, style, width, available - used, force && first.Count == 0);
            if (head is not null)
            {
                first.Add((Slot)head);
            }

            var rest = new List<Slot>();
            if (tail is not null)
            {
                rest.Add((Slot)tail);
            }

            rest.AddRange(Items.Skip(index + 1));
            return (first.Count == 0 ? null : new ColumnElement { Items = first }, rest.Count == 0 ? null : new ColumnElement { Items = rest });
        }

        return (this, null);
    }
}

/// <summary>Items side by side: as wide as their content, of a constant width, or sharing what is left by weight.</summary>
internal sealed class RowElement : Element
{
    public List<(RowItemKind Kind, double Size, Slot Slot)> Items { get; } = [];

    public override double Width(RenderContext context, TextStyle style, double? height) =>
        Items.Sum(item => item.Kind == RowItemKind.Constant ? item.Size : item.Slot.Width(context, style, height));

    public override double Height(RenderContext context, TextStyle style, double width)
    {
        var widths = Widths(context, style, width);
        return Items.Count == 0 ? 0 : Items.Select((item, index) => item.Slot.Height(context, style, widths[index])).Max();
    }

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
        var widths = Widths(context, style, box.Width);
        double x = box.X;
        for (int index = 0; index < Items.Count; index++)
        {
            Items[index].Slot.Draw(context, style, new XRect(x, box.Y, widths[index], box.Height));
            x += widths[index];
        }
    }

    private double[] Widths(RenderContext context, TextStyle style, double width)
    {
        var widths = new double[Items.Count];
        double left = width;
        for (int index = 0; index < Items.Count; index++)
        {
            var item = Items[index];
            if (item.Kind == RowItemKind.Relative)
            {
                continue;
            }

            widths[index] = Math.Min(Math.Max(0, left), item.Kind == RowItemKind.Constant ? item.Size : item.Slot.Width(context, style, null));
            left -= widths[index];
        }

        double weights = Items.Where(item => item.Kind == RowItemKind.Relative).Sum(item => item.Size);
        for (int index = 0; index < Items.Count; index++)
        {
            if (Items[index].Kind == RowItemKind.Relative && weights > 0)
            {
                widths[index] = Math.Max(0, left) * Items[index].Size / weights;
            }
        }

        return widths;
    }
}

internal enum RowItemKind
{
    Auto,
    Constant,
    Relative,
}

/// <summary>
/// Cells placed left to right in the defined columns, a new row starting where a cell no longer fits. Cells of a row
/// take the row's height; the header rows repeat on every page the table runs onto.
/// </summary>
internal sealed class TableElement : Element
{
    public List<(bool Constant, double Size)> Columns { get; init; } = [];

    public List<Slot> HeaderCells { get; init; } = [];

    public List<Slot> Cells { get; init; } = [];

    public override double Width(RenderContext context, TextStyle style, double? height) => double.PositiveInfinity;

    public override double Height(RenderContext context, TextStyle style, double width)
    {
        var widths = ColumnWidths(width);
        return RowsOf(HeaderCells).Concat(RowsOf(Cells)).Sum(row => RowHeight(context, style, row, widths));
    }

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
        var widths = ColumnWidths(box.Width);
        double y = box.Y;
        foreach (var row in RowsOf(HeaderCells).Concat(RowsOf(Cells)))
        {
            double height = RowHeight(context, style, row, widths);
            foreach (var (cell, column) in row)
            {
                double x = box.X + widths.Take(column).Sum();
                cell.Draw(context, style, new XRect(x, y, SpanWidth(widths, column, cell.ColumnSpan), height));
            }

            y += height;
        }
    }

    public override (Element? First, Element? Next) Split(RenderContext context, TextStyle style, double width, double available, bool force)
    {
        var widths = ColumnWidths(width);
        double used = RowsOf(HeaderCells).Sum(row => RowHeight(context, style, row, widths));
        var rows = RowsOf(Cells);
        int fitting = 0;
        foreach (var row in rows)
        {
            double height = RowHeight(context, style, row, widths);
            // When force is set and no row has been taken yet, the first row is placed even if it
            // is taller than the space left, so it runs past the page; QuestPDF instead stops with
            // a layout exception when content cannot fit on an empty page.
            if (used + height > available + Tolerance && !(force && fitting == 0))
            {
                break;
            }

            used += height;
            fitting++;
        }

        if (fitting == rows.Count)
        {
            return (this, null);
        }

        if (fitting == 0)
        {
            return (null, this);
        }

        List<Slot> CellsOf(IEnumerable<List<(Slot Cell, int Column)>> part) => part.SelectMany(row => row.Select(entry => entry.Cell)).ToList();
        return (
            new TableElement { Columns = Columns, HeaderCells = HeaderCells, Cells = CellsOf(rows.Take(fitting)) },
            new TableElement { Columns = Columns, HeaderCells = HeaderCells, Cells = CellsOf(rows.Skip(fitting)) });
    }

    private double[] ColumnWidths(double width)
    {
        double constant = Columns.Where(column => column.Constant).Sum(column => column.Size);
        double weights = Columns.Where(column => !column.Constant).Sum(column => column.Size);
        double left = Math.Max(0, width - constant);
        return Columns.Select(column => column.Constant ? column.Size : weights > 0 ? left * column.Size / weights : 0).ToArray();
    }

    private static double SpanWidth(double[] widths, int column, int span) => widths.Skip(column).Take(Math.Max(1, span)).Sum();

    private static double RowHeight(RenderContext context, TextStyle style, List<(Slot Cell, int Column)> row, double[] widths) =>
        row.Count == 0 ? 0 : row.Max(entry => entry.Cell.Height(context, style, SpanWidth(widths, entry.Column, entry.Cell.ColumnSpan)));

    /// <summary>The cells grouped into rows, each with the column it starts in.</summary>
    private List<List<(Slot Cell, int Column)>> RowsOf(List<Slot> cells)
    {
        var rows = new List<List<(Slot Cell, int Column)>>();
        var current = new List<(Slot Cell, int Column)>();
        int column = 0;
        int count = Math.Max(1, Columns.Count);
        foreach (var cell in cells)
        {
            int span = Math.Clamp(cell.ColumnSpan, 1, count);
            if (column + span > count)
            {
                rows.Add(current);
                current = [];
                column = 0;
            }

            current.Add((cell, column));
            column += span;
        }

        if (current.Count > 0)
        {
            rows.Add(current);
        }

        return rows;
    }
}
