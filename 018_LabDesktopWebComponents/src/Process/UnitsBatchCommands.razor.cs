using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

public partial class UnitsBatchCommands
{
    // The glyphs beside the start and stop commands, written as codepoints
    // so the source stays plain ASCII.
    internal static readonly string StartGlyph = char.ConvertFromUtf32(0xEE5F);
    internal static readonly string StopGlyph = char.ConvertFromUtf32(0xF14F);

    [Inject] private IProcessRunConsole RunConsole { get; set; } = null!;
    /// <summary>The action feed the batch outcome and its refusals are
    /// reported to.</summary>
    [Inject] private IActionFeed Feed { get; set; } = null!;
    /// <summary>The gate that decides whether the batch commands show and
    /// names the operator a fan-out is started for.</summary>
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    /// <summary>The station mutation boundary checked before a fan-out
    /// writes.</summary>
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Parameter, EditorRequired] public ProcessNode Folder { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;

    /// <summary>Set while a fan-out is in flight, so the buttons are disabled
    /// and a double-click cannot start a round twice.</summary>
    private bool _busy;

    /// <summary>
    /// Governs both whether the buttons render and whether a fan-out may proceed.
    /// </summary>
    private bool CanRun => Gate.Can(LocalPermission.ProcessRun);

    /// <summary>The unit cards directly under the folder.</summary>
    private IReadOnlyList<Guid> UnitIds => UnitsOf(Folder);

    /// <summary>The ids of the unit cards directly under any folder-shaped
    /// node.</summary>
    internal static IReadOnlyList<Guid> UnitsOf(ProcessNode folder) =>
        folder.Children.Where(node => node.Unit != null)
            .Select(node => node.Unit!.Id)
            .ToArray();

    /// <summary>Whether a fan-out would do anything at all — `StartAll` needs
    /// at least one card ready to start, `StopAll` at least one running card.</summary>
    private bool CanStartAny => RunConsole.CanExecuteAny(UnitIds, ProcessRunCommand.Start);
    /// <summary>
    /// Both checks ask the console about the same folder cards, so each button enables
    /// independently of the other.
    /// </summary>
    private bool CanStopAny => RunConsole.CanExecuteAny(UnitIds, ProcessRunCommand.Stop);

    private string StartAllTooltip => L["Batch_StartAllTooltip"];
    private string StopAllTooltip => L["Batch_StopAllTooltip"];

    /// <summary>Start every card in the folder.</summary>
    internal Task StartAllAsync() => ExecuteAllAsync(ProcessRunCommand.Start);

    /// <summary>Stop every card in the folder.</summary>
    internal Task StopAllAsync() => ExecuteAllAsync(ProcessRunCommand.Stop);

    private async Task ExecuteAllAsync(ProcessRunCommand command)
    {
        // Refuses before touching _busy, so a refusal or a hidden command leaves the buttons as
        // they were; the click handler can still run after CanRun turns false between renders.
        if (_busy || !CanRun || ConnectionDispatch.RefusesWrite(StationMutations, Feed)) return;
        // Set before the first await so the re-render that follows disables both buttons and a
        // second click returns at the check above.
        _busy = true;
        try
        {
            // UnitIds is read once here, so cards added to the folder while the round runs are not
            // part of it.
            var result = await RunConsole.ExecuteAllAsync(
                UnitIds, command, "Operator", RunActor.ForUser(Gate.Operator?.Id, Gate.Operator?.DisplayName));
            Feed.Report(BatchReport(result, command, L));
        }
        catch (Exception ex)
        {
            // A recognised procedure refusal is shown in the operator's words; anything else falls
            // back to the raw exception message.
            Feed.Report(ProcedureRefusalText.Of(ex, LayerText, Vocabulary) ?? ex.Message, isError: true);
        }
        finally
        {
            // Cleared even on failure, otherwise the buttons would stay disabled for the life of
            // the component.
            _busy = false;
        }
    }

    // What the batch did, in one line: how many cards it reached, then
    // each refusal.
    internal static string BatchReport(
        ProcessRunBatchResult result, ProcessRunCommand command, IStringLocalizer text)
    {
        // Zero and one get their own phrases; only the many case passes the count, e.g. 3
        // dispatched gives Batch_ManyStarted with 3.
        var verb = command == ProcessRunCommand.Start
            ? (result.Dispatched.Count == 0 ? text["Batch_NoneStarted"]
                : result.Dispatched.Count == 1 ? text["Batch_OneStarted"]
                : text["Batch_ManyStarted", result.Dispatched.Count])
            : (result.Dispatched.Count == 0 ? text["Batch_NoneStopped"]
                : result.Dispatched.Count == 1 ? text["Batch_OneStopped"]
                : text["Batch_ManyStopped", result.Dispatched.Count]);
        // With no refusals the line is just the count phrase, with no trailing space.
        if (result.Refused.Count == 0) return verb;
        // Each refusal is formatted with its unit and reason and the pieces are joined by single
        // spaces, in the order the result lists them.
        var refusals = string.Join(" ", result.Refused.Select(refusal =>
            text["Batch_Refusal", refusal.Unit, refusal.Reason]));
        return verb + " " + refusals;
    }
}
