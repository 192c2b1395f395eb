// Stand-in for QuestPDF: the fluent calls on a container, and on a text style, that the reports make.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class ElementExtensions
{
    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static IContainer PaddingTop(this IContainer container, float value) => Decorate(container, d => d.PadTop = value);

    public static IContainer PaddingBottom(this IContainer container, float value) => Decorate(container, d => d.PadBottom = value);

    public static IContainer PaddingLeft(this IContainer container, float value) => Decorate(container, d => d.PadLeft = value);

    public static IContainer PaddingRight(this IContainer container, float value) => Decorate(container, d => d.PadRight = value);

    public static IContainer PaddingVertical(this IContainer container, float value) => Decorate(container, d => d.PadTop = d.PadBottom = value);

    public static IContainer PaddingHorizontal(this IContainer container, float value) => Decorate(container, d => d.PadLeft = d.PadRight = value);

    public static IContainer Background(this IContainer container, Color color) => Decorate(container, d => d.Background = color);

    public static IContainer BorderTop(this IContainer container, float value) => Decorate(container, d => d.BorderTop = value);

    public static IContainer BorderBottom(this IContainer container, float value) => Decorate(container, d => d.BorderBottom = value);

    /// <summary>The colour of the border just set on this container, or of a new border without width otherwise.</summary>
    public static IContainer BorderColor(this IContainer container, Color color)
    {
        if (container is Decoration decoration)
        {
            decoration.BorderColor = color;
            return decoration;
        }

        return Decorate(container, d => d.BorderColor = color);
    }

    public static IContainer Height(this IContainer container, float value) => Decorate(container, d => d.FixedHeight = value);

    public static IContainer AlignMiddle(this IContainer container) => Decorate(container, d => d.AlignY = 0.5);

    public static IContainer AlignBottom(this IContainer container) => Decorate(container, d => d.AlignY = 1);

    public static IContainer AlignCenter(this IContainer container) => Decorate(container, d => d.AlignX = 0.5);

    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> handler) =>
        Decorate(container, d => d.StyleChange = handler);

    public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, int columns)
    {
        ((Slot)cell).ColumnSpan = columns;
        return cell;
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Place(container, descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Place(container, descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Place(container, descriptor.Table);
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var descriptor = new TextDescriptor();
        Place(container, descriptor.Block);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content)
    {
        var descriptor = new TextDescriptor();
        content(descriptor);
        Place(container, descriptor.Block);
    }

    /// <summary>A PNG or JPEG image.</summary>
    public static ImageDescriptor Image(this IContainer container, byte[] imageData)
    {
        var image = new ImageElement(imageData);
        Place(container, image);
        return new ImageDescriptor(image);
    }

    private static Decoration Decorate(IContainer container, Action<Decoration> set)
    {
        var decoration = Place(container, new Decoration());
        set(decoration);
        return decoration;
    }

    private static T Place<T>(IContainer container, T element) where T : Element =>
        container is Slot slot ? slot.Set(element) : throw new ArgumentException("The container was not made by this document.", nameof(container));
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) => style.With(size: value);

    /// <summary>The font families to write with, the first one found on the system being used.</summary>
    public static TextStyle FontFamily(this TextStyle style, params string[] values) => style.With(families: values);

    public static TextStyle FontColor(this TextStyle style, Color color) => style.With(color: color);

    /// <summary>
    /// SemiBold only sets the bold flag in this stub, so the text is drawn with the full bold face,
    /// unlike QuestPDF, which asks for the semi-bold weight of 600.
    /// </summary>
    public static TextStyle SemiBold(this TextStyle style) => style.With(bold: true);
}
