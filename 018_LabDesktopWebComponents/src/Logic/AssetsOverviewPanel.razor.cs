/*
 * Renders a navigation panel with a header and a grid of five clickable cards for images, icons,
 * colors, symbols and connection types. BuildRenderTree writes the outer nav and header, then
 * calls RenderCard once per kind with that kind's glyph, localization keys, optional count and
 * click callback. RenderCard wraps each card in its own region so all five cards can reuse the
 * same inner sequence numbers. A card shows a count badge only when its count parameter has a
 * value.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logic;

public class AssetsOverviewPanel : ComponentBase
{
    [Inject] private IStringLocalizer<LogicStrings> L { get; set; } = null!;
    /// <summary>
    /// The counts are nullable because null means "no badge", which is different from a count of
    /// zero.
    /// </summary>
    [Parameter] public int? ImagesCount { get; set; }
    [Parameter] public int? IconsCount { get; set; }
    [Parameter] public int? ColorsCount { get; set; }
    [Parameter] public int? SymbolsCount { get; set; }
    [Parameter] public int? ConnectionTypesCount { get; set; }
    [Parameter] public EventCallback ImagesSelected { get; set; }
    [Parameter] public EventCallback IconsSelected { get; set; }
    [Parameter] public EventCallback ColorsSelected { get; set; }
    [Parameter] public EventCallback SymbolsSelected { get; set; }
    [Parameter] public EventCallback ConnectionTypesSelected { get; set; }
    /// <summary>
    /// Class is appended after a space to the fixed classes, so a null value just leaves a trailing
    /// space.
    /// </summary>
    [Parameter] public string? Class { get; set; }
    private static readonly string AssetsGlyph = NodeGlyphs.Assets;
    private static readonly string ImagesGlyph = NodeGlyphs.Images;
    private static readonly string IconsGlyph = NodeGlyphs.Icons;
    private static readonly string ColorsGlyph = NodeGlyphs.Colors;
    private static readonly string SymbolsGlyph = NodeGlyphs.Symbols;
    private static readonly string ConnectionTypesGlyph = NodeGlyphs.ConnectionTypes;
    /// <summary>
    /// Built once from a single code point into a string, because the Icon component takes its
    /// glyph as a string.
    /// </summary>
    private static readonly string ChevronGlyph = char.ConvertFromUtf32(0xE48A);
    /// <summary>
    /// Uses the singular key with no argument only when count is exactly 1; otherwise the plural
    /// key is formatted with the count, so 0 and 3 both use the many key.
    /// </summary>
    private string Count(int count, string one, string many) => count == 1 ? L[one] : L[many, count];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "lg-panel lg-assets-overview " + Class);
        // The same localized title labels the nav landmark for assistive technology and is shown
        // in the header.
        builder.AddAttribute(2, "aria-label", L["Assets_Title"].Value);
        builder.OpenComponent<PanelHeader>(3);
        builder.AddComponentParameter(4, "Glyph", AssetsGlyph);
        builder.AddComponentParameter(5, "Title", L["Assets_Title"].Value);
        builder.AddComponentParameter(6, "Sub", L["Assets_Sub"].Value);
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\r\n\r\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "lg-assets-overview-grid");
        // Cards sit on even sequence numbers 10 to 18 with whitespace markup on the odd numbers
        // between them. These numbers must stay fixed per call site so the renderer can match each
        // card across renders.
        RenderCard(builder, 10, ImagesSelected, ImagesGlyph, "Assets_Images", "Assets_ImagesCopy",
            ImagesCount, "Assets_OneImage", "Assets_Images_Count");
        builder.AddMarkupContent(11, "\r\n\r\n        ");
        RenderCard(builder, 12, IconsSelected, IconsGlyph, "Assets_Icons", "Assets_IconsCopy",
            IconsCount, "Assets_OneIcon", "Assets_Icons_Count");
        builder.AddMarkupContent(13, "\r\n\r\n        ");
        RenderCard(builder, 14, ColorsSelected, ColorsGlyph, "Assets_Colors", "Assets_ColorsCopy",
            ColorsCount, "Assets_OneColor", "Assets_Colors_Count");
        builder.AddMarkupContent(15, "\r\n\r\n        ");
        RenderCard(builder, 16, SymbolsSelected, SymbolsGlyph, "Assets_Symbols", "Assets_SymbolsCopy",
            SymbolsCount, "Assets_OneSymbol", "Assets_Symbols_Count");
        builder.AddMarkupContent(17, "\r\n\r\n        ");
        // This card takes its title from the "ConnectionTypes_Title" key rather than an "Assets_"
        // title key.
        RenderCard(builder, 18, ConnectionTypesSelected, ConnectionTypesGlyph, "ConnectionTypes_Title", "Assets_ConnectionTypesCopy",
            ConnectionTypesCount, "Assets_OneConnectionType", "Assets_ConnectionTypes_Count");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderCard(RenderTreeBuilder builder, int sequence, EventCallback selected, string glyph,
        string titleKey, string copyKey, int? count, string oneKey, string manyKey)
    {
        // The region starts a separate sequence space, so the inner numbers 0 to 25 don't collide
        // with the caller's numbers or with the other cards.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "lg-assets-overview-card");
        // Adapts the parameterless callback into a mouse-event handler that the onclick attribute
        // accepts. The mouse arguments are not forwarded to it.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, selected));

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "lg-assets-overview-icon");
        builder.OpenComponent<Icon>(6);
        builder.AddComponentParameter(7, "Glyph", glyph);
        builder.AddComponentParameter(8, "Size", 24);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n            ");

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "lg-assets-overview-copy");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "lg-assets-overview-title");
        builder.AddContent(14, L[titleKey].Value);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n                ");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "field-description");
        builder.AddContent(18, L[copyKey].Value);
        builder.CloseElement();
        builder.CloseElement();

        // A null count omits the badge entirely, but zero still renders a "0" badge with the
        // plural label.
        if (count.HasValue)
        {
            var value = count.GetValueOrDefault();
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "lg-assets-overview-count");
            // The visible badge text is only the number, while the aria-label carries the phrase.
            // For example, 1 uses the singular key and 5 uses the plural key formatted with 5.
            builder.AddAttribute(21, "aria-label", Count(value, oneKey, manyKey));
            builder.AddContent(22, value);
            builder.CloseElement();
        }

        // The chevron comes last in the button and keeps fixed sequence numbers 23 to 25. This
        // lets the diff align it whether or not the count branch rendered.
        builder.OpenComponent<Icon>(23);
        builder.AddComponentParameter(24, "Glyph", ChevronGlyph);
        builder.AddComponentParameter(25, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
