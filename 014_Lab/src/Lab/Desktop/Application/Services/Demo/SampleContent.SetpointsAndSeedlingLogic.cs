/*
 * Seeds the demo's stored content through the class's save helpers. The seed plan's operator
 * setpoints are saved as constant variables into folders of a DemoFolders plan. The nursery
 * bench's constants, derived expression variables and alarms are saved with formulas built as
 * strings from point paths. One action is registered to drive the bench's simulated points. Two
 * passes go over GetSamples: one seeds every sample's devices; the other creates a Variables
 * section for each sample that has logic, hands the section's id to that logic, then runs the
 * sample's tutorial.
 */
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Services.Demo;

/// <summary>
/// The demo's seed content: the operator setpoints of the seed plan, the seedling bench
/// with its variables and alarms, and the devices, logic and tutorials of every sample.
/// </summary>
public sealed partial class SampleContent
{
    /// <summary>
    /// The operator setpoints for the loop, the bottling line's commands and the furnace.
    /// </summary>
    private partial async Task ApplySeedPlanAsync(DemoFolders plan, CancellationToken token)
    {
        // Each call gives a fixed id, a name, the target folder from the plan, a data type, the
        // starting value as text whatever the type, an optional unit and a description.
        await this.SaveConstantVariableAsync(201, "Setpoint", plan.Loop, ApplicationDataType.Real, "50", "°C",
            "Operator target for the process value.", token);
        await this.SaveConstantVariableAsync(202, "LineMode", plan.LineCommands, ApplicationDataType.Integer, "1", null, "The line's operating mode: 0 manual, 1 auto, 2 remote.", token);
        await this.SaveConstantVariableAsync(203, "FillTarget", plan.LineCommands, ApplicationDataType.Real, "320", "bottles/min", "The rate the line is asked for.", token);
        await this.SaveConstantVariableAsync(204, "TrimOffset", plan.LineCommands, ApplicationDataType.Real, "0", "%", "The correction the operator nudges onto the fill.", token);
        await this.SaveConstantVariableAsync(205, "ConveyorEnable", plan.LineCommands, ApplicationDataType.Bool, "false", null, "Whether the conveyor is released to run.", token);
        await this.SaveConstantVariableAsync(206, "BatchCode", plan.LineCommands, ApplicationDataType.String, "B-2026-014", null, "The batch the shift is filling.", token);
        await this.SaveConstantVariableAsync(207, "FurnaceSetpoint", plan.Furnace, ApplicationDataType.Real, "210", "°C", "The furnace's soak temperature.", token);
        await this.SaveConstantVariableAsync(208, "HoldMinutes", plan.Furnace, ApplicationDataType.Integer, "45", "min", "How long the soak is held.", token);
        await this.SaveConstantVariableAsync(209, "LampTest", plan.LineCommands, ApplicationDataType.Bool, "false", null, "A flag with two sides and nothing behind it: what a key writes.", token);
        // Unlike the other line values, ShiftCount goes into plan.Line rather than
        // plan.LineCommands.
        await this.SaveConstantVariableAsync(210, "ShiftCount", plan.Line, ApplicationDataType.Integer, "0", null, "Bottles counted since the station started.", token);
    }

