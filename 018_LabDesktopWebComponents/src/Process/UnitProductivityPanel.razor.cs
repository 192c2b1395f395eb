/*
 * Renders a card with one unit's productivity figures for either the calendar day or the unit's
 * rolling window. Parameter updates and period clicks both go through RefreshSnapshot, which
 * stores the snapshot into _snapshot; every render path then reads only that field. The card head
 * with the period switch always renders, followed by at most one empty-state message or by the
 * full body: headline readouts, output quantities, outcome counts and an optional per-procedure
 * table. Missing figures are never left blank; each is replaced by its localized gap text.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Productivity;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The current unit's productivity: the production its recorded samples prove, the checks that prove
/// the quality of that production, the time typically needed to obtain one unit, and the quantities of
/// product the unit created, each with the rate it was obtained at.
///
/// Two periods are answered from the same evidence - the calendar day, and a rolling window whose length
/// the process model sets for the unit. A snapshot handed in is rendered as it is; without one, the panel
/// loads the snapshot for the selected period from the process service.
/// </summary>
public class UnitProductivityPanel : ComponentBase
{
    /// <summary>
    /// Source of every caption, label and templated phrase; the static helpers below take it as an
    /// argument so they need no instance.
    /// </summary>
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;
    /// <summary>
    /// Formats every number shown, either with its default precision or with the explicit decimal
    /// count passed by FormatPercent and Outcome.
    /// </summary>
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    /// <summary>
    /// Queried synchronously by RefreshSnapshot, but only when the Snapshot parameter is null.
    /// </summary>
    [Inject] private IProcessService Procedures { get; set; } = null!;

    /// <summary>
    /// Read on each render for the rolling window's length and time unit and for the
    /// ProductivityEnabled flags of its procedures.
    /// </summary>
    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = null!;
    /// <summary>
    /// Its Id is both the key for loading a snapshot and the trigger for resetting the period in
    /// OnParametersSet.
    /// </summary>
    [Parameter, EditorRequired] public Unit Unit { get; set; } = null!;

    /// <summary>
    /// The unit's productivity over the period; null loads it for the selected period.
    /// </summary>
    [Parameter] public UnitProductivitySnapshot? Snapshot { get; set; }

    /// <summary>
    /// Set to Today by OnParametersSet when a different unit arrives, and changed afterwards only
    /// by SelectPeriod.
    /// </summary>
    private ProductivityPeriod _period;
    /// <summary>
    /// Placeholder so Summary, IsReady and the other render checks always have a non-null snapshot
    /// to read before the first refresh replaces it.
    /// </summary>
    private UnitProductivitySnapshot _snapshot = UnitProductivitySnapshot.Unavailable(Guid.Empty, ProductivityPeriod.Today);
    /// <summary>
    /// Remembers the unit the period belongs to, so an ordinary parent re-render keeps the user's
    /// chosen period and only a change of unit resets it.
    /// </summary>
    private Guid _loadedUnitId;

    /// <summary>
    /// Shorthand for the unit-wide figures behind the three readouts and the outcome counts.
    /// </summary>
    private ProductivityMetricsSnapshot Summary => _snapshot.Summary;

    /// <summary>
    /// Judged from the model's configuration, not from the snapshot, so a unit whose procedures
    /// have productivity disabled gets its own message even if records exist.
    /// </summary>
    private bool HasProductiveProcedures =>
        Model.Procedures.Any(procedure => procedure.ProductivityEnabled);

    /// <summary>The localized noun phrase naming the selected period.</summary>
    private string PeriodCaption => _period == ProductivityPeriod.Today
        ? L["UnitProductivity_CaptionToday"]
        : L["UnitProductivity_CaptionRolling", WindowLength, WindowUnitText(WindowUnit, WindowLength, L)];

    /// <summary>
    /// PeriodCaption as the reading phrase it stands for; a rolling window uses its own phrase where one
    /// exists, otherwise the caption after a preposition.
    /// </summary>
    private string PeriodPhrase => _period == ProductivityPeriod.Today
        ? PeriodCaption
        : ProductivityWindowWords.PhraseForOne(WindowUnit, WindowLength, L) ?? L["UnitProductivity_PhraseIn", PeriodCaption];

    /// <summary>The sentence line beneath the panel title, naming the period in words.</summary>
    private string PeriodLine => L["UnitProductivity_PeriodLine", PeriodPhrase];

    /// <summary>
    /// Text for the rolling-window button, derived from the same window length and unit as the
    /// captions.
    /// </summary>
    private string RollingButtonLabel => ProductivityWindowWords.Button(WindowUnit, WindowLength, L);

    /// <summary>
    /// Looked up on every read; for example, a length of 1 makes WindowUnitText pick the singular
    /// key and a length of 8 the plural one.
    /// </summary>
    private int WindowLength => Model.ProductivityWindowLengthFor(Unit);
    private ProductivityTimeUnit WindowUnit => Model.ProductivityWindowUnitFor(Unit);

    /// <summary>
    /// The card receives BuildCardContent as its ChildContent, so everything else renders inside
    /// the card; the sequence numbers are constants as the diffing algorithm expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "unit-view-card");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)BuildCardContent);
        builder.CloseComponent();
    }

    private void BuildCardContent(RenderTreeBuilder builder)
    {
        // The head is built before any early return, so the period switch stays usable even while
        // an empty-state message is shown.
        builder.OpenComponent<ViewCardHead>(0);
        builder.AddComponentParameter(1, "Title", L["UnitProductivity_Title"].Value);
        builder.AddComponentParameter(2, "Sub", PeriodLine);
        builder.AddComponentParameter(3, "Aside", (RenderFragment)BuildPeriodSwitch);
        builder.CloseComponent();

        // The three checks run in this order, and the first that holds shows its single message
        // and ends the content: not ready, then no productive procedure, then no records for the
        // period.
        if (!_snapshot.IsReady)
        {
            builder.AddContent(4, EmptyState(L["UnitProductivity_Preparing"]));
            return;
        }

        if (!HasProductiveProcedures)
        {
            builder.AddContent(5, EmptyState(L["UnitProductivity_NoProductiveProcedure"]));
            return;
        }

        if (!_snapshot.HasRecords)
        {
            // Takes PeriodPhrase so the message names the period that had no records, for example
            // today or the rolling window.
            builder.AddContent(6, EmptyState(L["UnitProductivity_NoRecords", PeriodPhrase]));
            return;
        }

        builder.OpenElement(7, "section");
        builder.AddAttribute(8, "class", "unit-view-readouts");
        builder.AddAttribute(9, "aria-label", L["UnitProductivity_SummaryGroup"].Value);
        // A missing productivity percentage shows the gap text with a tooltip explaining there is
        // no reference; when a value exists the title is null and the attribute is omitted.
        builder.AddContent(10, Readout(
            L["UnitProductivity_ProductivityLabel"],
            FormatPercent(Summary.ProductivityPercent, ProductivityGap(L)),
            Summary.ProductivityPercent.HasValue ? null : L["UnitProductivity_NoReferenceTooltip"].Value));
        builder.AddMarkupContent(11, "\n");
        // Same pattern as productivity: the tooltip only appears when the yield percentage is
        // null.
        builder.AddContent(12, Readout(
            L["UnitProductivity_YieldLabel"],
            FormatPercent(Summary.YieldPercent, YieldGap(L)),
            Summary.YieldPercent.HasValue ? null : L["UnitProductivity_NoVerdictTooltip"].Value));
        builder.AddMarkupContent(13, "\n");
        // Unlike the other two readouts, elapsed time always carries its explanatory tooltip,
        // whether or not a value exists.
        builder.AddContent(14, Readout(
            L["UnitProductivity_ElapsedLabel"],
            FormatElapsed(Summary.TypicalElapsed, L),
            L["UnitProductivity_ElapsedTooltip"].Value));
        builder.CloseElement();

        builder.OpenElement(15, "section");
        builder.AddAttribute(16, "class", "unit-view-group");
        builder.AddAttribute(17, "aria-label", L["UnitProductivity_QuantitiesGroup"].Value);
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "input-label");
        builder.AddContent(20, L["UnitProductivity_LedgerLabel"].Value);
        builder.CloseElement();
        // An empty quantity list gets one explanatory line in place of rows, while the group label
        // above still renders.
        if (_snapshot.Quantities.Count == 0)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "field-description");
            builder.AddContent(23, L["UnitProductivity_NoQuantityRow"].Value);
            builder.CloseElement();
        }
        else
        {
            foreach (ProductivityQuantitySnapshot quantity in _snapshot.Quantities)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "unit-productivity-output");
                // Keying each row by quantity.Key lets the diff match rows by identity rather than
                // position when the list changes order or length between snapshots.
                builder.SetKey(quantity.Key);
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "unit-productivity-output-name");
                builder.AddAttribute(28, "title", quantity.Name);
                builder.AddContent(29, quantity.Name);
                builder.CloseElement();
                builder.AddMarkupContent(30, "\n");
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "unit-productivity-output-quantity");
                builder.OpenElement(33, "strong");
                builder.AddAttribute(34, "class", "unit-view-figure");
                // Uses the default precision, while the rate beside it goes through FormatRate,
                // which substitutes the rate gap text when RatePerHour is null.
                builder.AddContent(35, FormatNumber(quantity.Quantity));
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n");
                builder.OpenElement(37, "span");
                builder.AddContent(38, quantity.OutputUnit);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(39, "\n");
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "unit-productivity-output-rate");
                builder.AddAttribute(42, "title", L["UnitProductivity_RateTooltip"].Value);
                builder.AddContent(43, FormatRate(quantity.RatePerHour, quantity.OutputUnit));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.OpenElement(44, "section");
        builder.AddAttribute(45, "class", "unit-view-group");
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "input-label");
        builder.AddContent(48, L["UnitProductivity_OutcomesLabel"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "unit-productivity-outcomes");
        // The seven counts always render, even when they are zero; only Ok, Nok and Failed pass a
        // tone, and OutcomeClass applies it only to a positive count.
        builder.AddContent(52, Outcome(L["UnitProductivity_OutcomeFinalized"], Summary.Outcomes.Finalized, null));
        builder.AddMarkupContent(53, "\n");
        builder.AddContent(54, Outcome(L["UnitProductivity_OutcomeOk"], Summary.Outcomes.Ok, "is-ok"));
        builder.AddMarkupContent(55, "\n");
        builder.AddContent(56, Outcome(L["UnitProductivity_OutcomeNok"], Summary.Outcomes.Nok, "is-nok"));
        builder.AddMarkupContent(57, "\n");
        builder.AddContent(58, Outcome(L["UnitProductivity_OutcomeInconclusive"], Summary.Outcomes.Indeterminate, null));
        builder.AddMarkupContent(59, "\n");
        builder.AddContent(60, Outcome(L["UnitProductivity_OutcomeNotEvaluated"], Summary.Outcomes.Unclassified, null));
        builder.AddMarkupContent(61, "\n");
        builder.AddContent(62, Outcome(L["UnitProductivity_OutcomeAborted"], Summary.Outcomes.Aborted, null));
        builder.AddMarkupContent(63, "\n");
        builder.AddContent(64, Outcome(L["UnitProductivity_OutcomeFailed"], Summary.Outcomes.Failed, "is-failed"));
        builder.CloseElement();
        builder.CloseElement();

        // The breakdown appears only when the snapshot carries per-procedure rows, so an empty
        // list leaves no empty table.
        if (_snapshot.Procedures.Count > 0)
        {
            builder.AddContent(65, ProcedureTable());
        }
    }

    /// <summary>
    /// Two toggle buttons whose class and aria-pressed both follow _period; passing this as the
    /// callback receiver makes the component re-render after SelectPeriod runs.
    /// </summary>
    private void BuildPeriodSwitch(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "unit-view-scope");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", L["UnitProductivity_PeriodGroup"].Value);

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "unit-view-scope-seg " + PeriodClass(ProductivityPeriod.Today));
        builder.AddAttribute(7, "aria-pressed", _period == ProductivityPeriod.Today ? "true" : "false");
        builder.AddAttribute(8, "title", L["UnitProductivity_TodayTooltip"].Value);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPeriod(ProductivityPeriod.Today)));
        builder.AddContent(10, L["UnitProductivity_Today"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "unit-view-scope-seg " + PeriodClass(ProductivityPeriod.Rolling));
        builder.AddAttribute(15, "aria-pressed", _period == ProductivityPeriod.Rolling ? "true" : "false");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPeriod(ProductivityPeriod.Rolling)));
        // The rolling button has no title attribute, unlike the Today button; its label already
        // names the window length.
        builder.AddContent(17, RollingButtonLabel);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Wrapped in a details element without an open attribute, so the table starts collapsed; each
    /// column uses the same formatters and gap texts as the unit-wide readouts.
    /// </summary>
    private RenderFragment ProcedureTable() => builder =>
    {
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "unit-productivity-details ui-disclosure");
        builder.OpenElement(2, "summary");
        builder.AddContent(3, L["UnitProductivity_ByProcedure"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "unit-productivity-table-wrap");
        builder.OpenElement(7, "table");
        builder.AddAttribute(8, "class", "unit-productivity-table");

        builder.OpenElement(9, "thead");
        builder.OpenElement(10, "tr");
        builder.OpenElement(11, "th");
        builder.AddContent(12, L["UnitProductivity_ColumnProcedure"].Value);
        builder.CloseElement();
        builder.OpenElement(13, "th");
        builder.AddContent(14, L["UnitProductivity_ColumnQuantity"].Value);
        builder.CloseElement();
        builder.OpenElement(15, "th");
        builder.AddContent(16, L["UnitProductivity_ColumnRate"].Value);
        builder.CloseElement();
        builder.OpenElement(17, "th");
        builder.AddContent(18, L["UnitProductivity_ColumnProductivity"].Value);
        builder.CloseElement();
        builder.OpenElement(19, "th");
        builder.AddContent(20, L["UnitProductivity_ColumnYield"].Value);
        builder.CloseElement();
        builder.OpenElement(21, "th");
        builder.AddContent(22, L["UnitProductivity_ColumnElapsed"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "tbody");
        foreach (ProcedureProductivitySnapshot procedure in _snapshot.Procedures)
        {
            builder.OpenElement(24, "tr");
            // Rows are keyed by procedure.Key for the same identity-based diffing as the quantity
            // rows.
            builder.SetKey(procedure.Key);
            builder.OpenElement(25, "td");
            // The output unit is printed again beside the name so the procedure column still shows
            // the unit.
            builder.AddContent(26, procedure.Name);
            builder.AddContent(27, " ");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "unit-productivity-unit-note");
            builder.AddContent(30, procedure.OutputUnit);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(31, "td");
            builder.AddContent(32, FormatNumber(procedure.Quantity));
            builder.AddContent(33, " ");
            builder.AddContent(34, procedure.OutputUnit);
            builder.CloseElement();
            builder.OpenElement(35, "td");
            builder.AddContent(36, FormatRate(procedure.RatePerHour, procedure.OutputUnit));
            builder.CloseElement();
            builder.OpenElement(37, "td");
            builder.AddContent(38, FormatPercent(procedure.Metrics.ProductivityPercent, ProductivityGap(L)));
            builder.CloseElement();
            builder.OpenElement(39, "td");
            builder.AddContent(40, FormatPercent(procedure.Metrics.YieldPercent, YieldGap(L)));
            builder.CloseElement();
            builder.OpenElement(41, "td");
            builder.AddContent(42, FormatElapsed(procedure.Metrics.TypicalElapsed, L));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Static and parameterized by text only, so all three empty states share one layout.
    /// </summary>
    private static RenderFragment EmptyState(string text) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-empty-state unit-view-empty");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ui-empty-text");
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// A null title is passed straight through, and Blazor then omits the title attribute instead
    /// of rendering an empty tooltip.
    /// </summary>
    private static RenderFragment Readout(string label, string value, string? title) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "unit-view-readout");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "input-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n");
        builder.OpenElement(6, "strong");
        builder.AddAttribute(7, "class", "unit-view-readout-value");
        builder.AddAttribute(8, "title", title);
        builder.AddContent(9, value);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Runs on every parameter update; resetting the period only when Unit.Id changes keeps a
    /// selection across re-renders, and the refresh always follows so a new Snapshot parameter or
    /// unit is picked up.
    /// </summary>
    protected override void OnParametersSet()
    {
        // The reset must come before RefreshSnapshot, otherwise a new unit would be loaded with
        // the previous unit's period.
        if (_loadedUnitId != Unit.Id)
        {
            _loadedUnitId = Unit.Id;
            _period = ProductivityPeriod.Today;
        }

        RefreshSnapshot();
    }

    /// <summary>
    /// Invoked from a button click; the event callback then triggers the re-render that shows the
    /// new snapshot.
    /// </summary>
    private void SelectPeriod(ProductivityPeriod period)
    {
        _period = period;
        RefreshSnapshot();
    }

    /// <summary>
    /// A Snapshot handed in as a parameter takes precedence over the service, which is only queried
    /// when the parameter is null.
    /// </summary>
    private void RefreshSnapshot() =>
        _snapshot = Snapshot ?? Procedures.GetProductivitySnapshot(Unit.Id, _period);

    /// <summary>
    /// An unselected button gets an empty string, so its class list is just the base segment class.
    /// </summary>
    private string PeriodClass(ProductivityPeriod period) =>
        _period == period ? "is-selected" : string.Empty;

    /// <summary>
    /// Default precision, used for quantities; percentages and outcome counts pass an explicit
    /// decimal count instead.
    /// </summary>
    private string FormatNumber(double value) => Localization.FormatNumber(value);

    /// <summary>
    /// The four gap helpers are static and take the localizer, so the static FormatElapsed can
    /// reach ElapsedGap without an instance.
    /// </summary>
    internal static string ProductivityGap(IStringLocalizer text) => text["UnitProductivity_GapProductivity"];

    internal static string YieldGap(IStringLocalizer text) => text["UnitProductivity_GapYield"];

    internal static string RateGap(IStringLocalizer text) => text["UnitProductivity_GapRate"];

    internal static string ElapsedGap(IStringLocalizer text) => text["UnitProductivity_GapElapsed"];

    /// <summary>
    /// A value of 92.5 goes through FormatNumber with one decimal into the percent template; null
    /// returns the caller's gap text, which differs between productivity and yield.
    /// </summary>
    private string FormatPercent(double? value, string gap) => value is { } number
        ? L["UnitProductivity_Percent", Localization.FormatNumber(number, 1)]
        : gap;

    /// <summary>
    /// The unit name fills the per-hour template beside the number; a null rate ignores the unit
    /// and yields the shared rate gap text.
    /// </summary>
    private string FormatRate(double? value, string unit) => value is { } number
        ? L["UnitProductivity_RatePerHour", Localization.FormatNumber(number), unit]
        : RateGap(L);

    /// <summary>
    /// Hours and minutes from an hour up, minutes and seconds from a minute up, otherwise whole seconds.
    /// </summary>
    internal static string FormatElapsed(TimeSpan? value, IStringLocalizer text) => value is not { } duration
        ? ElapsedGap(text)
        : duration.TotalHours >= 1 ? text["UnitProductivity_ElapsedHours", (int)duration.TotalHours, duration.Minutes]
        : duration.TotalMinutes >= 1 ? text["UnitProductivity_ElapsedMinutes", (int)duration.TotalMinutes, duration.Seconds]
        : text["UnitProductivity_ElapsedSeconds", Math.Max(0, (int)Math.Round(duration.TotalSeconds))];

    /// <summary>
    /// Counts are formatted with zero decimals; the wrapper's class comes from OutcomeClass, so the
    /// tone styling depends on the value.
    /// </summary>
    private RenderFragment Outcome(string label, long value, string? tone) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", OutcomeClass(value, tone));
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "input-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "strong");
        builder.AddAttribute(6, "class", "unit-view-figure");
        builder.AddContent(7, Localization.FormatNumber(value, 0));
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// For example, a Nok count of 0 gives the bare class, while a count of 3 gives
    /// "unit-productivity-outcome is-nok"; a null or empty tone always gives the bare class.
    /// </summary>
    private static string OutcomeClass(long count, string? tone) =>
        count > 0 && !string.IsNullOrEmpty(tone) ? "unit-productivity-outcome " + tone : "unit-productivity-outcome";

    /// <summary>
    /// Any time unit other than Hour is worded as days, and only a length of exactly 1 chooses the
    /// singular key.
    /// </summary>
    private static string WindowUnitText(ProductivityTimeUnit unit, int length, IStringLocalizer text) => unit == ProductivityTimeUnit.Hour
        ? text[length == 1 ? "UnitProductivity_WindowHour" : "UnitProductivity_WindowHours"]
        : text[length == 1 ? "UnitProductivity_WindowDay" : "UnitProductivity_WindowDays"];
}
