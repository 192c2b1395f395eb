using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;

using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

// The run view card: the procedure picker AND the Start·Hold·Resume·Stop·Abort ladder
// side by side, on one card. The command labels come through the shared presenter
// (ProcessOptionNames).
public class ViewCardRun : ComponentBase
{
    [Parameter] public bool Permitted { get; set; } = true;

    /// <summary>Procedure picker options.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<IdOption> Options { get; set; } = [];

    [Parameter] public Guid? StagedProcedureId { get; set; }
    [Parameter] public EventCallback<Guid?> StagedProcedureIdChanged { get; set; }
    [Parameter] public bool CanStage { get; set; }
    [Parameter] public string? StageBlockReason { get; set; }

    [Parameter, EditorRequired] public IReadOnlyList<ProcessRunCommand> Commands { get; set; } = [];
    [Parameter] public Func<ProcessRunCommand, bool>? CanExecute { get; set; }
    [Parameter] public Func<ProcessRunCommand, string?>? RefusalReason { get; set; }
    [Parameter] public EventCallback<ProcessRunCommand> OnExecute { get; set; }

    /// <summary>Whether the unit is busy, as read by the activity line.</summary>
    [Parameter] public bool UnitBusy { get; set; }

    /// <summary>The acquisition state for THIS unit, or null when unknown.</summary>
    [Parameter] public DaqSessionState? RunState { get; set; }

    /// <summary>Whether the next condition is still awaiting its setpoints. Read alongside RunState
    /// by the activity line.</summary>
    [Parameter] public bool AwaitingSetpoints { get; set; }

    /// <summary>
    /// The standing reason no command can run right now, or null — the ladder is enabled.
    /// Shown as a caution alert.
    /// </summary>
    [Parameter] public string? Refusal { get; set; }

    /// <summary>
    /// Why no acquisition can start right now, or null. Shown as a note under the ladder
    /// whether or not Refusal is set.
    /// </summary>
    [Parameter] public string? RuntimeBlockReason { get; set; }

