/*
 * Renders a fixed welcome picture of the events area: a timeline card with tabs, a filter row and
 * six alarm entries, a card for one alarm still waiting for acknowledgement, and a console card
 * whose last line matches the newest entry. BuildRenderTree writes the three cards in order inside
 * one wel-art container and calls Entry once per timeline row. State labels come from
 * AlarmStateNames.For with the injected shared vocabulary, so they follow the current culture.
 * Times, export format names and the operator name are fixed text.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using SharedStrings = Lab.Desktop.Application.Resources.SharedStrings;

namespace Lab.Desktop.Web.Components.WelcomeScenes;

/// <summary>Events — the alarm timeline, an alarm waiting for acknowledgement, and the Console recording it.</summary>
public class EventsScene : WelcomeScene
{
    /// <summary>
    /// Injected by Blazor after construction; null! only quiets the nullable warning. Vocabulary is
    /// handed to AlarmStateNames.For for every state label in the scene.
    /// </summary>
    [Inject]
    private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;

    [Inject]
    private IStringLocalizer<LogicStrings> LogicText { get; set; } = null!;

    [Inject]
    private IStringLocalizer<EventsStrings> EventsText { get; set; } = null!;
    /// <summary>
    /// Export format names and the sample operator name are fixed text and are never localized.
    /// </summary>
    private const string Csv = "CSV";
    private const string Json = "JSON";
    private const string OperatorName = "Ana";

    /// <summary>
    /// Builds one timeline row: time, a status dot, the alarm name and its state text. tone is
    /// appended to the class "wel-dot ", so it must be a single class token such as critical, ok or
    /// caution.
    /// </summary>
    private RenderFragment Entry(string time, string tone, string name, string state, int delay) =>
        builder =>
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "wel-entry");
            // Each row gets its own delay value; the caller raises it by 150 per row.
            builder.AddAttribute(2, "style", Delay(delay));
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "wel-mono wel-entry-time");
            builder.AddContent(5, time);
            builder.CloseElement();
            builder.AddMarkupContent(6, "\n");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "wel-dot " + tone);
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "wel-entry-name");
            builder.AddContent(12, name);
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "wel-entry-state");
            builder.AddContent(16, state);
            builder.CloseElement();
            builder.CloseElement();
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wel-art");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "wel-node wel-timeline");
        builder.AddAttribute(4, "style", At(4, 16, 102, 66, 0));

        // Tab strip with Alarms marked current. The tabs are spans with no handlers, so nothing
        // switches here.
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "wel-tabs");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "wel-tab current");
        builder.AddContent(9, EventsText["Tab_Alarms"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "wel-tab");
        builder.AddContent(13, EventsText["Tab_Occurrences"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "wel-tab");
        builder.AddContent(17, EventsText["Tab_Interlocks"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n");

        // Filter row: a current Today chip, a search glyph and two export chips. The export chips
        // share one glyph and differ only in their label and the wel-push class on the first.
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "wel-filter-row");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "wel-chip current");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "ui-glyph");
        builder.AddContent(25, Glyph(58156));
        builder.CloseElement();
        builder.AddContent(26, L["Scene_Today"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n");
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "wel-search");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "ui-glyph");
        builder.AddContent(32, Glyph(61347));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n");
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "wel-chip wel-push");
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "ui-glyph");
        builder.AddContent(38, Glyph(57581));
        builder.CloseElement();
        builder.AddContent(39, Csv);
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n");
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "wel-chip");
        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "ui-glyph");
        builder.AddContent(45, Glyph(57581));
        builder.CloseElement();
        builder.AddContent(46, Json);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n");

        // Rows run newest first, from 14:36:40 back to 13:51:30, with delays from 250 to 1000 in
        // steps of 150. The top row, the pressure alarm active and unacknowledged at 14:36:40, is
        // the same alarm shown in the waiting card and in the last console line, so those three
        // must change together.
        builder.AddContent(48, Entry(TimeOfDay(14, 36, 40), "critical", L["Scene_AlarmPressure"], AlarmStateNames.For(AlarmState.ActiveUnacked, Vocabulary), 250));
        builder.AddMarkupContent(49, "\n");
        builder.AddContent(50, Entry(TimeOfDay(14, 35, 2), "ok", L["Scene_AlarmHigh"], AlarmStateNames.For(AlarmState.ClearedUnacked, Vocabulary), 400));
        builder.AddMarkupContent(51, "\n");
        // Acknowledged rows append " · " and the operator name to the state label. Tone follows
        // state in every row: critical for active unacknowledged, ok for cleared unacknowledged,
        // caution for active acknowledged.
        builder.AddContent(52, Entry(TimeOfDay(14, 33, 41), "caution", L["Scene_AlarmHigh"], AlarmStateNames.For(AlarmState.ActiveAcked, Vocabulary) + " · " + OperatorName, 550));
        builder.AddMarkupContent(53, "\n");
        builder.AddContent(54, Entry(TimeOfDay(14, 32, 7), "critical", L["Scene_AlarmHigh"], AlarmStateNames.For(AlarmState.ActiveUnacked, Vocabulary), 700));
        builder.AddMarkupContent(55, "\n");
        builder.AddContent(56, Entry(TimeOfDay(13, 58, 12), "ok", L["Scene_AlarmPressure"], AlarmStateNames.For(AlarmState.ClearedUnacked, Vocabulary), 850));
        builder.AddMarkupContent(57, "\n");
        builder.AddContent(58, Entry(TimeOfDay(13, 51, 30), "caution", L["Scene_AlarmPressure"], AlarmStateNames.For(AlarmState.ActiveAcked, Vocabulary) + " · " + OperatorName, 1000));
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n");

        // The waiting-alarm card gets a delay of 1100, so it follows the last timeline row's 1000.
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "wel-node wel-alarm");
        builder.AddAttribute(62, "style", At(112, 16, 44, 28, 1100));
        builder.OpenElement(63, "span");
        builder.AddAttribute(64, "class", "wel-cap-inline");
        builder.AddContent(65, L["Scene_WaitingNow"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n");
        builder.OpenElement(67, "span");
        builder.AddAttribute(68, "class", "wel-node-head");
        builder.OpenElement(69, "span");
        builder.AddAttribute(70, "class", "ui-glyph wel-g wel-ring");
        builder.AddContent(71, NodeGlyphs.AlarmActive);
        builder.CloseElement();
        builder.AddContent(72, L["Scene_AlarmPressure"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n");
        builder.OpenElement(74, "span");
        // Uses the same state lookup as the timeline, so the badge text matches the top row
        // exactly.
        builder.AddAttribute(75, "class", "wel-badge critical wel-blink");
        builder.AddContent(76, AlarmStateNames.For(AlarmState.ActiveUnacked, Vocabulary));
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n");
        // Acknowledge is a styled span with no handler; it shows the action but does nothing when
        // clicked.
        builder.OpenElement(78, "span");
        builder.AddAttribute(79, "class", "wel-fake-btn");
        builder.AddContent(80, LogicText["Toolbar_Acknowledge"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n");

        // Console card with delay 1300, after the alarm card. Its lines show 14:36:10, 14:36:11
        // and 14:36:40; the last one names the same pressure alarm as the top timeline row.
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "wel-node wel-console");
        builder.AddAttribute(84, "style", At(112, 52, 44, 30, 1300));
        builder.OpenElement(85, "span");
        builder.AddAttribute(86, "class", "wel-node-head");
        builder.OpenElement(87, "span");
        builder.AddAttribute(88, "class", "ui-glyph wel-g");
        builder.AddContent(89, Glyph(62859));
        builder.CloseElement();
        builder.AddContent(90, EventsText["Tab_Console"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n");
        builder.OpenElement(92, "span");
        builder.AddAttribute(93, "class", "wel-console-line");
        builder.OpenElement(94, "span");
        builder.AddAttribute(95, "class", "wel-mono");
        builder.AddContent(96, TimeOfDay(14, 36, 10));
        builder.CloseElement();
        builder.AddContent(97, L["Scene_Console1"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n");
        builder.OpenElement(99, "span");
        builder.AddAttribute(100, "class", "wel-console-line");
        builder.OpenElement(101, "span");
        builder.AddAttribute(102, "class", "wel-mono");
        builder.AddContent(103, TimeOfDay(14, 36, 11));
        builder.CloseElement();
        builder.AddContent(104, L["Scene_Console2"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(105, "\n");
        builder.OpenElement(106, "span");
        builder.AddAttribute(107, "class", "wel-console-line");
        builder.OpenElement(108, "span");
        builder.AddAttribute(109, "class", "wel-mono");
        builder.AddContent(110, TimeOfDay(14, 36, 40));
        builder.CloseElement();
        builder.AddContent(111, L["Scene_AlarmPressure"].Value);
        builder.CloseElement();
        // The caret is added as raw markup after the last console line, still inside the console
        // card.
        builder.AddMarkupContent(112, "\n<span class=\"wel-caret\"></span>");
        builder.CloseElement();

        // Closes the wel-art container opened at the start of the method.
        builder.CloseElement();
    }
}
