/*
 * Code-behind for a Blazor panel that gets its owning Logic page as a parameter and turns an
 * action's launch reason into a localized label; matching is exact and case-sensitive, so "manual"
 * is shown raw.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logic;

public partial class ActionEditorPanel : ComponentBase
{
    /// <summary>
    /// EditorRequired only gives a build-time warning when the parameter is left out; the property
    /// stays null until Blazor sets parameters.
    /// </summary>
    [Parameter][EditorRequired] public Pages.Logic Page { get; set; } = default!;

    [Inject] private IStringLocalizer<LogicStrings> L { get; set; } = default!;
    [Inject] private ILocalizationService Localization { get; set; } = default!;

    private static readonly string Glyph = NodeGlyphs.Action;

    // Maps the launch reason to a label; an unknown reason is shown as-is.
    private string FiredByText(string invoker) => invoker switch
    {
        "Manual"    => L["Action_FiredByManual"],
        "Dashboard" => L["Action_FiredByDashboard"],
        "MCP"       => L["Action_FiredByAgent"],
        _           => invoker,
    };
}
