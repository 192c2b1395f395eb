/*
 * Edits and displays one unit's automation settings inside a process workspace: whether automation
 * is on, how a procedure is chosen (one fixed procedure, or a numeric code read from a selector
 * source), which tag or variable drives each run command, where procedure metadata comes from, and
 * which tags receive status returns. Option lists are built from the workspace's available
 * sources, keyed by strings of "tag:" or "var:" plus a GUID, and each change handler turns a
 * chosen key back into a binding. Every edit goes through MutateAsync, which checks edit rights,
 * snapshots the automation, applies the change, saves the model, and restores the snapshot if
 * saving fails or throws. Live status text is fetched from the process service each time it is
 * read.
 */
using System.Globalization;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Process;

public partial class UnitAutomationPanel : ComponentBase
{
    private static readonly IReadOnlyList<UnitAutomationSelectionMode> SelectionModes =
        [UnitAutomationSelectionMode.Fixed, UnitAutomationSelectionMode.NumericSelector];
    /// <summary>
    /// The five run commands in a set order, so anything that walks this list meets start, hold,
    /// resume, stop and abort in that sequence.
    /// </summary>
    private static readonly IReadOnlyList<ProcessRunCommand> Commands =
        [ProcessRunCommand.Start, ProcessRunCommand.Hold, ProcessRunCommand.Resume,
         ProcessRunCommand.Stop, ProcessRunCommand.Abort];
    private static readonly IReadOnlyList<UnitAutomationReturnKind> ReturnKinds =
        [UnitAutomationReturnKind.Ready, UnitAutomationReturnKind.Active,
         UnitAutomationReturnKind.SelectedCode, UnitAutomationReturnKind.CommandResult];
    /// <summary>
    /// Every command result in the order of its numbered text key; ResultText maps each member to
    /// its own key by name, not by position in this list.
    /// </summary>
    private static readonly IReadOnlyList<UnitAutomationCommandResult> CommandResults =
        [UnitAutomationCommandResult.Idle, UnitAutomationCommandResult.Accepted,
         UnitAutomationCommandResult.UnitNotReady, UnitAutomationCommandResult.InvalidSelection,
         UnitAutomationCommandResult.InvalidMetadata, UnitAutomationCommandResult.IncompatibleCommand,
         UnitAutomationCommandResult.ConflictingCommands, UnitAutomationCommandResult.InternalFailure];