    /// <summary>
    /// Why no operation can start at all, or null. Shown as its OWN note.
    /// </summary>
    [Parameter] public string? ExecutionBlockReason { get; set; }

    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "unit-view-card");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderCard);
        builder.CloseComponent();
    }

    private void RenderCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ViewCardHead>(0);
        builder.AddComponentParameter(1, "Title", ProcessViewCardNames.For(ProcessViewCardKind.RunCommands, LayerText));
        builder.AddComponentParameter(2, "Aside", (RenderFragment)RenderRecordingState);
        builder.CloseComponent();

        if (Permitted)
        {
            // The region gives the run controls their own sequence space, so toggling Permitted
            // never shifts the sequence numbers of the notes that follow.
            builder.OpenRegion(3);
            RenderRunControls(builder);
            builder.CloseRegion();
        }

        // Only this note carries role="alert", so screen readers announce the standing refusal
        // while the two block reasons below stay passive notes.
        RenderNote(builder, 4, Refusal, "ui-note-caution", isAlert: true);
        RenderNote(builder, 5, RuntimeBlockReason, "field-description unit-view-note", isAlert: false);
        // Rendered after the ladder whether or not Permitted is set, so a caller who may not run
        // commands still sees why nothing can run or start.
        RenderNote(builder, 6, ExecutionBlockReason, "field-description unit-view-note", isAlert: false);
    }

    private void RenderRecordingState(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "unit-view-state");
        builder.OpenComponent<StateDot>(2);
        builder.AddComponentParameter(3, "State", RecordingDot);
        builder.CloseComponent();
        builder.AddMarkupContent(4, " ");
        builder.OpenElement(5, "span");
        builder.AddContent(6, RecordingText);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRunControls(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "unit-run");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ui-field-stack");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "input-label");
        builder.AddContent(6, L["Run_ProcedureLabel"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(7, " ");
        builder.OpenComponent<ComboBox<IdOption, Guid?>>(8);
        builder.AddComponentParameter(9, "Items", Options);
        builder.AddComponentParameter(10, "DisplaySelector", new Func<IdOption, string>(option => option.Name));
        builder.AddComponentParameter(11, "ValueSelector", new Func<IdOption, Guid?>(option => option.Id));
        builder.AddComponentParameter(12, "Value", StagedProcedureId);
        // The picker does not set StagedProcedureId itself; it forwards the choice, and the parent
        // must pass the new value back for the selection to stick.
        builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnStagedAsync));
        // CanStage defaults to false, so the picker stays disabled unless the caller enables it.
        builder.AddComponentParameter(14, "Disabled", !CanStage);
        builder.AddComponentParameter(15, "Title", StageBlockReason);
        builder.AddComponentParameter(16, "AriaLabel", L["Run_StagedAria"].Value);
        builder.AddComponentParameter(17, "Class", "w-200");
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(18, " ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "unit-run-lifecycle");
        foreach (var command in Commands)
        {
            // Every button shares sequence 21, so Blazor diffs them by position; reordering or
            // removing commands between renders reuses the same button instances in order.
            builder.OpenComponent<Button>(21);
            // Only Start is styled as the accent button, whatever order Commands arrives in.
            builder.AddComponentParameter(22, "Accent", command == ProcessRunCommand.Start);
            builder.AddComponentParameter(23, "Disabled", !CanRun(command));
            builder.AddComponentParameter(24, "Tooltip", CommandTooltip(command));
            // The lambda captures the loop variable; a C# foreach declares a fresh one per pass,
            // so each button invokes its own command.
            builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create(this, () => OnExecute.InvokeAsync(command)));
            builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(label => label.AddContent(0, CommandLabel(command))));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void RenderNote(RenderTreeBuilder builder, int sequence, string? text, string cssClass, bool isAlert)
    {
        // Null skips the note entirely; an empty string still renders an empty div.
        if (text is null)
        {
            return;
        }

        // Each note opens a region at its caller's sequence, so the three notes reuse sequences 0
        // to 3 inside without colliding, and a skipped null note leaves the others' identities
        // intact.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        if (isAlert)
        {
            builder.AddAttribute(2, "role", "alert");
        }
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// With no CanExecute delegate every command reads as refused, so the whole ladder renders
    /// disabled rather than enabled.
    /// </summary>
    private bool CanRun(ProcessRunCommand command) => CanExecute?.Invoke(command) ?? false;

    private Task OnStagedAsync(Guid? procedureId) => StagedProcedureIdChanged.InvokeAsync(procedureId);

    /// <summary>
    /// What the unit is doing right now, as text, an aria label and a dot state — or
    /// null when nothing needs saying.
    /// </summary>
    private (string Text, string Aria, StateDot.DotState Color)? Activity => UnitPanel.ActivityFor(UnitBusy, RunState, L, AwaitingSetpoints);

    // Without an activity the card reads "not recording" on a neutral dot.
    private string RecordingText => Activity?.Text ?? L["Run_NotRecording"];
    private StateDot.DotState RecordingDot => Activity?.Color ?? StateDot.DotState.Neutral;

    /// <summary>
    /// What the button says on hover: the refusal when the command cannot run, else the
    /// action it runs. A disabled button without a refusal still names its action.
    /// </summary>
    private string CommandTooltip(ProcessRunCommand command)
    {
        // A disabled command whose RefusalReason is missing or returns null falls back to its
        // action text, so the tooltip is never null. An enabled command always shows its action,
        // even if a refusal is given.
        return CanRun(command) ? CommandAction(command) : RefusalReason?.Invoke(command) ?? CommandAction(command);
    }

    // Named by the shared presenter, the layer's home for run-command display names.
    private string CommandLabel(ProcessRunCommand command) => ProcessOptionNames.For(command, LayerText);

    // The imperative for a command — distinct from CommandLabel.
    private string CommandAction(ProcessRunCommand command) => command switch
    {
        ProcessRunCommand.Start => L["RunCommand_StartAction"],
        ProcessRunCommand.Hold => L["RunCommand_HoldAction"],
        ProcessRunCommand.Resume => L["RunCommand_ResumeAction"],
        ProcessRunCommand.Stop => L["RunCommand_StopAction"],
        ProcessRunCommand.Abort => L["RunCommand_AbortAction"],
        _ => string.Empty,
    };
}