    /// <summary>
    /// The seedling bench: its limits, the values derived from the bench's points and the
    /// two alarms that watch them.
    /// </summary>
    private async Task RunSeedlingLogic(Guid id, CancellationToken token)
    {
        // Path prefix that the formulas below use to reach WateringWindow, SubstrateFloor and
        // CanopyCeiling, the constants saved just after.
        const string Variables = "Variables.Nursery";
        // Path prefix of the simulated bench points the formulas read.
        const string Bench = "Connector.Simulated.Nursery.SeedlingBench";

        // The numbers 301–303, 311–317 and 471–472 go through PointIds.ResolveItemId rather than
        // being used as ids directly.
        await this.SaveConstantVariableAsync(PointIds.ResolveItemId(301), "SubstrateFloor", id, ApplicationDataType.Real, "26", "%", "The moisture a tray must not fall under before the seedlings check.", token);
        await this.SaveConstantVariableAsync(PointIds.ResolveItemId(302), "CanopyCeiling", id, ApplicationDataType.Real, "26", "°C", "The canopy temperature this bench is grown under.", token);
        await this.SaveConstantVariableAsync(PointIds.ResolveItemId(303), "WateringWindow", id, ApplicationDataType.Bool, "true", null, "Whether the drip line is released to water at all: the grower's own window.", token);

        // The shaded air probe plus the solar gain: 0.0145 °C per unit of irradiance above 120.
        await this.SaveExpressionVariableAsync(PointIds.ResolveItemId(311), "CanopyTemperature", id, ApplicationDataType.Real, string.Concat(ToRealExpression($"{Bench}.AirProbe"), " + (", ToRealExpression($"{Bench}.Irradiance"), " - 120) * 0.0145"), "°C", "What the seedlings sit in: the shaded probe plus the solar gain through the glass.", token);
        // True only when the vent motor is stopped and irradiance is above 400. At 760 with the
        // motor running, it stays false.
        await this.SaveExpressionVariableAsync(PointIds.ResolveItemId(312), "VentOpen", id, ApplicationDataType.Bool, $"!{ToBoolExpression($"{Bench}.VentMotorRunning")} && {ToRealExpression($"{Bench}.Irradiance")} > 400", null, "True once the roof vent has finished travelling and there is sun to vent.", token);

        // All three row values come from the same helper and differ only in their probe path.
        await this.SaveExpressionVariableAsync(PointIds.ResolveItemId(313), "Row1Moisture", id, ApplicationDataType.Real, BuildIrradianceFormula($"{Bench}.Row1Probe"), "%", "Row 1's substrate moisture, with the afternoon's evaporation taken off.", token);
        await this.SaveExpressionVariableAsync(PointIds.ResolveItemId(314), "Row2Moisture", id, ApplicationDataType.Real, BuildIrradianceFormula($"{Bench}.Row2Probe"), "%", "Row 2's substrate moisture: the row that runs closest to the floor.", token);
        await this.SaveExpressionVariableAsync(PointIds.ResolveItemId(315), "Row3Moisture", id, ApplicationDataType.Real, BuildIrradianceFormula($"{Bench}.Row3Probe"), "%", "Row 3's substrate moisture.", token);
        // The BuildSeedlingFormula text is repeated inline in BenchWatering and the dry alarm, so
        // those conditions read the probes themselves rather than this variable.
        await this.SaveExpressionVariableAsync(PointIds.ResolveItemId(316), "DriestRow", id, ApplicationDataType.Real, BuildSeedlingFormula(), "%", "The worst of the three rows: the one the drip line and the alarm answer to.", token);

        // Driest row five points above its floor.
        await this.SaveExpressionVariableAsync(PointIds.ResolveItemId(317), "BenchWatering", id, ApplicationDataType.Bool, $"{ToBoolExpression($"{Variables}.WateringWindow")} && ({BuildSeedlingFormula()}) < {ToRealExpression($"{Variables}.SubstrateFloor")} + 5", null, "True while the drip line is open on bench 3.", token);

        // The formula is wrapped in parentheses because it is compared as a whole. With a floor of
        // 26, watering opens once the driest row is below 31 and this alarm raises below 26, so
        // the drip line starts five points before the alarm.
        await this.SaveAlarmAsync(PointIds.ResolveItemId(471), "Substrate dry", "Nursery",
            string.Concat("(", BuildSeedlingFormula(), ") < ", ToRealExpression($"{Variables}.SubstrateFloor")),
            AlarmPriority.Medium,
            "A row of trays has dried past the floor: the seedlings in it will check.",
            false, 2000, token);

        // The condition inlines the canopy formula instead of reading CanopyTemperature, and its
        // vent clause is VentOpen negated. With air at 20 and irradiance at 760, the canopy is 20
        // + 640 × 0.0145 = 29.28, which is over a ceiling of 26. With the motor running, the alarm
        // condition holds.
        await this.SaveAlarmAsync(PointIds.ResolveItemId(472), "Heat with the vent shut", "Nursery",
            $"{ToRealExpression($"{Bench}.AirProbe")} + ({ToRealExpression($"{Bench}.Irradiance")} - 120) * 0.0145 " +
            $"> {ToRealExpression($"{Variables}.CanopyCeiling")} " +
            $"&& ({ToBoolExpression($"{Bench}.VentMotorRunning")} || {ToRealExpression($"{Bench}.Irradiance")} <= 400)",
            AlarmPriority.High,
            "The canopy is over its ceiling and the roof is still shut: the trays are cooking.",
            true, 0, token);
    }

    /// <summary>
    /// The seedling bench's demo action: the sun on the roof and the vent motor running.
    /// </summary>
    private async Task EvaluateSeedlingFormulaAsync(CancellationToken token)
    {
        // The script spells out full point paths rather than using the Bench constant. Writing 760
        // and true makes VentOpen false while the motor runs and adds 9.28 to the canopy value.
        await this.CreateActionAsync(PointIds.SeedlingPrimaryId, "Simulate a sunny afternoon", "Nursery",
            "Connector.Simulated.Nursery.SeedlingBench.Irradiance.Write(760); Connector.Simulated.Nursery.SeedlingBench.VentMotorRunning.Write(true);",
            "Puts the sun on the roof for forty-eight seconds and starts the vent motor: the canopy climbs while the roof is still winding open, the three rows dry and the drip line answers. Both points let go on their own.",
            token);
    }

    /// <summary>
    /// Every device of every sample.
    /// </summary>
    private partial async Task SeedSupportAsync(CancellationToken token)
    {
        // GetSamples is also walked by SeedFollowUpAsync. Devices are seeded one at a time, each
        // awaited before the next.
        foreach (var sample in this.GetSamples())
        {
            foreach (var device in sample.Devices)
            {
                await this.SeedDeviceAsync(device, token);
            }
        }
    }

    /// <summary>
    /// Each sample's logic in a section of its own, then its tutorial.
    /// </summary>
    private partial async Task SeedFollowUpAsync(CancellationToken token)
    {
        // Samples are handled in order, each with its logic before its tutorial.
        foreach (var sample in this.GetSamples())
        {
            var logic = sample.Logic;
            if (logic != null)
            {
                // A section is created only for samples that have logic. Its id is passed to the
                // logic, so it must exist before the logic runs.
                var logicId = await this.CreateSectionAsync(LogicSection.Variables, sample.LogicFolder, null, token);
                await logic(logicId, token);
            }

            var tutorial = sample.Tutorial;
            if (tutorial != null)
            {
                // The tutorial runs whether or not the sample had logic.
                await tutorial(token);
            }
        }
    }
}
