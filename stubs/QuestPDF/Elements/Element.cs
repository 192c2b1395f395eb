// Stand-in for QuestPDF: the layout elements behind the fluent calls. Each element measures itself for a width,
// draws itself into a box through PDFsharp, and, where it can, splits at a page end.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal abstract class Element
{
    protected const double Tolerance = 0.01;

    /// <summary>The width the element takes when nothing limits it; the height, when given, is the one it is drawn at.</summary>
    public abstract double Width(RenderContext context, TextStyle style, double? height);

    /// <summary>The height the element takes at the width.</summary>
    public abstract double Height(RenderContext context, TextStyle style, double width);

    public abstract void Draw(RenderContext context, TextStyle style, XRect box);

    /// <summary>
    /// The part that fits in the available height and the part left for the next page. An element that cannot be cut
    /// goes whole to the next page, or, when <paramref name="force"/> is set (it starts an empty page), whole on this one.
    /// </summary>
    public virtual (Element? First, Element? Next) Split(RenderContext context, TextStyle style, double width, double available, bool force) =>
        force || Height(context, style, width) <= available + Tolerance ? (this, null) : (null, this);
}

/// <summary>A place for one element: a column item, a row item, a table cell, a page's header, content or footer.</summary>
internal class Slot : Element, ITableCellContainer
{
    public Element? Child { get; set; }

    /// <summary>The columns a table cell spans.</summary>
    public int ColumnSpan { get; set; } = 1;

    public override double Width(RenderContext context, TextStyle style, double? height) => Child?.Width(context, style, height) ?? 0;

    public override double Height(RenderContext context, TextStyle style, double width) => Child?.Height(context, style, width) ?? 0;

    public override void Draw(RenderContext context, TextStyle style, XRect box) => Child?.Draw(context, style, box);

    public override (Element? First, Element? Next) Split(RenderContext context, TextStyle style, double width, double available, bool force)
    {
        if (Child is null)
        {
            return (this, null);
        }

        var (first, rest) = Child.Split(context, style, width, available, force);
        return (first is null ? null : With(first), rest is null ? null : With(rest));
    }

    /// <summary>A copy of this place holding another element.</summary>
    protected Slot With(Element child)
    {
        var copy = (Slot)MemberwiseClone();
        copy.Child = child;
        return copy;
    }

    /// <summary>Puts the element here and answers it.</summary>
    public T Set<T>(T element) where T : Element
    {
        Child = element;
        return element;
    }
}

/// <summary>
/// What the fluent calls on a container add around its element: padding, background, border, a fixed height, an
/// alignment and a default text style. Each call adds one level.
/// </summary>
internal sealed class Decoration : Slot, IContainer
{
    public double PadLeft, PadTop, PadRight, PadBottom;
    public Color? Background;
    public double BorderTop, BorderBottom;
    public Color BorderColor = "#000000";
    public double? FixedHeight;
    public double? AlignX;
    public double? AlignY;
    public Func<TextStyle, TextStyle>? StyleChange;

    private TextStyle StyleFor(TextStyle style) => StyleChange is null ? style : StyleChange(style);

    private bool Aligned => AlignX is not null || AlignY is not null;

    public override double Width(RenderContext context, TextStyle style, double? height)
    {
        double? inner = (FixedHeight ?? height) - PadTop - PadBottom;
        return (Child?.Width(context, StyleFor(style), inner) ?? 0) + PadLeft + PadRight;
    }

    public override double Height(RenderContext context, TextStyle style, double width)
    {
        if (FixedHeight is { } fixedHeight)
        {
            return fixedHeight;
        }

        double inner = Math.Max(0, width - PadLeft - PadRight);
        if (Child is not null && Aligned)
        {
            inner = Math.Min(inner, Child.Width(context, StyleFor(style), null));
        }

        return (Child?.Height(context, StyleFor(style), inner) ?? 0) + PadTop + PadBottom;
    }

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
        if (Background is { } background)
        {
            context.Graphics.DrawRectangle(RenderContext.Brush(background), box);
        }

        DrawBorders(context, box);
        if (Child is null)
        {
            return;
        }

        var own = StyleFor(style);
        var inner = new XRect(box.X + PadLeft, box.Y + PadTop, Math.Max(0, box.Width - PadLeft - PadRight), Math.Max(0, box.Height - PadTop - PadBottom));
        if (Aligned)
        {
            double width = Math.Min(inner.Width, Child.Width(context, own, inner.Height));
            double height = Math.Min(inner.Height, Child.Height(context, own, width));
            inner = new XRect(
                inner.X + (inner.Width - width) * (AlignX ?? 0),
                inner.Y + (inner.Height - height) * (AlignY ?? 0),
                AlignX is null ? inner.Width : width,
                AlignY is null ? inner.Height : height);
        }

        Child.Draw(context, own, inner);
    }

    public override (Element? First, Element? Next) Split(RenderContext context, TextStyle style, double width, double available, bool force)
    {
        if (Child is null || FixedHeight is not null || Aligned)
        {
            return force || Height(context, style, width) <= available + Tolerance ? (this, null) : (null, this);
        }

        var (first, rest) = Child.Split(context, StyleFor(style), Math.Max(0, width - PadLeft - PadRight), available - PadTop - PadBottom, force);
        return (first is null ? null : With(first), rest is null ? null : With(rest));
    }

    private void DrawBorders(RenderContext context, XRect box)
    {
        if (BorderTop > 0)
        {
            context.Graphics.DrawLine(RenderContext.Pen(BorderColor, BorderTop), box.Left, box.Top + BorderTop / 2, box.Right, box.Top + BorderTop / 2);
        }

        if (BorderBottom > 0)
        {
            context.Graphics.DrawLine(RenderContext.Pen(BorderColor, BorderBottom), box.Left, box.Bottom - BorderBottom / 2, box.Right, box.Bottom - BorderBottom / 2);
        }
    }
}
