using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The model or a single production unit's control over <b>one</b> productivity indicator: its name, and
/// the productive procedures whose output it totals. The model owns the source list; a unit overrides a
/// complete indicator rather than editing one source at a time. Adding a second source of a different
/// unit is refused, because totalling incompatible goods is the failure this whole feature exists to
/// prevent.
/// </summary>
public partial class QuantityIndicatorSettings
{
    /// <summary>
    /// These texts are compared with the localized readings from OutputUnit. A real unit spelled
    /// like one of them would therefore read as an explanation.
    /// </summary>
    internal const string NoSourcesKey = "Quantity_NoSources";
    internal const string IncompatibleKey = "Quantity_IncompatibleUnits";

    /// <summary>The process workspace.</summary>
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = default!;

    [Inject] private IStationMutationBoundary StationMutations { get; set; } = default!;
    [Inject] private IActionFeed Feed { get; set; } = default!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = default!;

    /// <summary>The current model.</summary>
    [Parameter, EditorRequired] public ProcessModel Model { get; set; } = default!;

    /// <summary>The production unit whose configuration is being edited, when this section belongs to one.</summary>
    [Parameter] public Unit? Unit { get; set; }

    /// <summary>The indicator whose control is being edited.</summary>
    [Parameter, EditorRequired] public QuantityIndicator Indicator { get; set; } = default!;

    /// <summary>Whether this final station must leave the value to the model.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Whether the draft unit has not been saved yet.</summary>
    [Parameter] public bool IsDraft { get; set; }

    /// <summary>Called when a selected source has persisted a unit override.</summary>
    [Parameter] public EventCallback Adopted { get; set; }

    /// <summary>Called before deleting this unit-owned indicator row.</summary>
    [Parameter] public EventCallback Remove { get; set; }

    private IReadOnlyList<Procedure> Candidates
    {
        get
        {
            var procedures = new List<Procedure>();
            // Procedures that are already selected stay listed even after productivity is turned
            // off for them, so they can still be unticked. The list is sorted by name, ignoring
            // case.
            procedures.AddRange(Model.Procedures
                .Where(procedure => procedure.ProductivityEnabled || Selects(Indicator, procedure.Id))
                .OrderBy(procedure => procedure.Name, StringComparer.OrdinalIgnoreCase));
            return procedures;
        }
    }

    private static readonly string RemoveGlyph = char.ConvertFromUtf32(0xE667);

    /// <summary>Whether a reading is a real unit rather than one of the two explanations.</summary>
    internal static bool IsUnitReadable(string reading, IStringLocalizer text)
        => reading != text[NoSourcesKey].Value && reading != text[IncompatibleKey].Value;

    /// <summary>
    /// Explains an unreadable indicator on its card. A configured indicator with no source is just
    /// unfinished, but one whose sources disagree is silently unusable: the dashboard refuses to total
    /// it, and without this hint the card would show the same words as a mistake.
    /// </summary>
    internal static string? OutputUnitHint(string reading, IStringLocalizer text)
    {
        if (reading == text[NoSourcesKey].Value)
            return text["Quantity_NoSourcesHint"];
        return reading == text[IncompatibleKey].Value
            ? text["Quantity_IncompatibleHint"].Value
            : null;
    }

    /// <summary>
    /// The unit every selected source produces in common, or the reason there is none. The real unit
    /// from the model, not a flag: dictation can change a producer's unit after the source was chosen,
    /// and a flag copied onto the indicator would go stale while the totals kept adding kilograms to
    /// litres.
    /// </summary>
    internal static string OutputUnit(ProcessModel model, QuantityIndicator indicator, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(indicator);
        ArgumentNullException.ThrowIfNull(text);
        // Units are trimmed and compared ignoring case, so "kg" and "KG " count as one unit.
        // Sources whose procedure is missing or has no unit are ignored.
        var units = indicator.Sources
            .Select(source => model.FindProcedure(source.ProcedureId)?.ProductiveOutputUnit?.Trim())
            .Where(unit => !string.IsNullOrWhiteSpace(unit))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With no usable unit the result is the no-sources text. One distinct unit is returned as
        // it stands, and two or more give the incompatible text.
        return units.Length switch
        {
            0 => text[NoSourcesKey],
            1 => units[0]!,
            _ => text[IncompatibleKey]
        };
    }

    /// <summary>
    /// The names of the indicator's sources, or a hint that it has none yet. The indicator carries only
    /// identifiers; pairing them with the model's procedures is a rendering concern, so the card passes
    /// the model in rather than asking the domain type to reach back up through its parent.
    /// </summary>
    internal static string SourcesLabel(ProcessModel model, QuantityIndicator indicator, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(indicator);
        ArgumentNullException.ThrowIfNull(text);
        // Names are taken from the model in name order, ignoring case. A source whose procedure is
        // missing contributes no name.
        var names = model.Procedures
            .Where(procedure => Selects(indicator, procedure.Id))
            .OrderBy(procedure => procedure.Name, StringComparer.OrdinalIgnoreCase)
            .Select(procedure => procedure.Name)
            .ToList();
        return names.Count == 0 ? text["Quantity_SourcesNoneYet"] : string.Join(", ", names);
    }

    /// <summary>Whether the indicator totals this procedure.</summary>
    internal static bool Selects(QuantityIndicator indicator, Guid procedureId)
    {
        ArgumentNullException.ThrowIfNull(indicator);
        return indicator.Sources.Any(source => source.ProcedureId == procedureId);
    }

