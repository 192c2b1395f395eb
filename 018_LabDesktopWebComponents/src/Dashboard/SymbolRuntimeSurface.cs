/*
 * Renders a symbol's SVG markup inside a div after writing each applied binding onto the element
 * whose id it names. BuildRenderTree first runs Bound, which parses the markup, indexes elements
 * by id, and sets attributes, text or inline styles for each binding kind. Bound collects
 * transform parts per element and writes them once at the end. The bound markup then goes through
 * SymbolSurfaceLayout.ApplyToSvg with the view box and fit mode. An XmlException from either step
 * leaves the div empty, and the component's own rotation, class and style always go on the wrapper
 * div, never on the artwork.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Dashboard;

/// <summary>
/// Draws a symbol's (sanitized) artwork with its applied bindings written onto the elements they
/// name: paint, stroke width, opacity, visibility, text and the rotate/translate/scale transforms;
/// a spinning element turns at its mapped speed (turns per minute) unless paused. The artwork is
/// laid into its view box and fit mode as the anchor overlay lays its terminals, so both line up.
/// Markup that does not parse draws nothing.
/// </summary>
public class SymbolRuntimeSurface : ComponentBase
{

    [Parameter] public string? Svg { get; set; }
    /// <summary>Moves whenever the bindings are to be written again, even to the same list.</summary>
    [Parameter] public long Revision { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a surface with no bindings draws the artwork unchanged.
    /// </summary>
    [Parameter] public IReadOnlyList<AppliedSymbolBinding> Bindings { get; set; } = [];
    [Parameter] public string? ViewBox { get; set; }
    /// <summary>
    /// The same fit mode is passed both to ApplyToSvg and to FitClass, so the artwork's layout and
    /// the wrapper's class always agree.
    /// </summary>
    [Parameter] public string FitMode { get; set; } = "contain";
    [Parameter] public int RotationDegrees { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public string? Style { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        string? markup = null;
        SymbolSurfaceLayout.ViewBox? viewBox = null;
        // Blank or whitespace markup skips parsing entirely, so the div is rendered with no
        // content.
        if (!string.IsNullOrWhiteSpace(Svg))
        {
            try
            {
                // Bound runs before ApplyToSvg, so the layout step sees the artwork with its
                // bindings already written in. The view box it reports flows into the wrapper's
                // style.
                markup = SymbolSurfaceLayout.ApplyToSvg(Bound(Svg), ViewBox, FitMode, out viewBox);
            }
            catch (XmlException)
            {
                markup = null;
            }
        }

        // The modulo keeps the sign: 450 gives "rotate:90deg", -90 gives "rotate:-90deg", and 360
        // or 0 give no rotation declaration at all.
        var rotation = RotationDegrees % 360 is var degrees && degrees != 0
            ? "rotate:" + degrees.ToString(CultureInfo.InvariantCulture) + "deg"
            : null;
        builder.OpenElement(0, "div");
        // Empty entries are dropped before joining, so a missing fit class or CssClass leaves no
        // stray spaces.
        builder.AddAttribute(1, "class", string.Join(' ', new[] { "symbol-surface", SymbolSurfaceLayout.FitClass(FitMode), CssClass }.Where(c => !string.IsNullOrEmpty(c))));
        // Style and rotation are joined with ';' only when present. CombineStyle also gets the
        // view box, which stays null when parsing failed or the markup was blank.
        builder.AddAttribute(2, "style", SymbolSurfaceLayout.CombineStyle(string.Join(';', new[] { Style, rotation }.Where(s => !string.IsNullOrEmpty(s))), viewBox));
        if (markup is not null) builder.AddMarkupContent(3, markup);
        builder.CloseElement();
    }

    /// <summary>The artwork with every good binding written onto the element it names.</summary>
    private string Bound(string svg)
    {
        var document = XDocument.Parse(svg, LoadOptions.PreserveWhitespace);
        // Elements without an id are ignored. Ids compare ordinally (case-sensitively), and when
        // several elements share an id, the first in document order is the one every binding
        // targets.
        var byId = document.Descendants()
            .Where(element => element.Attribute("id") is not null)
            .GroupBy(element => element.Attribute("id")!.Value, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Transform parts are gathered per element, so two transform bindings on one element end
        // up in a single CSS transform declaration; separate declarations would leave only the
        // last one in effect.
        var transforms = new Dictionary<XElement, List<string>>();
        foreach (var binding in Bindings)
        {
            // Bindings not marked Good, or naming an id the artwork lacks, are skipped without
            // error.
            if (!binding.Good || !byId.TryGetValue(binding.ElementId, out var element)) continue;
            var value = binding.Value;
            switch (binding.Kind)
            {
                // Kind is a string matched against the SymbolBindKind member names, so a kind not
                // listed here falls through the switch and writes nothing.
                case nameof(SymbolBindKind.Fill) or nameof(SymbolBindKind.FillColor):
                    element.SetAttributeValue("fill", value);
                    break;
                case nameof(SymbolBindKind.Stroke) or nameof(SymbolBindKind.StrokeColor):
                    element.SetAttributeValue("stroke", value);
                    break;
                case nameof(SymbolBindKind.StrokeWidth):
                    element.SetAttributeValue("stroke-width", value);
                    break;
                case nameof(SymbolBindKind.Opacity):
                    element.SetAttributeValue("opacity", value);
                    break;
                case nameof(SymbolBindKind.Visible):
                    element.SetAttributeValue("visibility", value);
                    break;
                case nameof(SymbolBindKind.Text):
                    // Setting Value replaces all of the element's child content, including child
                    // elements, with this single text node.
                    element.Value = value;
                    break;
                case nameof(SymbolBindKind.Rotate):
                    // A value of "45" becomes "rotate(45deg)".
                    Transform(transforms, element, "rotate(" + value + "deg)");
                    break;
                case nameof(SymbolBindKind.Translate):
                    // Each space-separated part gets a px unit: "10 20" becomes "translate(10px,
                    // 20px)".
                    Transform(transforms, element, "translate(" + string.Join(", ", value.Split(' ').Select(part => part + "px")) + ")");
                    break;
                case nameof(SymbolBindKind.Scale):
                    // Spaces become commas: "1.5 2" becomes "scale(1.5,2)".
                    Transform(transforms, element, "scale(" + value.Replace(' ', ',') + ")");
                    break;
                case nameof(SymbolBindKind.Spin):
                    // The value is turns per minute, so one turn lasts 60/turns seconds: 4 gives
                    // "15s" and 7 gives "8.571s". Zero, negative or unparseable values add no
                    // animation.
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var turns) && turns > 0)
                        AddStyle(element, "animation:symbol-spin " + (60d / turns).ToString("0.###", CultureInfo.InvariantCulture) + "s linear infinite;transform-box:fill-box;transform-origin:center");
                    break;
                case nameof(SymbolBindKind.SpinEnabled):
                    // The value goes into animation-play-state exactly as given.
                    AddStyle(element, "animation-play-state:" + value);
                    break;
            }
        }

        // Runs after all bindings, so each element gets exactly one transform declaration with its
        // parts in binding order. The fill-box origin makes rotation and scale pivot on the
        // element's own center.
        foreach (var (element, parts) in transforms)
            AddStyle(element, "transform-box:fill-box;transform-origin:center;transform:" + string.Join(' ', parts));
        // With whitespace preserved at parse time and formatting disabled here, the output keeps
        // the artwork's original spacing.
        return document.ToString(SaveOptions.DisableFormatting);
    }

    private static void Transform(Dictionary<XElement, List<string>> transforms, XElement element, string part)
    {
        // Creates the element's part list on its first transform binding.
        if (!transforms.TryGetValue(element, out var parts)) transforms[element] = parts = [];
        parts.Add(part);
    }

    private static void AddStyle(XElement element, string style)
    {
        // Trailing semicolons are stripped before appending, so "fill:red;" plus "opacity:.5"
        // becomes "fill:red;opacity:.5" rather than doubling the separator. Later declarations win
        // over earlier ones in CSS.
        var existing = element.Attribute("style")?.Value?.Trim().TrimEnd(';');
        element.SetAttributeValue("style", string.IsNullOrEmpty(existing) ? style : existing + ";" + style);
    }
}
