/*
 * Renders an equipment-setting finding as a caution Banner. Every text is looked up under a key
 * that Key builds from the finding's Kind and Setting plus a part name. Part returns a required
 * text, and OptionalPart returns null when the key is missing or blank. Both pass the text through
 * Fill, which replaces {name} placeholders with entries from Finding.Values. Steps reads Step1,
 * Step2 and so on until the first missing key. FactRows keeps only the facts that have a value.
 */
using System.Text.RegularExpressions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// A recognized equipment-setting finding rendered as a caution banner: the What statement,
/// the subjects with their tags, the fact rows with copy buttons, the station-file line, one
/// numbered step per remediation part with an optional pitfall, and the After note. Every
/// visible text is a ConnectorStrings part keyed by the finding's kind and setting, with
/// {fact} placeholders filled from the finding's values.
/// </summary>
public class EquipmentSettingBanner : ComponentBase
{
    /// <summary>The finding to explain - kind, setting, subjects, and facts.</summary>
    [Parameter, EditorRequired] public EquipmentSettingFinding Finding { get; set; } = default!;

    /// <summary>
    /// The single localizer for every banner text, including titles, steps and fact labels.
    /// </summary>
    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = default!;

    /// <summary>Matches a {fact} placeholder in a remediation step or the What statement.</summary>
    private static readonly Regex Placeholder = new(@"\{([A-Za-z][A-Za-z0-9]*)\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Title goes through Part, so a missing Title key is not dropped; the standard localizer then
    /// returns the key text itself.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Banner>(0);
        builder.AddComponentParameter(1, "Severity", Banner.BannerSeverity.Caution);
        builder.AddComponentParameter(2, "Title", Part("Title"));
        builder.AddComponentParameter(3, "Class", "cn-prerequisite");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        content.OpenElement(5, "span");
        content.AddAttribute(6, "class", "cn-prerequisite-what");
        content.AddContent(7, Part("What"));
        content.CloseElement();

        // The subjects list is left out entirely when the finding names no subjects.
        if (Finding.Subjects.Count > 0)
        {
            content.OpenElement(8, "ul");
            content.AddAttribute(9, "class", "cn-equipment-subjects");
            foreach (var subject in Finding.Subjects)
            {
                content.OpenElement(10, "li");
                content.OpenElement(11, "span");
                content.AddAttribute(12, "class", "mono cn-equipment-subject");
                content.AddContent(13, subject.Name);
                content.CloseElement();
                content.AddMarkupContent(14, "\r\n                    ");
                content.OpenElement(15, "span");
                content.AddAttribute(16, "class", "cn-equipment-tags");
                // A subject with no tags still gets an empty tags span.
                foreach (var tag in subject.Tags)
                {
                    content.OpenElement(17, "span");
                    content.AddAttribute(18, "class", "mono");
                    content.AddContent(19, tag);
                    content.CloseElement();
                }
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
        }

        // FactRows rebuilds its list on every read, so it is read once here and reused for the
        // count check and the loop.
        var facts = FactRows;
        if (facts.Count > 0)
        {
            content.OpenElement(20, "table");
            content.AddAttribute(21, "class", "cn-equipment-facts");
            content.OpenElement(22, "tbody");
            foreach (var fact in facts)
            {
                content.OpenElement(23, "tr");
                content.OpenElement(24, "th");
                content.AddAttribute(25, "scope", "row");
                content.AddContent(26, fact.Label);
                content.CloseElement();
                content.AddMarkupContent(27, "\r\n                        ");
                content.OpenElement(28, "td");
                content.OpenElement(29, "span");
                content.AddAttribute(30, "class", "mono cn-equipment-fact-value");
                content.AddContent(31, fact.Value);
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(32, "\r\n                        ");
                content.OpenElement(33, "td");
                content.AddAttribute(34, "class", "cn-equipment-fact-copy");
                content.OpenComponent<CopyValueButton>(35);
                content.AddComponentParameter(36, "Value", fact.Value);
                content.AddComponentParameter(37, "Label", fact.Label);
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
            content.CloseElement();
        }

        // The station-file line appears only for a non-blank path; its label is optional and may
        // be null when no StationFile text exists.
        if (!string.IsNullOrWhiteSpace(Finding.StationFile))
        {
            content.OpenComponent<StationFileLine>(38);
            content.AddComponentParameter(39, "Path", Finding.StationFile);
            content.AddComponentParameter(40, "Label", OptionalPart("StationFile"));
            content.CloseComponent();
        }

        // The list is rendered even when there are no steps. The pitfall is appended as the last
        // item after the numbered steps, so it takes the next number.
        content.OpenElement(41, "ol");
        content.AddAttribute(42, "class", "cn-prerequisite-steps");
        foreach (var step in Steps)
        {
            content.OpenElement(43, "li");
            content.AddContent(44, step);
            content.CloseElement();
        }
        if (OptionalPart("Pitfall") is { } pitfall)
        {
            content.OpenElement(45, "li");
            content.AddContent(46, pitfall);
            content.CloseElement();
        }
        content.CloseElement();
        content.AddMarkupContent(47, "\r\n    ");

        content.OpenElement(48, "span");
        content.AddAttribute(49, "class", "cn-prerequisite-after");
        content.AddContent(50, Part("After"));
        content.CloseElement();
    }

    /// <summary>
    /// Lazily yields Step1, Step2 and so on, stopping at the first key that is missing or blank. If
    /// Step1, Step2 and Step4 exist, only two steps are shown.
    /// </summary>
    private IEnumerable<string> Steps
    {
        get
        {
            int number = 1;
            while (OptionalPart($"Step{number}") is { } step)
            {
                yield return step;
                number++;
            }
        }
    }

    /// <summary>
    /// Keeps the order of Finding.Facts and skips names that have no entry in Finding.Values. If
    /// Facts is [Port, Baud] and only Port has a value, one row results, labelled by the Fact_Port
    /// text.
    /// </summary>
    private IReadOnlyList<(string Name, string Label, string Value)> FactRows =>
        Finding.Facts.Where(name => Finding.Values.ContainsKey(name))
            .Select(name => (name, Part($"Fact_{name}"), Finding.Values[name]))
            .ToList();

    /// <summary>
    /// Required text: unlike OptionalPart, it never returns null and does not check
    /// ResourceNotFound.
    /// </summary>
    private string Part(string part) => Fill(L[Key(part)]);

    /// <summary>
    /// Returns null for a missing resource or a blank value, so callers can skip the element
    /// instead of showing a key or an empty line.
    /// </summary>
    private string? OptionalPart(string part)
    {
        var localized = L[Key(part)];
        return localized is null || localized.ResourceNotFound || string.IsNullOrWhiteSpace(localized.Value)
            ? null
            : Fill(localized.Value);
    }

    /// <summary>
    /// Placeholders must start with a letter, so "{1}" is left as is. Names without a value become
    /// empty: "Set {Port} on {Host}" with only Port = "COM3" gives "Set COM3 on ".
    /// </summary>
    private string Fill(string text)
    {
        // Text without any brace skips the regex and is returned unchanged.
        if (!text.Contains('{', StringComparison.Ordinal))
        {
            return text;
        }
        return Placeholder.Replace(text, match => Finding.Values.TryGetValue(match.Groups[1].Value, out var value) ? value : string.Empty);
    }

    /// <summary>
    /// The localization key for a part of this finding's kind and setting.
    /// </summary>
    private string Key(string part) => $"EquipmentSetting_{Finding.Kind}_{Finding.Setting}_{part}";
}
