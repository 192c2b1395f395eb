namespace Lab.Desktop.Application.Presentation.Logic;

/// <summary>
///     One browsed point offered for an address box: its expression text, glyph and value type name.
/// </summary>
public sealed record AddressSuggestion(string Address, string Glyph, string TypeName);
