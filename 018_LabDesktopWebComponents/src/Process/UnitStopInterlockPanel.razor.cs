/*
 * Renders a card for one unit's stop interlock, showing a live state pill and the configuration
 * fields: follow the model's source or use the unit's own, plus the source and polarity picker.
 * When the model has the interlock enabled it also shows summary rows and a banner; otherwise the
 * fields sit in a collapsed disclosure. The component subscribes to the service's
 * StopInterlockChanged event in OnInitialized and unsubscribes in Dispose, re-rendering only when
 * the event carries this unit's id. Each edit mutates the Unit in place, then calls
 * Workspace.TrySaveModelAsync. When that save is refused, the handler writes the previous values
 * back. Editing is allowed only when the user has ProcessManage permission, the unit is not busy,
 * the interlock is not tripped or awaiting reset, and Locked is false.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using static Lab.Desktop.Web.Components.Shared.Feedback.Banner;

namespace Lab.Desktop.Web.Components.Process;

public class UnitStopInterlockPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Order of the radio buttons: "follows model" renders first, "own signal" second.
    /// </summary>
    private static readonly IReadOnlyList<bool> FollowChoices = [true, false];

    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private IProcessService Procedures { get; set; } = null!;
    /// <summary>
    /// Consulted on every render through CanManageInterlock, so a permission change shows up on the
    /// next render.
    /// </summary>
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;

    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = null!;
    [Parameter, EditorRequired] public Unit Unit { get; set; } = null!;
    /// <summary>
    /// Feeds only CanConfigureStopInterlock; it disables the inputs but does not by itself show the
    /// locked note at the bottom of the card.
    /// </summary>
    [Parameter] public bool Locked { get; set; }

    private bool CanManageInterlock => Gate.Can(LocalPermission.ProcessManage);

    protected override void OnInitialized()
    {
        // Paired with the unsubscribe in Dispose; the service's event would otherwise keep this
        // component reachable after it leaves the page.
        Procedures.StopInterlockChanged += OnStopInterlockChanged;
    }

    /// <summary>Re-renders the panel when this unit's observed interlock cell or state changes.</summary>
    private void OnStopInterlockChanged(object? sender, Guid unitId)
        => _ = InvokeAsync(() =>
        {
            // The event is raised for every unit, so this filter ignores other units' changes;
            // InvokeAsync moves the re-render onto the renderer's dispatcher when the event comes
            // from another thread.
            if (Unit.Id == unitId) StateHasChanged();
        });

    public void Dispose() => Procedures.StopInterlockChanged -= OnStopInterlockChanged;

    /// <summary>
    /// Not cached: each access asks the service again, so one render may read the status several
    /// times.
    /// </summary>
    private StopInterlockStatus InterlockStatus => Procedures.GetStopInterlockStatus(Unit.Id);

    /// <summary>True while the unit is busy or its interlock is tripped or awaiting reset.</summary>
    private bool StopInterlockConfigurationLocked
        => Workspace.IsUnitBusy(Unit.Id) || InterlockStatus.State is StopInterlockState.Tripped or StopInterlockState.AwaitingReset;

    /// <summary>
    /// For example, a manager with an idle unit in state Normal and Locked false gets true; the
    /// same unit in AwaitingReset gets false.
    /// </summary>
    private bool CanConfigureStopInterlock
        => CanConfigureInterlock(CanManageInterlock, Workspace.IsUnitBusy(Unit.Id), InterlockStatus.State) && !Locked;

    /// <summary>The live state reported by the process loop for this unit's stop interlock.</summary>
    private (string Label, string BadgeClass) InterlockActivity
        => Model.StopInterlockEnabled
            ? InterlockActivityFor(InterlockStatus.State, L)
            : (L["Interlock_StateDisabled"].Value, string.Empty);

    /// <summary>
    /// Read only when the state is not Normal, so every non-Tripped case that reaches the banner,
    /// including unrecognised states, is shown as Caution.
    /// </summary>
    private BannerSeverity InterlockBannerSeverity
        => InterlockStatus.State == StopInterlockState.Tripped
            ? BannerSeverity.Critical
            : BannerSeverity.Caution;

    /// <summary>
    /// A null value means the source has not been read yet, which is different from a read value of
    /// false.
    /// </summary>
    private string InterlockSourceValueText =>
        L[InterlockStatus.SourceValue switch
        {
            true => "Interlock_ValueTrue",
            false => "Interlock_ValueFalse",
            null => "Interlock_ValueNotRead",
        }];

    private string InterlockQualityText => L[InterlockStatus.QualityGood
        ? "Interlock_QualityGood"
        : "Interlock_QualityUnavailable"];

    /// <summary>Flips between following the model's source and configuring the unit's own signal.</summary>
    private async Task SetFollowsModelAsync(bool followsModel)
    {
        // Choosing the radio button that is already selected returns here without a save.
        if (!CanConfigureStopInterlock || Unit.StopInterlockFollowsModel == followsModel) return;

        var previous = Unit.StopInterlockFollowsModel;
        // Seeding happens only when switching to the unit's own signal while the unit has no own
        // source. For example, a following unit with no own source gets the model's tag, variable
        // and polarity copied in, so the fields keep showing what was just displayed.
        var seeded = followsModel || Unit.OwnStopInterlockSource.HasSource ? null : SeedFromModel();
        Unit.StopInterlockFollowsModel = followsModel;

        // A refused save discards the edit; undo the switch too so the form matches what will be reloaded.
        if (await Workspace.TrySaveModelAsync(Model, StationMutations)) return;
        // Restores the flag first, then the seeded columns; when no seeding took place, seeded is
        // null and only the flag is restored.
        Unit.StopInterlockFollowsModel = previous;
        seeded?.Undo(Unit);
    }

    /// <summary>
    /// Copies the model's source into the unit's own columns — the state the panel was rendering
    /// for a unit that was following — and reports what it overwrote, so a refused save can put
    /// the unit back.
    /// </summary>
    private SeededSource SeedFromModel()
    {
        // Captured before the overwrite below, so Undo returns the unit's columns exactly as they
        // were, including null IDs.
        var undo = new SeededSource(Unit.StopInterlockTagId, Unit.StopInterlockVariableId, Unit.StopInterlockTripWhenTrue);
        var source = Model.DefaultStopInterlockSource;
        Unit.StopInterlockTagId = source.TagId;
        Unit.StopInterlockVariableId = source.VariableId;
        Unit.StopInterlockTripWhenTrue = source.TripWhenTrue;
        return undo;
    }

    private async Task OnStopInterlockSourceChanged(StopInterlockSourceChoice choice)
    {
        // While the unit follows the model the picker is disabled, and this guard also ignores any
        // change that still arrives.
        if (!CanConfigureStopInterlock || Unit.StopInterlockFollowsModel) return;

        // Snapshot taken before the bind. On a refused save, only its tag and variable IDs are
        // written back.
        var previous = Unit.OwnStopInterlockSource;
        // A tag takes precedence over a variable; a choice with neither clears the unit's own
        // source.
        if (choice.TagId is { } tagId)
            Unit.BindStopInterlockToTag(tagId);
        else if (choice.VariableId is { } variableId)
            Unit.BindStopInterlockToVariable(variableId);
        else
            Unit.ClearStopInterlockSource();

        if (await Workspace.TrySaveModelAsync(Model, StationMutations)) return;
        Unit.StopInterlockTagId = previous.TagId;
        Unit.StopInterlockVariableId = previous.VariableId;
    }

    private async Task OnStopInterlockPolarityChanged(bool tripWhenTrue)
    {
        // Skips the save when the polarity already matches, and while the unit follows the model.
        if (!CanConfigureStopInterlock || Unit.StopInterlockFollowsModel || Unit.StopInterlockTripWhenTrue == tripWhenTrue) return;

        var previous = Unit.StopInterlockTripWhenTrue;
        Unit.StopInterlockTripWhenTrue = tripWhenTrue;

        if (await Workspace.TrySaveModelAsync(Model, StationMutations)) return;
        Unit.StopInterlockTripWhenTrue = previous;
    }

    /// <summary>
    /// Sequence numbers are fixed literals per source position, which Blazor's diffing relies on.
    /// The enabled and disabled branches use distinct numbers so their frames are never matched
    /// against each other.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "as-card-head-row");
            content.OpenElement(4, "span");
            content.AddAttribute(5, "class", "as-card-title");
            content.AddContent(6, L["Interlock_UnitTitle"].Value);
            content.CloseElement();
            content.AddMarkupContent(7, "\n");
            content.OpenElement(8, "span");
            // The badge class comes from InterlockActivityFor; for a disabled model it is empty,
            // leaving only the base pill style.
            content.AddAttribute(9, "class", "as-pill " + InterlockActivity.BadgeClass);
            content.AddContent(10, InterlockActivity.Label);
            content.CloseElement();
            content.CloseElement();

            // With the interlock enabled, the fields are shown openly and followed by live
            // readings; with it disabled, the same fields are offered inside a collapsed details
            // element so the unit can be prepared in advance.
            if (Model.StopInterlockEnabled)
            {
                content.AddContent(11, ConfigurationFields);

                content.OpenElement(12, "div");
                content.AddAttribute(13, "class", "as-mt");

                content.OpenElement(14, "div");
                content.AddAttribute(15, "class", "as-summary-row");
                content.OpenElement(16, "span");
                content.AddAttribute(17, "class", "as-summary-label");
                content.AddContent(18, L["Interlock_SourceRow"].Value);
                content.CloseElement();
                content.AddMarkupContent(19, "\n");
                content.OpenElement(20, "span");
                content.AddAttribute(21, "class", "as-summary-value");
                // A null SourceName is shown as "not configured" rather than an empty cell.
                content.AddContent(22, InterlockStatus.SourceName ?? L["Interlock_NotConfigured"].Value);
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(23, "div");
                content.AddAttribute(24, "class", "as-summary-row");
                content.OpenElement(25, "span");
                content.AddAttribute(26, "class", "as-summary-label");
                content.AddContent(27, L["Interlock_CurrentValueRow"].Value);
                content.CloseElement();
                content.AddMarkupContent(28, "\n");
                content.OpenElement(29, "span");
                content.AddAttribute(30, "class", "as-summary-value");
                content.AddContent(31, InterlockSourceValueText);
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(32, "div");
                content.AddAttribute(33, "class", "as-summary-row");
                content.OpenElement(34, "span");
                content.AddAttribute(35, "class", "as-summary-label");
                content.AddContent(36, L["Interlock_QualityRow"].Value);
                content.CloseElement();
                content.AddMarkupContent(37, "\n");
                content.OpenElement(38, "span");
                content.AddAttribute(39, "class", "as-summary-value");
                content.AddContent(40, InterlockQualityText);
                content.CloseElement();
                content.CloseElement();

                content.CloseElement();

                // Any state other than Normal raises the banner, titled with the same label as the
                // pill and carrying the service's reason text.
                if (InterlockStatus.State != StopInterlockState.Normal)
                {
                    content.OpenComponent<Banner>(41);
                    content.AddComponentParameter(42, "Severity", InterlockBannerSeverity);
                    content.AddComponentParameter(43, "Title", InterlockActivity.Label);
                    content.AddComponentParameter(44, "Class", "as-mt");
                    content.AddAttribute(45, "ChildContent", (RenderFragment)(reason =>
                    {
                        reason.AddContent(46, InterlockStatus.Reason);
                    }));
                    content.CloseComponent();
                }
            }
            else
            {
                content.OpenElement(47, "div");
                content.AddAttribute(48, "class", "field-description");
                content.AddContent(49, L["Interlock_TurnsOnWithModel"].Value);
                content.CloseElement();

                content.OpenElement(50, "details");
                content.AddAttribute(51, "class", "ui-disclosure as-interlock-prep");
                content.OpenElement(52, "summary");
                content.AddContent(53, L["Interlock_PrepSummary"].Value);
                content.CloseElement();
                content.OpenElement(54, "div");
                content.AddAttribute(55, "class", "as-interlock-prep-body");
                content.AddContent(56, ConfigurationFields);
                content.CloseElement();
                content.CloseElement();
            }

            // The two notes are exclusive: the busy or tripped lock note wins over the
            // missing-permission note.
            if (StopInterlockConfigurationLocked)
            {
                content.OpenElement(57, "div");
                content.AddAttribute(58, "class", "field-description as-mt");
                content.AddContent(59, L["Interlock_UnitLockedNote"].Value);
                content.CloseElement();
            }
            else if (!CanManageInterlock)
            {
                content.OpenElement(60, "div");
                content.AddAttribute(61, "class", "field-description as-mt");
                content.AddContent(62, L["Interlock_UnitManageNote"].Value);
                content.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A unit's stop condition configuration — where its signal comes from. Shown on both sides of
    /// the page-level enable gate: a unit that follows the model has to be able to read where it
    /// gets its signal from, and to switch to its own.
    /// </summary>
    private RenderFragment ConfigurationFields => builder =>
    {
        // Sequence numbers restart at 0 because a RenderFragment added as content forms its own
        // region, numbered independently of the card.
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "input-label");
        builder.AddAttribute(2, "id", "unit-interlock-source-label");
        builder.AddContent(3, L["Interlock_WhereFrom"].Value);
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ui-radio-group");
        builder.AddAttribute(6, "role", "radiogroup");
        builder.AddAttribute(7, "aria-labelledby", "unit-interlock-source-label");
        // Both iterations reuse sequence numbers 8 to 18, which Blazor permits inside a loop; the
        // two radio buttons are matched by position, since no keys are set.
        foreach (var follows in FollowChoices)
        {
            builder.OpenElement(8, "label");
            builder.AddAttribute(9, "class", "ui-radio");
            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "type", "radio");
            builder.AddAttribute(12, "name", "unit-interlock-source");
            // Exactly one of the two radio buttons is checked, since FollowChoices holds both
            // boolean values.
            builder.AddAttribute(13, "checked", Unit.StopInterlockFollowsModel == follows);
            builder.AddAttribute(14, "disabled", !CanConfigureStopInterlock);
            builder.AddAttribute(15, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, _ => SetFollowsModelAsync(follows)));
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n");
            builder.OpenElement(17, "span");
            builder.AddContent(18, FollowChoiceLabel(follows, L));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "field-description");
        builder.AddContent(21, L[Unit.StopInterlockFollowsModel ? "Interlock_FollowsNote" : "Interlock_OwnNote"].Value);
        builder.CloseElement();

        builder.OpenComponent<StopInterlockSourcePicker>(22);
        // The picker shows whatever source the model resolves for this unit, which is the model's
        // default when the unit follows it. It is disabled in that case, so the model's source is
        // visible but cannot be edited here.
        builder.AddComponentParameter(23, "Source", Model.StopInterlockSourceFor(Unit));
        builder.AddComponentParameter(24, "Disabled", Unit.StopInterlockFollowsModel || !CanConfigureStopInterlock);
        builder.AddComponentParameter(25, "SourceChanged",
            EventCallback.Factory.Create<StopInterlockSourceChoice>(this, OnStopInterlockSourceChanged));
        builder.AddComponentParameter(26, "TripWhenTrueChanged",
            EventCallback.Factory.Create<bool>(this, OnStopInterlockPolarityChanged));
        builder.CloseComponent();
    };

    /// <summary>
    /// Kept static and free of component state so it can be evaluated on its own. For example,
    /// (true, false, Normal) gives true, while (true, true, Normal) and (true, false, Tripped) give
    /// false.
    /// </summary>
    internal static bool CanConfigureInterlock(bool canManage, bool unitBusy, StopInterlockState state)
        => canManage && !unitBusy && state is not (StopInterlockState.Tripped or StopInterlockState.AwaitingReset);

    /// <summary>
    /// Returns the localized string through its implicit conversion, so a missing key yields the
    /// localizer's fallback text rather than an exception.
    /// </summary>
    internal static string FollowChoiceLabel(bool followsModel, IStringLocalizer text)
        => text[followsModel ? "Interlock_FollowsModel" : "Interlock_OwnSignal"];

    /// <summary>
    /// Any state not listed, such as one meaning the signal is unavailable, falls to the
    /// caution-styled "unavailable" pill.
    /// </summary>
    internal static (string Label, string BadgeClass) InterlockActivityFor(StopInterlockState state, IStringLocalizer text)
        => state switch
        {
            StopInterlockState.Normal => (text["Interlock_StateNormal"].Value, "as-pill-success"),
            StopInterlockState.Tripped => (text["Interlock_StateTripped"].Value, "as-pill-critical"),
            StopInterlockState.AwaitingReset => (text["Interlock_StateAwaitingReset"].Value, "as-pill-caution"),
            _ => (text["Interlock_StateUnavailable"].Value, "as-pill-caution"),
        };

    /// <summary>The unit's own source columns as they were before being seeded from the model.</summary>
    private sealed record SeededSource(Guid? TagId, Guid? VariableId, bool TripWhenTrue)
    {
        /// <summary>
        /// Writes back all three columns, including polarity, because SeedFromModel overwrote all
        /// three.
        /// </summary>
        public void Undo(Unit unit)
        {
            unit.StopInterlockTagId = TagId;
            unit.StopInterlockVariableId = VariableId;
            unit.StopInterlockTripWhenTrue = TripWhenTrue;
        }
    }
}