    /// <summary>
    /// Whether two units may be totalled together. Blank means "nothing to compare", not "unconfigured":
    /// a blank existing unit accepts the first source that has one. A candidate without a unit is never
    /// accepted.
    /// </summary>
    internal static bool UnitsCompatible(string? existingUnit, string? candidateUnit)
    {
        // "Kg" and " kg " match. "kg" and "l" do not. A blank candidate fails both branches.
        if (!string.IsNullOrWhiteSpace(existingUnit))
            return !string.IsNullOrWhiteSpace(candidateUnit)
                && string.Equals(existingUnit.Trim(), candidateUnit.Trim(), StringComparison.OrdinalIgnoreCase);
        return !string.IsNullOrWhiteSpace(candidateUnit);
    }

    private async Task RenameAsync(string value)
    {
        if (Disabled)
            return;

        // A name that is blank after trimming is reported and not saved. StateHasChanged
        // re-renders the field so it shows the stored name again.
        var name = value.Trim();
        if (name.Length == 0)
        {
            Feed.Report(L["Quantity_NameRequired"], isError: true);
            StateHasChanged();
            return;
        }
        // Ordinal comparison, so a change of letter case alone still counts as a rename and is
        // saved.
        if (string.Equals(name, Indicator.Name, StringComparison.Ordinal))
            return;

        var previous = Indicator.Name;
        Indicator.Name = name;
        // A draft keeps the new name in memory only. It is stored with its first source in
        // ToggleSourceAsync.
        if (IsDraft)
            return;
        // The rename is restored only when the save reports failure. A name that saved stays.
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            Indicator.Name = previous;
    }

    private async Task ToggleSourceAsync(Procedure procedure, bool selected)
    {
        if (Disabled)
            return;
        var existing = Indicator.Sources.FirstOrDefault(source => source.ProcedureId == procedure.Id);
        // Ticking a source that is already present, or unticking one that is absent, matches no
        // branch and changes nothing.
        if (selected && existing is null)
        {
            // Checked again here as well as on the checkbox, since the model may have changed
            // since the box was rendered.
            if (!CanAddSource(Indicator, procedure))
                return;
            existing = new QuantityIndicatorSource { IndicatorId = Indicator.Id, ProcedureId = procedure.Id };
            Indicator.Sources.Add(existing);
            // A draft indicator is not yet in any collection, so it joins its owner only when its
            // first source is ticked. That way saving persists the indicator and its source
            // together.
            var joining = IsDraft;
            if (joining)
                Owner.Add(Indicator);
            // Adopted is raised only for a draft that a save just persisted. Ticks on an indicator
            // that is already saved do not raise it.
            if (await Workspace.TrySaveModelAsync(Model, StationMutations))
            {
                if (joining)
                    await Adopted.InvokeAsync();
            }
            else
            {
                // Undo in reverse order: take the draft back out of its owner, then drop the
                // source. The indicator is left exactly as it was before the tick.
                if (joining)
                    Owner.Remove(Indicator);
                Indicator.Sources.Remove(existing);
            }
            return;
        }
        if (!selected && existing is not null)
        {
            Indicator.Sources.Remove(existing);
            // Re-adding the removed source puts the in-memory model back in line with what was
            // last saved.
            if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
                Indicator.Sources.Add(existing);
        }
    }

    /// <summary>The collection that owns this indicator: the unit's own, or the model's.</summary>
    private System.Collections.Generic.ICollection<QuantityIndicator> Owner
        => Unit?.QuantityIndicators ?? Model.QuantityIndicators;

    /// <summary>
    /// A procedure with no unit is labelled as unconfigured rather than with an empty unit.
    /// </summary>
    private string SourceLabel(Procedure procedure)
        => L["Quantity_SourceLabel", procedure.Name, procedure.ProductiveOutputUnit ?? L["Quantity_UnitNotConfigured"].Value];

    private string? SourceTooltip(Procedure procedure, bool selected)
    {
        // The tooltip checks run in order, and the first reason that applies wins. When the
        // section is disabled, every box explains that the model decides.
        if (Disabled)
            return L["Quantity_FollowsModelTooltip"];
        // At least one source must remain, so the only remaining source gets a tooltip explaining
        // why it cannot be unticked.
        if (selected)
            return L[Indicator.Sources.Count > 1 ? "Quantity_RemoveSourceTooltip" : "Quantity_LastSourceTooltip"];
        if (!procedure.ProductivityEnabled)
            return L["Quantity_NoOutputTooltip"];
        if (string.IsNullOrWhiteSpace(procedure.ProductiveOutputUnit))
            return L["Quantity_NoOutputUnitTooltip"];
        return CanAddSource(Indicator, procedure) ? null : L["Quantity_IncompatibleTooltip"].Value;
    }

    private bool CanAddSource(QuantityIndicator indicator, Procedure candidate)
    {
        // A procedure without productivity, or without an output unit, can never be added,
        // whatever the indicator already holds.
        if (!candidate.ProductivityEnabled || string.IsNullOrWhiteSpace(candidate.ProductiveOutputUnit))
            return false;
        // Only the first source with a non-blank unit is compared against. Sources whose producer
        // has no unit, or is no longer in the model, are skipped. With no such source, any
        // candidate that has a unit is accepted.
        var existingUnit = indicator.Sources
            .Select(source => Model.FindProcedure(source.ProcedureId)?.ProductiveOutputUnit)
            .FirstOrDefault(unit => !string.IsNullOrWhiteSpace(unit));
        return UnitsCompatible(existingUnit, candidate.ProductiveOutputUnit);
    }
}
