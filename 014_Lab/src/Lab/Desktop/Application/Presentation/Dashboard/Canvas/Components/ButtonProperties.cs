using System.Text.Json.Serialization;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// Authored properties of a Button component. Persisted as the component's
/// JSON payload.
/// </summary>
public sealed record ButtonProperties
{
    /// <summary>Default foreground colours for the light and dark themes.</summary>
    public const string DefaultColorLight = "#FFFFFF";
    /// <summary>
    /// Both colour constants are also the property initialisers below, so a payload deserialised
    /// without a colour key keeps these values instead of null. System.Text.Json leaves init
    /// defaults in place for absent keys. Changing a constant silently changes every button saved
    /// without an explicit colour.
    /// </summary>
    public const string DefaultColorDark  = "#2B2B2B";

    /// <summary>What the button does when pressed.</summary>
    public ButtonAction Action { get; init; }

    /// <summary>OPC UA tag (<c>ns=X;Y</c>) for read/write actions; empty
    /// for navigation and script actions.</summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>The operator-facing tooltip / accessible name.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>The value to write.</summary>
    public string Value { get; init; } = "true";

    /// <summary>Target dashboard id for navigation.</summary>
    public string DashboardId { get; init; } = string.Empty;

    /// <summary>Script action document id (from the script library).</summary>
    public string ActionId { get; init; } = string.Empty;

    /// <summary>Foreground used in <b>light</b> theme; defaults to
    /// <see cref="DefaultColorLight"/>.</summary>
    public string ColorLight { get; init; } = DefaultColorLight;

    /// <summary>Foreground used in <b>dark</b> theme; defaults to
    /// <see cref="DefaultColorDark"/>.</summary>
    public string ColorDark  { get; init; } = DefaultColorDark;

    /// <summary>Optional icon glyph rendered alone inside the button.</summary>
    public string Glyph { get; init; } = string.Empty;

    /// <summary>Authored rendering mode.</summary>
    public DisplaySizeMode SizeMode { get; init; }

    /// <summary>Authored point size.</summary>
    public int FontSizePoints { get; init; } = 12;
}
