using Admission;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>Evaluation bands a live monitor paints: the <see cref="ProcessModel"/>'s evaluation
/// episodes for the <b>single</b> unit the charted series resolve to.
/// <para>
/// Exactly one resolved unit feeds the bands:
/// <list type="number">
/// <item><b>The unit comes from the charted data.</b> A literal process reference (<c>units/chain/assembler</c>)
/// names its unit; a reference that resolves to no unit is skipped rather than guessed.</item>
/// <item><b>A <c>{unit}</c> series names no unit.</b> It spans the unit family, so when nothing literal
/// answers it no bands are returned and <see cref="Unavailable"/> says why. A literal unit charted beside
/// it still gets its bands.</item>
/// <item><b>Two real units on one chart never merge.</b> An episode has no unit column, so two units'
/// episodes on one axis would read as one stream; no bands are returned instead.</item>
/// </list></para>
/// </summary>
internal static class LiveEvaluationBands
{
    internal static IReadOnlyList<ChartBandSpec> For(IProcessService? procedures,
                                                     ILogicAddressSpace? addressSpace,
                                                     IEnumerable<LogicAddress> addresses)
    {
        // Without a process service or an address space there is nothing to resolve or read, so no
        // bands are painted; Unavailable reports the missing service separately.
        if (procedures is null || addressSpace is null)
            return [];

        (ProcessModel Model, Unit Unit)? unit = Resolve(procedures, addresses).Resolved;
        // Resolution failed for one of three reasons (no unit series, only a {unit} family, or two
        // units); For returns no bands in every case and leaves the wording to Unavailable.
        if (unit is not { } resolved)
            return [];

        var (model, selectedUnit) = resolved;
        return EvaluationBandBuilder.ForRunningUnit(
            procedures,
            model,
            selectedUnit.Id,
            referenceId => Read(addressSpace, model, selectedUnit, referenceId));
    }

    internal static string? Unavailable(IProcessService? procedures,
                                        IEnumerable<LogicAddress> addresses,
                                        IStringLocalizer? text)
        => procedures is null ? Word(text, "Bands_NoProcessModels")
                              : Resolve(procedures, addresses, text).Unavailable;

    /// <summary>
    /// Shared by For and Unavailable so both agree on the unit; text may be null, in which case
    /// reasons come back as their raw keys.
    /// </summary>
    private static (
        (ProcessModel Model, Unit Unit)? Resolved,
        string? Unavailable
        ) Resolve(IProcessService? procedures,
                  IEnumerable<LogicAddress> addresses,
                  IStringLocalizer? text = null)
    {
        // The null-forgiving operator relies on both callers having already checked procedures for
        // null.
        var models = procedures!.GetCachedModels();
        (ProcessModel Model, Unit Unit)? resolved = null;
        bool familyChart = false;

        foreach (var address in addresses)
        {
            // Only process references can name a unit; null entries and other roots never affect
            // the result.
            if (address is null || address.Root != LogicRoot.Process)
                continue;

            // A `{unit}` reference marks the family, a reference that resolves to no unit is skipped,
            // and only two different units among the literal references refuse to merge.
            if (address.Segments.Count > 1
                && string.Equals(address.Segments[1], "{unit}", StringComparison.Ordinal))
            {
                // The family flag only matters when no literal unit is found, so the loop keeps
                // scanning for one.
                familyChart = true;
                continue;
            }

            (ProcessModel Model, Unit Unit)? candidate = ProcessTagAddresses.FindUnitByAddress(models, address);
            if (candidate is not { } found)
                continue;
            // The same unit charted twice through different channels is accepted; only a second
            // distinct unit id stops the scan at once.
            if (resolved is { } chosen && chosen.Unit.Id != found.Unit.Id)
                return (null, Word(text, "Bands_SeveralUnits"));
            resolved = found;
        }

        // A literal unit wins even when a {unit} series is charted beside it.
        if (resolved is not null)
            return (resolved, null);

        return familyChart
            ? (null, Word(text, "Bands_UnitAnsweredOnOpen"))
            : (null, Word(text, "Bands_NoUnitSeries"));
    }

    /// <summary>A live monitor's condition reference, read the way a detector will read it.
    /// The reference is a channel of the one unit the monitor charts, so it parses against that unit
    /// and resolves through the same address space the chart does. No value means the condition could
    /// not be evaluated.</summary>
    private static double? Read(ILogicAddressSpace addressSpace,
                                ProcessModel model,
                                Unit unit,
                                Guid referenceChannelId)
    {
        // A reference channel missing from the model, an unparsable address or an unresolved
        // handle all yield null, meaning not evaluable.
        var channel = model.FindChannel(referenceChannelId);
        LogicAddress? address = channel is null
            ? null
            : LogicAddress.TryParse(ProcessTagAddresses.UnitChannelAddress(model, unit, channel));
        LogicPointHandle? handle = address is null ? null : addressSpace.Resolve(address);
        if (handle is null)
            return null;

        // Refresh before checking quality so the detector sees the current sample, not a cached
        // one.
        handle.Refresh();
        // A value of bad quality counts as not evaluable rather than being converted.
        return handle.Good() ? ValueConversion.ToReal(handle.ReadValue()) : null;
    }

    private static string? Word(IStringLocalizer? text, string key)
        // Never throw from a chart path over a missing annotation: show the key as provisional English.
        => text?[key].Value ?? key;
}
