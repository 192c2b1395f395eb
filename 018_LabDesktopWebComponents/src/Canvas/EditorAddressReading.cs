/*
 * Renders a small inline preview of what a logic address holds at the moment. Each render asks
 * AddressReading.Read for a reading, passing the address space, the localizers and the symbol's
 * presentation settings. When no reading comes back, nothing is rendered. Otherwise it writes a
 * span marked as a value or a gap. Inside go an optional lead label, one preview chosen by kind,
 * and an optional note.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

public class EditorAddressReading : ComponentBase
{
    /// <summary>The cascading key the editing host sends the engine's live tick under.</summary>
    public const string LiveTickName = "EditorLiveTick";

    /// <summary>
    /// This value is never read here. A new tick through the cascade sets the parameters again,
    /// which re-renders the component and so reads the address afresh.
    /// </summary>
    [CascadingParameter(Name = LiveTickName)]
    public long LiveTick { get; set; }

    /// <summary>
    /// Starts as an empty string until the host supplies an address.
    /// </summary>
    [Parameter, EditorRequired] public string Address { get; set; } = "";

    /// <summary>What the symbol presents, the basis for reading its value.</summary>
    [Parameter] public ApplicationDataType? Presents { get; set; }

    /// <summary>The content a visual symbol points at, for its presentation.</summary>
    [Parameter] public string? AssetPath { get; set; }

    /// <summary>Whether it presents onto the canvas, the condition for reading one now.</summary>
    [Parameter] public bool PaintsOnCanvas { get; set; }

    /// <summary>
    /// A picture is only the path, not its bytes, which is why a thumbnail goes through the app's
    /// asset endpoint.
    /// </summary>
    private static string ThumbnailUrl(string path) =>
        "/asset-files/" + Uri.EscapeDataString(Path.GetFileName(path));

    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;

    [Inject] private IStringLocalizer<DashboardStrings> Words { get; set; } = null!;

    [Inject] private IStringLocalizer<Web.Resources.DashboardStrings> L { get; set; } = null!;

    [Inject] private ILocalizationService Localization { get; set; } = null!;

    [Inject] private ILogicAddressSpace AddressSpace { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed for each source position, and each preview branch has its own
    /// range. This keeps the renderer's diff stable when the preview kind changes between ticks.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // A null reading returns before any element is opened, so no empty span is left behind.
        if (AddressReading.Read(AddressSpace, Address, Localization, Words, Presents, AssetPath, PaintsOnCanvas, Vocabulary) is not { } reading)
        {
            return;
        }

        __builder.OpenElement(0, "span");
        // The reading is styled as a value or as a gap, and only a value gets the "now" lead.
        __builder.AddAttribute(1, "class", "editor-address-reading " + (reading.IsValue ? "is-value" : "is-gap"));
        if (reading.IsValue)
        {
            __builder.OpenElement(2, "span");
            __builder.AddAttribute(3, "class", "editor-address-reading-lead");
            __builder.AddContent(4, L["Reading_Now"].Value);
            __builder.CloseElement();
        }

        switch (reading.Preview)
        {
            case AddressReadingPreview.Swatch:
                __builder.OpenElement(5, "span");
                __builder.AddAttribute(6, "class", "editor-address-reading-swatch");
                // The reading text is the CSS background of the swatch, and it is also shown
                // beside it as a label with a tooltip.
                __builder.AddAttribute(7, "style", "background:" + reading.Text);
                __builder.CloseElement();
                __builder.AddMarkupContent(8, "\r\n                ");
                __builder.OpenElement(9, "span");
                __builder.AddAttribute(10, "class", "editor-address-reading-text");
                __builder.AddAttribute(11, "title", reading.Text);
                __builder.AddContent(12, reading.Text);
                __builder.CloseElement();
                break;
            case AddressReadingPreview.Glyph:
                __builder.OpenElement(13, "span");
                __builder.AddAttribute(14, "class", "editor-address-reading-glyph");
                __builder.AddContent(15, reading.Text);
                __builder.CloseElement();
                break;
            case AddressReadingPreview.Artwork:
                __builder.OpenElement(16, "span");
                __builder.AddAttribute(17, "class", "editor-address-reading-artwork");
                // Casting to MarkupString inserts the text as markup instead of escaped text, so
                // the artwork renders as elements.
                __builder.AddContent(18, (MarkupString)reading.Text);
                __builder.CloseElement();
                break;
            case AddressReadingPreview.Thumbnail:
                __builder.OpenElement(19, "img");
                __builder.AddAttribute(20, "class", "editor-address-reading-thumb");
                // Only the file name reaches the endpoint, and it is escaped. For example,
                // "images/pump 1.png" becomes "/asset-files/pump%201.png".
                __builder.AddAttribute(21, "src", ThumbnailUrl(reading.Text));
                // The alt attribute is added with no value.
                __builder.AddAttribute(22, "alt");
                __builder.CloseElement();
                break;
            default:
                __builder.OpenElement(23, "span");
                __builder.AddAttribute(24, "class", "editor-address-reading-text");
                // Only a value gets a tooltip. A null title leaves the attribute off for gaps.
                __builder.AddAttribute(25, "title", reading.IsValue ? reading.Text : null);
                __builder.AddContent(26, reading.Text);
                __builder.CloseElement();
                break;
        }

        // A null or empty note adds no element.
        if (reading.Note is { Length: > 0 } note)
        {
            __builder.OpenElement(27, "span");
            __builder.AddAttribute(28, "class", "editor-address-reading-note");
            __builder.AddContent(29, note);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
