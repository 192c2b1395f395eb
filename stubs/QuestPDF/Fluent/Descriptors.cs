// Stand-in for QuestPDF: the descriptors the fluent calls hand to the report's composing methods.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;

    internal float MarginSize { get; private set; }

    internal Func<TextStyle, TextStyle> StyleChange { get; private set; } = style => style;

    internal Slot HeaderSlot { get; } = new();

    internal Slot ContentSlot { get; } = new();

    internal Slot FooterSlot { get; } = new();

    public void Size(PageSize pageSize) => PageSize = pageSize;

    /// <summary>The same margin on all four sides, in points.</summary>
    public void Margin(float value) => MarginSize = value;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => StyleChange = handler;

    public IContainer Header() => HeaderSlot;

    public IContainer Content() => ContentSlot;

    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    internal ColumnElement Column { get; } = new();

    public IContainer Item()
    {
        var item = new Slot();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal RowElement Row { get; } = new();

    /// <summary>An item as wide as its content.</summary>
    public IContainer AutoItem() => Add(RowItemKind.Auto, 0);

    /// <summary>An item sharing the width the other items leave, by its weight.</summary>
    public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);

    /// <summary>An item of a constant width, in points.</summary>
    public IContainer ConstantItem(float size) => Add(RowItemKind.Constant, size);

    private Slot Add(RowItemKind kind, double size)
    {
        var slot = new Slot();
        Row.Items.Add((kind, size, slot));
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal TableElement Table { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Table.Columns));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

    public ITableCellContainer Cell()
    {
        var cell = new Slot();
        Table.Cells.Add(cell);
        return cell;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<(bool Constant, double Size)> _columns;

    internal TableColumnsDefinitionDescriptor(List<(bool Constant, double Size)> columns) => _columns = columns;

    /// <summary>A column of a constant width, in points.</summary>
    public void ConstantColumn(float width) => _columns.Add((true, width));

    /// <summary>A column sharing the width the constant columns leave, by its weight.</summary>
    public void RelativeColumn(float size = 1) => _columns.Add((false, size));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> _cells;

    internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

    public ITableCellContainer Cell()
    {
        var cell = new Slot();
        _cells.Add(cell);
        return cell;
    }
}

public sealed class TextDescriptor
{
    internal TextBlock Block { get; } = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Block.StyleChange = handler;

    public TextSpanDescriptor Span(string? text) => Add(_ => text ?? string.Empty);

    /// <summary>The number of the page the text is written on.</summary>
    public TextSpanDescriptor CurrentPageNumber() => Add(context => context.PageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>The number of pages of the document.</summary>
    public TextSpanDescriptor TotalPages() => Add(context => context.TotalPages.ToString(System.Globalization.CultureInfo.InvariantCulture));

    private TextSpanDescriptor Add(Func<RenderContext, string> text)
    {
        var span = new TextSpan(text);
        Block.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly TextSpan _span;

    internal TextSpanDescriptor(TextSpan span) => _span = span;

    public TextSpanDescriptor FontSize(float value) => Change(style => style.With(size: value));

    public TextSpanDescriptor FontColor(Color color) => Change(style => style.With(color: color));

    public TextSpanDescriptor SemiBold() => Change(style => style.With(bold: true));

    public TextSpanDescriptor Italic() => Change(style => style.With(italic: true));

    private TextSpanDescriptor Change(Func<TextStyle, TextStyle> change)
    {
        var before = _span.StyleChange;
        _span.StyleChange = style => change(before(style));
        return this;
    }
}

public sealed class ImageDescriptor
{
    private readonly ImageElement _image;

    internal ImageDescriptor(ImageElement image) => _image = image;

    /// <summary>The image takes the full width it is given, its height following its proportions.</summary>
    public ImageDescriptor FitWidth()
    {
        _image.FitHeight = false;
        return this;
    }

    /// <summary>The image takes the full height it is given, its width following its proportions.</summary>
    public ImageDescriptor FitHeight()
    {
        _image.FitHeight = true;
        return this;
    }
}