    // The icon font's remove and add glyphs, as every other list of the station uses them.
    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);

    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);

    [Inject] private IProcessService Processes { get; set; } = default!;
    [Inject] private WebCommandGate Gate { get; set; } = default!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = default!;
    [Inject] private IActionFeed Feed { get; set; } = default!;
    [Inject] private ILocalizationService Localization { get; set; } = default!;
    /// <summary>
    /// Two localizers share the short name ProcessStrings: L is the web-layer resource for this
    /// panel's own text, while LayerText is the application-layer one used for option names,
    /// missing-source placeholders and refusal messages.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = default!;

    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = default!;
    [Parameter, EditorRequired] public Unit Unit { get; set; } = default!;
    [Parameter, EditorRequired] public ProcessWorkspaceState Workspace { get; set; } = default!;
    /// <summary>
    /// Locked only disables editing; it combines with the ProcessManage permission in CanEdit, and
    /// both must allow it before any mutation runs.
    /// </summary>
    [Parameter] public bool Locked { get; set; }

    /// <summary>
    /// Draft inputs for a new code-to-procedure row; they are cleared when the unit changes or
    /// after a row is added successfully.
    /// </summary>
    private string _newCode = string.Empty;
    private Guid? _newProcedureId;
    /// <summary>
    /// Starts as Guid.Empty, so the first parameter set for any real unit counts as a change of
    /// unit.
    /// </summary>
    private Guid _loadedUnitId;

    private UnitAutomation? Automation => Unit.Automation;
    /// <summary>
    /// Each read asks the process service again, so one render that reads Status several times may
    /// see values from different moments.
    /// </summary>
    private UnitAutomationStatus Status => Processes.GetUnitAutomationStatus(Unit.Id);
    private bool CanEdit => !Locked && Gate.Can(LocalPermission.ProcessManage);
    private bool IsAutomationEnabled => Automation?.Enabled ?? false;

    /// <summary>
    /// Blazor calls this on every parameter update, including re-renders of the same unit; the id
    /// check keeps half-typed draft input until a different unit is shown.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_loadedUnitId == Unit.Id)
            return;

        _loadedUnitId = Unit.Id;
        _newCode = string.Empty;
        _newProcedureId = null;
    }

    /// <summary>
    /// Builds the procedure dropdown: a "none" entry first, then a placeholder for the selected id
    /// if the model no longer holds it, then every procedure sorted by name ignoring case. For
    /// example, with procedures "beta" and "Alpha" and a deleted selection, the list is none,
    /// missing, Alpha, beta.
    /// </summary>
    private IReadOnlyList<ProcedureOption> ProcedureOptions(Guid? selected = null)
    {
        var options = new List<ProcedureOption> { ProcedureOption.None(L) };
        if (selected is { } selectedId && Model.FindProcedure(selectedId) is null)
            options.Add(ProcedureOption.Missing(selectedId, L));
        options.AddRange(Model.Procedures.OrderBy(procedure => procedure.Name, StringComparer.OrdinalIgnoreCase)
            .Select(procedure => new ProcedureOption(procedure.Id, procedure.Name)));
        return options;
    }

    /// <summary>
    /// Procedures the current configuration can start, used where per-procedure settings such as
    /// metadata are listed.
    /// </summary>
    private IReadOnlyList<Lab.Desktop.Domain.Features.Process.Definitions.Procedure> RelevantProcedures
    {
        get
        {
            var automation = Automation;
            if (automation is null)
                return Array.Empty<Lab.Desktop.Domain.Features.Process.Definitions.Procedure>();

            // In selector mode, ids follow ascending code order; in fixed mode there is the fixed
            // id or nothing. For example, codes 2→A, 1→B and 3→A give B, A after Distinct, and ids
            // the model cannot find are dropped by OfType.
            IEnumerable<Guid> ids = automation.SelectionMode == UnitAutomationSelectionMode.NumericSelector
                ? automation.ProcedureSelections.OrderBy(selection => selection.Code).Select(selection => selection.ProcedureId)
                : automation.FixedProcedureId is { } fixedId ? [fixedId] : [];
            return [.. ids.Distinct().Select(Model.FindProcedure).OfType<Lab.Desktop.Domain.Features.Process.Definitions.Procedure>()];
        }
    }

    /// <summary>
    /// Command triggers must be readable booleans, either tag or variable; the current binding of
    /// that command is passed so it stays visible.
    /// </summary>
    private IReadOnlyList<AutomationSourceChoice> CommandOptions(ProcessRunCommand command)
    {
        var source = Automation?.CommandSources.FirstOrDefault(candidate => candidate.Command == command);
        return SourceOptions(source?.TagId, source?.VariableId,
            choice => choice.CanRead && choice.IsBoolean);
    }

    /// <summary>
    /// The selector must be a readable integer, since its value is compared with the whole-number
    /// codes of the procedure selections.
    /// </summary>
    private IReadOnlyList<AutomationSourceChoice> SelectorOptions()
        => SourceOptions(Automation?.SelectorTagId, Automation?.SelectorVariableId,
            choice => choice.CanRead && choice.IsInteger);

    /// <summary>
    /// Returns are written by the station, so only writable tags qualify, and variables are never
    /// offered: Ready and Active need booleans, and SelectedCode and CommandResult need integers.
    /// </summary>
    private IReadOnlyList<AutomationSourceChoice> ReturnOptions(UnitAutomationReturnKind kind)
    {
        var mapping = Automation?.Returns.FirstOrDefault(candidate => candidate.Kind == kind);
        return SourceOptions(mapping?.TagId, null,
            choice => choice is { IsTag: true, CanWrite: true } &&
                (kind is UnitAutomationReturnKind.Ready or UnitAutomationReturnKind.Active
                    ? choice.IsBoolean
                    : choice.IsInteger));
    }

    /// <summary>
    /// Shared filter for every source dropdown. Entries with an empty key, such as a "none" entry,
    /// always pass the filter; the rest must satisfy the predicate.
    /// </summary>
    private IReadOnlyList<AutomationSourceChoice> SourceOptions(
        Guid? tagId,
        Guid? variableId,
        Func<AutomationSourceChoice, bool> predicate)
    {
        var currentKey = SourceKey(tagId, variableId);
        var options = Workspace.AvailableAutomationSources
            .Where(choice => string.IsNullOrEmpty(choice.Key) || predicate(choice))
            .ToList();
        // If the current binding was filtered out or no longer exists, it is put back so the
        // dropdown can still show what is stored. An entry that exists but fails the predicate,
        // such as a tag whose type changed, is reused as is; otherwise a missing placeholder is
        // made.
        if (!string.IsNullOrEmpty(currentKey) &&
            options.All(choice => !string.Equals(choice.Key, currentKey, StringComparison.Ordinal)))
        {
            var existing = Workspace.AvailableAutomationSources.FirstOrDefault(choice => choice.Key == currentKey);
            // The entry goes at index 1, directly after the list's first entry. Since currentKey
            // is non-empty, a null tagId means variableId holds a value, which makes the Value
            // access on that branch valid.
            options.Insert(1, existing ?? (tagId is { } missingTagId
                ? AutomationSourceChoice.MissingTag(missingTagId, LayerText)
                : AutomationSourceChoice.MissingVariable(variableId!.Value, LayerText)));
        }

        return options;
    }

    /// <summary>
    /// Builds the metadata source choices for one procedure field. Sequential fields only offer
    /// none or automatic numbering; other fields offer none, a fixed value, and compatible readable
    /// sources, with numeric fields limited to numeric sources.
    /// </summary>
    private IReadOnlyList<MetadataSourceOption> MetadataOptions(
        Lab.Desktop.Domain.Features.Process.Definitions.Procedure procedure,
        MetadataField field)
    {
        var mapping = FindMetadataMapping(procedure.Id, field.Id);
        var options = new List<MetadataSourceOption> { MetadataSourceOption.None(L) };
        if (field.Kind == MetadataFieldKind.Sequential)
        {
            options.Add(MetadataSourceOption.Automatic(L));
            return options;
        }

        options.Add(MetadataSourceOption.Fixed(L));
        var choices = SourceOptions(mapping?.TagId, mapping?.VariableId,
            choice => choice.CanRead && (field.Kind == MetadataFieldKind.Numeric
                ? choice.IsNumeric
                : choice.IsMetadataCompatible));
        // SourceOptions already contributed the empty-key entries; they are dropped here because
        // the "none" entry was added above.
        options.AddRange(choices.Where(choice => !string.IsNullOrEmpty(choice.Key))
            .Select(choice => new MetadataSourceOption(choice.Key, choice.Name)));
        return options;
    }

    private UnitAutomationMetadataMapping? FindMetadataMapping(Guid procedureId, Guid fieldId)
        => Automation?.MetadataMappings.FirstOrDefault(mapping =>
            mapping.ProcedureId == procedureId && mapping.MetadataFieldId == fieldId);

    /// <summary>
    /// Turns a stored mapping into the key its dropdown selects; the "fixed" and "automatic"
    /// literals match MetadataSourceOption's constants and the comparisons in
    /// OnMetadataSourceChangedAsync. No mapping, or an unlisted kind, selects the empty "none" key.
    /// </summary>
    private static string MetadataKey(UnitAutomationMetadataMapping? mapping)
        => mapping?.SourceKind switch
        {
            UnitAutomationMetadataSourceKind.Fixed => "fixed",
            UnitAutomationMetadataSourceKind.Automatic => "automatic",
            UnitAutomationMetadataSourceKind.Tag => SourceKey(mapping.TagId, null),
            UnitAutomationMetadataSourceKind.Variable => SourceKey(null, mapping.VariableId),
            _ => string.Empty
        };

    /// <summary>
    /// A tag wins when both ids are set. The N format writes the GUID as 32 hex digits without
    /// hyphens, so a tag id gives "tag:" plus those digits and a lone variable id gives "var:" plus
    /// them, while neither gives the empty key.
    /// </summary>
    private static string SourceKey(Guid? tagId, Guid? variableId)
        => tagId is { } tag ? $"tag:{tag:N}" :
           variableId is { } variable ? $"var:{variable:N}" : string.Empty;

    /// <summary>
    /// Selection rows sorted by ascending code for display; a copy is returned so the sort does not
    /// change the stored order.
    /// </summary>
    private IReadOnlyList<UnitAutomationProcedureSelection> OrderedSelections
    {
        get
        {
            var automation = Automation;
            if (automation is null)
                return Array.Empty<UnitAutomationProcedureSelection>();
            return [.. automation.ProcedureSelections.OrderBy(selection => selection.Code)];
        }
    }

    private string SelectorKey => SourceKey(Automation?.SelectorTagId, Automation?.SelectorVariableId);

    private string CommandSourceKey(ProcessRunCommand command)
    {
        var source = Automation?.CommandSources.FirstOrDefault(candidate => candidate.Command == command);
        return SourceKey(source?.TagId, source?.VariableId);
    }

    private string ReturnKey(UnitAutomationReturnKind kind)
    {
        var tag = Automation?.Returns.FirstOrDefault(candidate => candidate.Kind == kind)?.TagId;
        return SourceKey(tag, null);
    }

    private string MetadataMappingKey(Guid procedureId, Guid fieldId)
        => MetadataKey(FindMetadataMapping(procedureId, fieldId));

    /// <summary>
    /// Resolves a dropdown key back to a live source; null means the source disappeared from the
    /// workspace after the list was shown.
    /// </summary>
    private AutomationSourceChoice? FindSource(string key)
        => Workspace.AvailableAutomationSources.FirstOrDefault(choice => choice.Key == key);

    private async Task OnEnabledChanged(bool value)
    {
        await MutateAsync(automation => automation.Enabled = value);
    }

    private async Task OnSelectionModeChanged(UnitAutomationSelectionMode value)
    {
        await MutateAsync(automation => automation.SelectionMode = value);
    }

    private async Task OnFixedProcedureChanged(Guid? procedureId)
    {
        await MutateAsync(automation => automation.FixedProcedureId = procedureId);
    }

    /// <summary>
    /// An empty key clears the selector; otherwise BindSource binds it to the chosen tag or
    /// variable.
    /// </summary>
    private async Task OnSelectorChanged(string key)
    {
        await MutateAsync(automation => BindSource(
            key,
            tagId => automation.BindSelectorToTag(tagId),
            variableId => automation.BindSelectorToVariable(variableId),
            () => automation.ClearSelector()));
    }

    /// <summary>
    /// Choosing "none" deletes the command's source row instead of leaving an empty binding; any
    /// other key creates the row on first use and then binds it.
    /// </summary>
    private async Task OnCommandSourceChanged(ProcessRunCommand command, string key)
    {
        await MutateAsync(automation =>
        {
            var source = automation.CommandSources.FirstOrDefault(candidate => candidate.Command == command);
            if (string.IsNullOrEmpty(key))
            {
                if (source is not null)
                    automation.CommandSources.Remove(source);
                return;
            }

            source ??= AddCommandSource(automation, command);
            BindSource(key, tagId => source.BindToTag(tagId), variableId => source.BindToVariable(variableId), () => source.ClearSource());
        });
    }

    /// <summary>
    /// Creates and attaches a source row for a command that had none, linked to the automation by
    /// its id.
    /// </summary>
    private static UnitAutomationCommandSource AddCommandSource(UnitAutomation automation, ProcessRunCommand command)
    {
        var source = new UnitAutomationCommandSource
        {
            AutomationId = automation.Id,
            Command = command
        };

        automation.CommandSources.Add(source);
        return source;
    }

    /// <summary>
    /// Validates the draft row before mutating anything. NumberStyles.Integer with the invariant
    /// culture accepts surrounding spaces and a leading sign, so " -3 " gives -3, while "1.5" or
    /// "1,000" are refused. Codes must be unique in the unit.
    /// </summary>
    private async Task AddProcedureSelectionAsync()
    {
        if (!long.TryParse(_newCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
        {
            Feed.Report(L["Automation_CodeMustBeInteger"], true);
            return;
        }
        if (_newProcedureId is not { } procedureId)
        {
            Feed.Report(L["Automation_ChooseProcedureForCode"], true);
            return;
        }
        // When the unit has no automation yet, this comparison yields false and the add continues;
        // MutateAsync then creates the automation.
        if (Automation?.ProcedureSelections.Any(selection => selection.Code == code) == true)
        {
            Feed.Report(L["Automation_CodeAlreadyUsed", code], true);
            return;
        }

        if (await MutateAsync(automation => automation.ProcedureSelections.Add(new UnitAutomationProcedureSelection
        {
            AutomationId = automation.Id,
            Code = code,
            ProcedureId = procedureId
        })))
        {
            // The draft is cleared only after a successful save, so a refused add keeps what the
            // user typed.
            _newCode = string.Empty;
            _newProcedureId = null;
        }
    }

    private async Task OnProcedureCodeChangedAsync(Guid selectionId, string value)
    {
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
        {
            Feed.Report(L["Automation_CodeMustBeInteger"], true);
            return;
        }
        // The edited row is excluded from the duplicate check, so confirming a row's own code
        // again is allowed.
        if (Automation?.ProcedureSelections.Any(selection => selection.Id != selectionId && selection.Code == code) == true)
        {
            Feed.Report(L["Automation_CodeAlreadyUsed", code], true);
            return;
        }
        // If the row is gone, First throws and MutateAsync restores the previous state and reports
        // the error.
        await MutateAsync(automation => automation.ProcedureSelections.First(candidate => candidate.Id == selectionId).Code = code);
    }

    private async Task OnMappedProcedureChangedAsync(Guid selectionId, Guid? procedureId)
    {
        // A row must always map to a procedure; clearing the choice is refused, and removing the
        // row is the only way to drop it.
        if (procedureId is null)
        {
            Feed.Report(L["Automation_ChooseProcedureOrRemove"], true);
            return;
        }

        await MutateAsync(automation => automation.ProcedureSelections
            .First(candidate => candidate.Id == selectionId).ProcedureId = procedureId.Value);
    }

    /// <summary>
    /// A row that is already gone is ignored, so a second remove still saves the unchanged state.
    /// </summary>
    private async Task RemoveProcedureSelectionAsync(Guid selectionId)
    {
        await MutateAsync(automation =>
        {
            var selection = automation.ProcedureSelections.FirstOrDefault(candidate => candidate.Id == selectionId);
            if (selection is not null)
                automation.ProcedureSelections.Remove(selection);
        });
    }

    private async Task OnMetadataSourceChangedAsync(
        Lab.Desktop.Domain.Features.Process.Definitions.Procedure procedure,
        MetadataField field,
        string key)
    {
        // Finds or creates the mapping for this procedure and field, then switches its source kind
        // by key; an empty key deletes the mapping.
        await MutateAsync(automation =>
        {
            var mapping = automation.MetadataMappings.FirstOrDefault(candidate =>
                candidate.ProcedureId == procedure.Id && candidate.MetadataFieldId == field.Id);
            if (string.IsNullOrEmpty(key))
            {
                if (mapping is not null)
                    automation.MetadataMappings.Remove(mapping);
                return;
            }

            mapping ??= AddMetadataMapping(automation, procedure.Id, field.Id);
            // Switching to fixed keeps the current fixed value only if the mapping was already
            // fixed; coming from another kind starts with no value.
            if (key == "fixed")
                mapping.UseFixed(mapping.SourceKind == UnitAutomationMetadataSourceKind.Fixed
                    ? mapping.FixedValue
                    : null);
            else if (key == "automatic")
                mapping.Use(UnitAutomationMetadataSourceKind.Automatic);
            else
            {
                // The exception is caught by MutateAsync, which restores the snapshot and shows
                // the localized text.
                var choice = FindSource(key) ?? throw new InvalidOperationException(L["Automation_SourceGone"]);
                if (choice.TagId is { } tagId)
                    mapping.BindToTag(tagId);
                else if (choice.VariableId is { } variableId)
                    mapping.BindToVariable(variableId);
            }
        });
    }

    private static UnitAutomationMetadataMapping AddMetadataMapping(
        UnitAutomation automation,
        Guid procedureId,
        Guid fieldId)
    {
        var mapping = new UnitAutomationMetadataMapping
        {
            AutomationId = automation.Id,
            ProcedureId = procedureId,
            MetadataFieldId = fieldId
        };
        automation.MetadataMappings.Add(mapping);
        return mapping;
    }

    /// <summary>
    /// Only updates an existing mapping; if none exists for this procedure and field, First throws
    /// and MutateAsync rolls back and reports.
    /// </summary>
    private async Task OnFixedMetadataChangedAsync(
        Lab.Desktop.Domain.Features.Process.Definitions.Procedure procedure,
        MetadataField field,
        string value)
    {
        await MutateAsync(automation => automation.MetadataMappings.First(candidate =>
            candidate.ProcedureId == procedure.Id && candidate.MetadataFieldId == field.Id).UseFixed(value));
    }

    /// <summary>
    /// A return target must be a tag: a missing source or a variable source throws and the change
    /// is rolled back. An empty key deletes the return mapping.
    /// </summary>
    private async Task OnReturnChanged(UnitAutomationReturnKind kind, string key)
    {
        await MutateAsync(automation =>
        {
            var mapping = automation.Returns.FirstOrDefault(candidate => candidate.Kind == kind);
            if (string.IsNullOrEmpty(key))
            {
                if (mapping is not null)
                    automation.Returns.Remove(mapping);
                return;
            }

            var tagId = FindSource(key)?.TagId ?? throw new InvalidOperationException(L["Automation_ReturnNeedsTag"]);
            if (mapping is null)
            {
                mapping = new UnitAutomationReturnMapping { AutomationId = automation.Id, Kind = kind };
                automation.Returns.Add(mapping);
            }
            mapping.TagId = tagId;
        });
    }

    /// <summary>
    /// Common binding step for selector and command sources. A key whose source has neither a tag
    /// nor a variable id clears the binding, the same as the empty key.
    /// </summary>
    private void BindSource(string key, Action<Guid?> bindTag, Action<Guid?> bindVariable, Action clear)
    {
        if (string.IsNullOrEmpty(key))
        {
            clear();
            return;
        }

        var choice = FindSource(key) ?? throw new InvalidOperationException(L["Automation_SourceGone"]);
        if (choice.TagId is { } tagId)
            bindTag(tagId);
        else if (choice.VariableId is { } variableId)
            bindVariable(variableId);
        else
            clear();
    }

    /// <summary>
    /// The single path for every edit. The snapshot is taken before EnsureAutomation, so when the
    /// unit had no automation, a failed save sets it back to null rather than keeping the newly
    /// created one. Returns true only when the model was saved.
    /// </summary>
    private async Task<bool> MutateAsync(Action<UnitAutomation> mutation)
    {
        if (!CanEdit)
            return false;

        var previous = CloneAutomation(Unit.Automation);
        try
        {
            mutation(Unit.EnsureAutomation());
            if (await Workspace.TrySaveModelAsync(Model, StationMutations))
                return true;

            // A failed save restores the snapshot without reporting anything here.
            Unit.Automation = previous;
            return false;
        }
        catch (Exception ex)
        {
            Unit.Automation = previous;
            // Known refusals are turned into localized text; any other exception shows its own
            // message.
            Feed.Report(ProcedureRefusalText.Of(ex, LayerText, Vocabulary) ?? ex.Message, true);
            return false;
        }
    }

    /// <summary>
    /// Copies the automation and each child row field by field into new lists, so mutations on the
    /// live object leave this snapshot untouched; null in gives null out.
    /// </summary>
    private static UnitAutomation? CloneAutomation(UnitAutomation? source)
        => source is null ? null : new UnitAutomation
        {
            Id = source.Id,
            UnitId = source.UnitId,
            Enabled = source.Enabled,
            SelectionMode = source.SelectionMode,
            FixedProcedureId = source.FixedProcedureId,
            SelectorTagId = source.SelectorTagId,
            SelectorVariableId = source.SelectorVariableId,
            CommandSources = source.CommandSources.Select(item => new UnitAutomationCommandSource
            {
                Id = item.Id,
                AutomationId = item.AutomationId,
                Command = item.Command,
                TagId = item.TagId,
                VariableId = item.VariableId
            }).ToList(),
            ProcedureSelections = source.ProcedureSelections.Select(item => new UnitAutomationProcedureSelection
            {
                Id = item.Id,
                AutomationId = item.AutomationId,
                Code = item.Code,
                ProcedureId = item.ProcedureId
            }).ToList(),
            MetadataMappings = source.MetadataMappings.Select(item => new UnitAutomationMetadataMapping
            {
                Id = item.Id,
                AutomationId = item.AutomationId,
                ProcedureId = item.ProcedureId,
                MetadataFieldId = item.MetadataFieldId,
                SourceKind = item.SourceKind,
                FixedValue = item.FixedValue,
                TagId = item.TagId,
                VariableId = item.VariableId
            }).ToList(),
            Returns = source.Returns.Select(item => new UnitAutomationReturnMapping
            {
                Id = item.Id,
                AutomationId = item.AutomationId,
                Kind = item.Kind,
                TagId = item.TagId
            }).ToList()
        };

    /// <summary>
    /// Arming summary: with no command sources the panel says so; otherwise it reports armed only
    /// when every signal in the live status is armed.
    /// </summary>
    private string ArmingText
    {
        get
        {
            var automation = Automation;
            // The lifted comparison is false when the automation or its source list is null, the
            // same as an empty list.
            var hasCommandSignals = automation?.CommandSources?.Count > 0;
            // All over an empty signal list is true, so configured sources with no reported
            // signals read as armed.
            var allArmed = Status.Signals.All(signal => signal.Armed);
            return ArmingTextFor(hasCommandSignals, allArmed, L);
        }
    }

    /// <summary>
    /// Kept static and internal so the text choice can be exercised with any localizer; a null
    /// localizer throws ArgumentNullException.
    /// </summary>
    internal static string ArmingTextFor(
        bool hasCommandSignals,
        bool allArmed,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[!hasCommandSignals
            ? "Automation_NoCommandSignals"
            : allArmed
                ? "Automation_Armed"
                : "Automation_WaitingForLow"];
    }

    /// <summary>
    /// Uses the service's live Enabled flag, while HeaderActivity below uses the stored setting.
    /// </summary>
    private string StatusText => Status.Enabled
        ? L[Status.Monitoring ? "Automation_EnabledMonitoring" : "Automation_Enabled"]
        : L["Automation_Disabled"];

    /// <summary>
    /// Header badge text and style class: disabled settings give no class, Active wins over Ready,
    /// and otherwise Ready gives the success style and not-ready gives the caution style.
    /// </summary>
    private (string Text, string Class) HeaderActivity
    {
        get
        {
            if (Automation?.Enabled != true)
                return (L["Automation_Disabled"], string.Empty);
            if (Status.Active)
                return (L["Automation_Active"], "as-pill-success");
            var ready = Status.Ready
                ? (Text: L["Automation_Ready"], Class: "as-pill-success")
                : (Text: L["Automation_NotReady"], Class: "as-pill-caution");
            return (ready.Text, ready.Class);
        }
    }

    private string SelectorValueText
    {
        get
        {
            // The code is formatted with the invariant culture, so it shows plain digits with no
            // group separators; no code yet shows a dash.
            var selectedCode = Status.SelectedCode is { } code
                ? code.ToString(CultureInfo.InvariantCulture)
                : "—";
            return L["Automation_SelectorValue", selectedCode, QualityText(Status.SelectorQualityGood)];
        }
    }

    /// <summary>
    /// Combines command label, result text and localized timestamp; before any command has been
    /// seen, only a dash is shown.
    /// </summary>
    private string LastCommandText
        => Status.LastCommand is { } command
            ? L["Automation_LastCommand",
                CommandLabel(command),
                ResultText(Status.CommandResult),
                TimestampText(Status.LastCommandAt)]
            : "—";

    private string BooleanText(bool? value)
        => value is { } result
            ? L[result ? "Automation_True" : "Automation_False"]
            : "—";

    private string QualityText(bool good)
        => L[good ? "Automation_QualityGood" : "Automation_QualityBad"];

    private string SelectionModeLabel(UnitAutomationSelectionMode mode)
        => L[mode == UnitAutomationSelectionMode.Fixed ? "Automation_ModeFixed" : "Automation_ModeSelector"];

    private string CommandLabel(ProcessRunCommand command) => ProcessOptionNames.For(command, LayerText);

    private string ReturnLabel(UnitAutomationReturnKind kind) => ProcessOptionNames.For(kind, LayerText);

    private string ReturnExpectation(UnitAutomationReturnKind kind)
        => kind switch
        {
            UnitAutomationReturnKind.Ready => L["Automation_ReturnReadyShape"],
            UnitAutomationReturnKind.Active => L["Automation_ReturnActiveShape"],
            UnitAutomationReturnKind.SelectedCode => L["Automation_ReturnSelectedCodeShape"],
            UnitAutomationReturnKind.CommandResult => L["Automation_ReturnCommandResultShape"],
            _ => string.Empty
        };

    /// <summary>
    /// Maps each named result to its numbered text key, Idle to 0 through ConflictingCommands to 6;
    /// InternalFailure and any unlisted value fall to 7.
    /// </summary>
    private string ResultText(UnitAutomationCommandResult result)
        => L[result switch
        {
            UnitAutomationCommandResult.Idle => "Automation_Result0",
            UnitAutomationCommandResult.Accepted => "Automation_Result1",
            UnitAutomationCommandResult.UnitNotReady => "Automation_Result2",
            UnitAutomationCommandResult.InvalidSelection => "Automation_Result3",
            UnitAutomationCommandResult.InvalidMetadata => "Automation_Result4",
            UnitAutomationCommandResult.IncompatibleCommand => "Automation_Result5",
            UnitAutomationCommandResult.ConflictingCommands => "Automation_Result6",
            _ => "Automation_Result7"
        }];

    /// <summary>
    /// A missing timestamp shows a dash; otherwise the station's localization service formats the
    /// date and time.
    /// </summary>
    private string TimestampText(DateTimeOffset? at)
        => at is { } value
            ? DateTimeReadout.DateAndTime(value, Localization)
            : "—";

    /// <summary>
    /// Dropdown entry for a procedure; a null Id is the "none" choice.
    /// </summary>
    private sealed record ProcedureOption(Guid? Id, string Name)
    {
        public static ProcedureOption None(IStringLocalizer text)
            => new(null, text["Automation_OptionNone"]);

        /// <summary>
        /// Placeholder for a selected procedure no longer in the model, showing its id in
        /// hyphenated D format so the stale value stays visible.
        /// </summary>
        public static ProcedureOption Missing(Guid id, IStringLocalizer text)
            => new(id, text["Automation_MissingProcedure", id.ToString("D")]);
    }

    /// <summary>
    /// Dropdown entry for a metadata source, keyed by the empty string, the fixed or automatic
    /// constant, or a tag or variable key from SourceKey.
    /// </summary>
    private sealed record MetadataSourceOption(string Key, string Name)
    {
        public const string FixedKey = "fixed";
        public const string AutomaticKey = "automatic";

        public static MetadataSourceOption None(IStringLocalizer text)
            => new(string.Empty, text["Automation_OptionNone"]);

        public static MetadataSourceOption Fixed(IStringLocalizer text)
            => new(FixedKey, text["Automation_SourceFixedValue"]);

        public static MetadataSourceOption Automatic(IStringLocalizer text)
            => new(AutomaticKey, text["Automation_SourceAutomatic"]);
    }
}
