/*
 * Seeds a demonstration tensile bench. Each sample process model is applied. Then, for one device,
 * the bench gets its rig constants, readings derived from the crosshead position, a script action
 * that moves the crosshead, a one-second recipe step that runs that action, and an overload alarm.
 * StateStationContentAsync clears the id collections that the seeding fills, runs the seeding
 * phases in sequence and returns copies of those ids. WithdrawLayerAsync removes stored items
 * whose ids were not declared. It counts the removals that succeed and logs the rest without
 * stopping.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class SampleContent
{
    private partial async Task SeedAllAsync(System.Threading.CancellationToken token)
    {
        // Definitions with no model factory are skipped. Each model is built and applied before
        // the next definition is read, so models are applied one at a time in enumeration order.
        foreach (global::Reporting.SampleDefinition definition in GetSamples())
        {
            System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel>>? model = definition.Model;
            if (model == null) continue;
            Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel processModel = await model(token);
            await ApplyProcessModelAsync(processModel, token);
        }
    }

    private async System.Threading.Tasks.Task RunTensileLogic
        (System.Guid deviceId,
        System.Threading.CancellationToken token)
    {
        // Crosshead starts at 0 mm and is the only one of these values that the advance action
        // below rewrites. The expressions that follow derive their readings from it and from the
        // other constants.
        await SaveConstantVariableAsync(ElementIds.ResolveItemId(301), "CellRating", deviceId, Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Real, "50", "kN", "What the load cell on this frame is rated for: the line the pull may not stand above.", token);
        await SaveConstantVariableAsync(ElementIds.ResolveItemId(302), "Crosshead", deviceId, Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Real, "0", "mm", "How far the crosshead has advanced since the pull was demanded.", token);
        await SaveConstantVariableAsync(ElementIds.ResolveItemId(303), "CouponId", deviceId, Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.String, "1020-A-14", null, "Which coupon is in the grips.", token);
        await SaveConstantVariableAsync(ElementIds.ResolveItemId(304), "GaugeLength", deviceId, Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Real, "50", "mm", "The extensometer's gauge length, which the strain is reported over.", token);
        await SaveConstantVariableAsync(ElementIds.ResolveItemId(305), "CouponArea", deviceId, Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Real, "140", "mm²", "The coupon's original cross-section, which the stress is reported over.", token);

        await SaveExpressionVariableAsync(ElementIds.ResolveItemId(311), "PullLoad", deviceId, Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Real, BuildTensileLoadFormula(), "kN", "What the load cell reads: the coupon's own curve against the crosshead's travel.", token);
        // The extensometer sees 86% of the crosshead travel. For example, a 5 mm crosshead
        // position gives 4.3 mm.
        await SaveExpressionVariableAsync(ElementIds.ResolveItemId(312), "PullExtension", deviceId, Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Real, $"{ToRealExpression("Variables.Tensile.Crosshead")} * 0.86", "mm", "What the extensometer reads over the gauge length: less than the crosshead travels, because the frame and the grips take the rest.", token);
        // Multiplying the load formula's kN by 1000 gives N, and dividing by mm² gives MPa.
        // Math.max(…, 1) stops a zero area from dividing by zero. For example, 30 kN over 140 mm²
        // gives 30000 / 140 ≈ 214.3 MPa.
        await SaveExpressionVariableAsync(ElementIds.ResolveItemId(313), "PullStress", deviceId, Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Real, $"({BuildTensileLoadFormula()}) * 1000 / Math.max({ToRealExpression("Variables.Tensile.CouponArea")}, 1)", "MPa", "The load over the coupon's original section: the number a certificate is written in.", token);
        // This uses the same 0.86 factor as PullExtension. For example, a 5 mm crosshead gives 4.3
        // mm, which over a 50 mm gauge is 8.6%.
        await SaveExpressionVariableAsync(ElementIds.ResolveItemId(314), "PullStrain", deviceId, Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Real, $"{ToRealExpression("Variables.Tensile.Crosshead")} * 0.86 / Math.max({ToRealExpression("Variables.Tensile.GaugeLength")}, 1) * 100", "%", "The extension as a share of the gauge length.", token);
        // Full travel is 9 mm, the same cap the advance script uses. The ratio is clamped to 0..1,
        // so 4.5 mm gives 0.5 and any value past 9 gives 1.
        await SaveExpressionVariableAsync(ElementIds.ResolveItemId(315), "CrossheadShare", deviceId, Lab.Desktop.Domain.Features.Process.Primitives.ApplicationDataType.Real, $"Math.min(1, Math.max(0, {ToRealExpression("Variables.Tensile.Crosshead")} / 9))", null, "How much of the pull's full travel the crosshead has taken.", token);

        // Each run adds 0.36 mm while the pull is demanded or the procedure is running, capped at
        // 9 mm, so from home it takes 25 runs to reach full travel. When neither holds, the
        // crosshead snaps back to 0, except while the procedure status is 'Held', which keeps its
        // position for a resume.
        var advance = await CreateActionAsync(global::Reporting.SimulatedTags.TagGuid(7, 402), "Advance the crosshead", "Tensile", "var demanded = Connector.Simulated.Tensile.TensileRig.PullDemand.ValueToBool(); " + $"var running = {ElementIds.RunningProcedurePath} === true; " + $"var held = {ElementIds.StatusProcedurePath} === 'Held'; " + "var at = Variables.Tensile.Crosshead.ValueToReal(); " + "if (demanded || running) { Variables.Tensile.Crosshead = Math.min(9, at + 0.36); } " + "else if (at > 0 && !held) { Variables.Tensile.Crosshead = 0; }", "Moves the crosshead on by one second of the pull rate while a pull is demanded or the bench's run is in progress, and returns it home once neither holds.", token);
        // The step refers to the action by the id just returned, which is why the action has to be
        // created first.
        await SaveRecipeStepAsync(ElementIds.ResolveItemId(451), "Tensile pull rate", "Tensile", 1000, advance.Id, true, "Advances the crosshead once a second: the bench's pull rate.", token);
        // The alarm evaluates the load formula directly rather than reading PullLoad. It compares
        // that load against CellRating, which defaults to 50 kN, with a priority of Low.
        await SaveAlarmAsync(ElementIds.ResolveItemId(471), "Load cell overload", "Tensile", $"({BuildTensileLoadFormula()}) > {ToRealExpression("Variables.Tensile.CellRating")}", Lab.Desktop.Domain.Features.Logic.Primitives.AlarmPriority.Low, "The pull has taken the load cell past its rating: the coupon is at its ultimate.", true, 0, token);
    }

    /// <summary>
    /// Homing the crosshead before writing the demand makes each demonstration pull start from 0
    /// mm. The advance action then moves the crosshead while the demand stays set.
    /// </summary>
    private async System.Threading.Tasks.Task RunTensileTutorial(System.Threading.CancellationToken token)
        => await CreateActionAsync(ElementIds.RigPrimaryId, "Run a demonstration pull", "Tensile",
            "Variables.Tensile.Crosshead = 0; Connector.Simulated.Tensile.TensileRig.PullDemand.Write(true);",
            "Returns the crosshead home and demands one pull for twenty-six seconds: the coupon yields, necks and takes the cell past its rating on the way. The demand lets go on its own, and the Unit's automation records the whole of it as a run.",
            token);

    internal static async Task<int> WithdrawLayerAsync
        <TItem>
        (
        System.Collections.Generic.IReadOnlyList<TItem> stored, 
        System.Collections.Generic.IReadOnlyCollection<System.Guid> declared, 
        System.Func<TItem, (Guid Id, string Name)> identify, 
        System.Func<Guid, Task> removeAsync,
        string subject
        )
    {
        // Only the collections and delegates are null-checked. A null subject or null name just
        // flows into the log message.
        System.ArgumentNullException.ThrowIfNull(stored, "stored");
        System.ArgumentNullException.ThrowIfNull(declared, "declared");
        System.ArgumentNullException.ThrowIfNull(identify, "identify");
        System.ArgumentNullException.ThrowIfNull(removeAsync, "removeAsync");

        var total = 0;

        foreach (var item in stored)
        {
            var identity = identify(item);
            var id = identity.Id;
            var name = identity.Name;
            // Declared ids are kept. Every other stored item is removed, and an id that appears
            // twice in stored is attempted twice.
            if (declared.Contains(id)) continue;

            try
            {
                // The total counts only removals that completed. Any exception is logged with the
                // subject and item name, and the loop moves on to the next item.
                await removeAsync(id);
                total++;
            }
            catch (Exception ex)
            {
                AppLog.For(LogSource.App).Warning<string, string>(ex, "Withdrawn {Subject} '{Name}' could not be removed", subject, name);
            }
        }

        return total;
    }

    public async System.Threading.Tasks.Task<SampleContentStated> StateStationContentAsync(System.Threading.CancellationToken token = default)
    {
        // The collections are cleared first so that calling this again does not carry over ids
        // from an earlier seeding.
        this.DeviceIds.Clear();
        this.VariableIds.Clear();
        this.ActionIds.Clear();
        this.TriggerIds.Clear();
        this.AlarmIds.Clear();
        this.DashboardIds.Clear();
        this.ProcessIds.Clear();

        // The order matters: process models first, then support items, then the plant: its
        // devices and the plant run.
        await SeedAllAsync(token);
        await SeedSupportAsync(token);
        await PopulateAsync(token);

        // The spreads copy each collection into the result, so clearing them on a later call
        // leaves this snapshot unchanged.
        return new SampleContentStated([.. DeviceIds], [.. VariableIds], [.. ActionIds], [.. TriggerIds], [.. AlarmIds], [.. DashboardIds], [.. ProcessIds]);
    }
}
