/*
 * Supplies the display values used by the alarm inspector for whichever alarm the page has
 * selected: its glyph, its priority name and localized labels for notification kinds.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>The inspector editor for an alarm.</summary>
public partial class AlarmEditorPanel
{
    [Parameter, EditorRequired] public Pages.Logic Page { get; set; } = null!;

    /// <summary>
    /// Priority names come from the shared vocabulary, while notification labels come from the
    /// logic strings.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private IStringLocalizer<LogicStrings>  L { get; set; } = null!;
    [Inject] private ILocalizationService            Localization { get; set; } = null!;

    /// <summary>
    /// The active glyph appears only when an alarm is selected and its IsActive is true; otherwise
    /// the plain alarm glyph is shown.
    /// </summary>
    private string Glyph => Page.SelectedAlarm?.IsActive is true ? NodeGlyphs.AlarmActive : NodeGlyphs.Alarm;
    private string PriorityName(AlarmPriority priority) => AlarmPriorityNames.For(priority, Vocabulary);

    /// <summary>
    /// Any kind other than Timed or StatusBar, including an undefined enum value, gets the sticky
    /// label.
    /// </summary>
    private string NotificationName(AlarmNotificationKind kind) => kind switch
    {
        AlarmNotificationKind.Timed     => L["Alarm_NotificationTimed"],
        AlarmNotificationKind.StatusBar => L["Alarm_NotificationStatusBar"],
        _                               => L["Alarm_NotificationSticky"],
    };

    /// <summary>
    /// Yields an empty string when no alarm is selected.
    /// </summary>
    private string SelectedPriorityName => Page.SelectedAlarm is { } a ? PriorityName(a.Priority) : string.Empty;
}
