// Stand-in for QuestPDF: the infrastructure types the reports name (containers, colours, text styles).
namespace QuestPDF.Infrastructure;

/// <summary>A place in the document that takes one element.</summary>
public interface IContainer
{
}

/// <summary>A table cell, which can span columns.</summary>
public interface ITableCellContainer : IContainer
{
}

/// <summary>The document, which takes pages.</summary>
public interface IDocumentContainer
{
}

/// <summary>A colour, written as "#RRGGBB" or "#AARRGGBB".</summary>
public readonly struct Color
{
    private readonly string _hex;

    private Color(string hex) => _hex = hex;

    public static implicit operator Color(string hex) => new(hex);

    public static implicit operator string(Color color) => color._hex ?? "#000000";

    public override string ToString() => this;
}

/// <summary>How text is written: size, colour, font families, weight and slant.</summary>
public sealed class TextStyle
{
    internal static readonly TextStyle Default = new();

    internal float Size { get; private init; } = 12f;

    internal Color Color { get; private init; } = "#000000";

    internal string[] Families { get; private init; } = [];

    internal bool Bold { get; private init; }

    internal bool Italic { get; private init; }

    internal TextStyle With(float? size = null, Color? color = null, string[]? families = null, bool? bold = null, bool? italic = null) => new()
    {
        Size = size ?? Size,
        Color = color ?? Color,
        Families = families ?? Families,
        Bold = bold ?? Bold,
        Italic = italic ?? Italic,
    };
}
