using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;


namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class SampleContent
{
    private partial async Task RunBottlingLineLogic(Guid defId, CancellationToken ct)
    {
        // These constants are the thresholds and sizes that the expressions and alarms below refer
        // to through their "Variables.Filling." paths, so renaming one means changing those paths
        // too.
        await SaveConstantVariableAsync(
          BottlingLine2Tags.UnitIdFor(301), "Co2Floor", defId, ApplicationDataType.Real, "3.2", "bar",
          "The counter-pressure a 350 ml fill needs at the heads to seat without foaming.", ct);

        await SaveConstantVariableAsync(
          BottlingLine2Tags.UnitIdFor(302), "RejectLimit", defId, ApplicationDataType.Real, "5", "%",
          "The reject share the shift stops line 2 at.", ct);

        await SaveConstantVariableAsync(
          BottlingLine2Tags.UnitIdFor(303), "BatchTarget", defId, ApplicationDataType.Integer, "9600", "bottles",
          "How many bottles the lot on the line is for.", ct);

        await SaveConstantVariableAsync(
          BottlingLine2Tags.UnitIdFor(304), "CaseSize", defId, ApplicationDataType.Integer, "12", "bottles",
          "How many bottles the case packer puts in one case: what turns its register into a count.", ct);

        await SaveConstantVariableAsync(
          BottlingLine2Tags.UnitIdFor(305), "NominalRate", defId, ApplicationDataType.Real, "330", "bottles/min",
          "What line 2 is rated at, which the achieved rate is read against.", ct);

        // Each unit of jam takes 1.8 bar off the supply. With an assumed supply of 4.5 bar, a jam
        // of 1 gives 2.7 bar, which is under the 3.2 bar Co2Floor, so alarm 471 fires.
        await SaveExpressionVariableAsync(
          BottlingLine2Tags.UnitIdFor(311), "Co2Header", defId, ApplicationDataType.Real,
          SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.Co2Supply") + " - " +
          SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.HeadJam") + " * 1.8",
          "bar", "The counter-pressure at the filling heads: the bank's supply, less what a jammed head bleeds off.", ct);

        // Below 262 bottles/min the speed term never rises past the 0.3% floor. At 330 it gives
        // (330 − 262) × 0.045 = 3.06%, under the 5% limit, but a jam of 1 adds 6.5 to make 9.56%,
        // which trips alarm 472.
        await SaveExpressionVariableAsync(
          BottlingLine2Tags.UnitIdFor(312), "RejectShare", defId, ApplicationDataType.Real,
          $"Math.max(0.3, ({SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.FillerSpeed")} - 262) * 0.045) + " +
          $"{SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.HeadJam")} * 6.5",
          "%", "The share of the fill the gate is turning away.", ct);

        // The checks run in a fixed order: a jam above 0.5 comes first, then a weight under 347,
        // then a speed above 320. "Cap seating" is reported only when none of them holds, so an
        // underweight bottle at 330 bottles/min still reads "Underweight".
        await SaveExpressionVariableAsync(
          BottlingLine2Tags.UnitIdFor(313), "RejectCause", defId, ApplicationDataType.String,
          $"{SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.HeadJam")} > 0.5 ? \"Jammed head\" " +
          $": ({SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.CheckWeight")} < 347 ? \"Underweight\" " +
          $": ({SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.FillerSpeed")} > 320 ? \"Overfill at speed\" : \"Cap seating\"))",
          null, "What most of the rejects are being turned away for right now.", ct);

        // A full jam cuts the rate by 35%: 330 × (1 − 0.35) = 214.5 bottles/min.
        await SaveExpressionVariableAsync(
          BottlingLine2Tags.UnitIdFor(314), "LineRate", defId, ApplicationDataType.Real,
          SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.FillerSpeed") + " * (1 - " +
          SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.HeadJam") + " * 0.35)",
          "bottles/min", "Bottles a minute off the discharge.", ct);

        // This is integer multiplication, so 400 cases × 12 gives 4800 bottles.
        await SaveExpressionVariableAsync(
          BottlingLine2Tags.UnitIdFor(315), "BatchBottles", defId, ApplicationDataType.Integer,
          SampleContent.ToIntegerExpression("Connector.Simulated.Filling.BottlingLine2.CaseCount") + " * " + SampleContent.ToIntegerExpression("Variables.Filling.CaseSize"),
          "bottles", "The lot's count, read off the case packer's register.", ct);

        // With 400 cases of 12 against 9600 the result is 4800 / 9600 × 100 = 50%. Math.max keeps
        // a BatchTarget of zero from dividing by zero, and Math.min caps overshoot at 100.
        await SaveExpressionVariableAsync(
          BottlingLine2Tags.UnitIdFor(316), "BatchProgress", defId, ApplicationDataType.Real,
          $"Math.min(100, {SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.CaseCount")} * {SampleContent.ToRealExpression("Variables.Filling.CaseSize")} " +
          $"/ Math.max({SampleContent.ToRealExpression("Variables.Filling.BatchTarget")}, 1) * 100)",
          "%", "How much of the lot is packed.", ct);

        // The 0.5 jam threshold matches the one RejectCause uses, so the filler stops counting as
        // running at the same point where the cause switches to "Jammed head".
        await SaveExpressionVariableAsync(
          BottlingLine2Tags.UnitIdFor(317), "FillerRunning", defId, ApplicationDataType.Bool,
          SampleContent.ToBoolExpression("Connector.Simulated.Filling.BottlingLine2.FillerReleased") + " && " +
          SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.HeadJam") + " < 0.5",
          null, "True while the filler is released and no head is stuck.", ct);

        // Both bounds are inclusive, so 347 and 353 count as in band. RejectCause's underweight
        // test uses the same lower bound.
        await SaveExpressionVariableAsync(
          BottlingLine2Tags.UnitIdFor(318), "WeightInBand", defId, ApplicationDataType.Bool,
          SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.CheckWeight") + " >= 347 && " +
          SampleContent.ToRealExpression("Connector.Simulated.Filling.BottlingLine2.CheckWeight") + " <= 353",
          null, "True while the bottle on the checkweigher is inside the 350 ml fill band.", ct);

        // This compares the derived header pressure with the Co2Floor constant, so any change to
        // either expression moves when the alarm trips.
        await SaveAlarmAsync(
          BottlingLine2Tags.UnitIdFor(471), "Filler CO2 pressure low", "Filling",
          string.Concat(SampleContent.ToRealExpression("Variables.Filling.Co2Header"), " < ", SampleContent.ToRealExpression("Variables.Filling.Co2Floor")),
          AlarmPriority.High, "The filling heads are under their CO₂ counter-pressure: the 350 ml fill will foam.", false, 1000, ct);

        await SaveAlarmAsync(
          BottlingLine2Tags.UnitIdFor(472), "Filler reject share high", "Filling",
          string.Concat(SampleContent.ToRealExpression("Variables.Filling.RejectShare"), " > ", SampleContent.ToRealExpression("Variables.Filling.RejectLimit")),
          AlarmPriority.Medium, "Line 2 is rejecting more of the fill than the shift runs it at.", true, 0, ct);
    }

    private partial async Task RunBottlingLineTutorial(CancellationToken ct)
    {
        // The script only writes 1 to the HeadJam point. The pressure, reject, rate and running
        // effects come from the expressions above reading that point.
        await CreateActionAsync(
          BottlingLine2Tags.LotModelId,
          "Simulate a jammed head",
          "Filling",
          "Connector.Simulated.Filling.BottlingLine2.HeadJam.Write(1);",
          "Holds one filling head jammed for thirty seconds: the heads lose counter-pressure, " +
          "the rejects climb and the line slows. The point lets go on its own.",
          ct);
    }

    private async Task RunPlantAsync(CancellationToken ct)
    {
        // The folders must exist first, because their ids are passed to the seed plan and runtime
        // steps. The follow-up and line-action steps take only the cancellation token.
        DemoFolders sections = await CreateDemoFoldersAsync(ct);
        await ApplySeedPlanAsync(sections, ct);
        await SeedRuntimeAsync(sections, ct);
        await SeedFollowUpAsync(ct);
        await CreateLineActionsAsync(ct);
    }

    private partial async Task<DemoFolders> CreateDemoFoldersAsync(CancellationToken ct)
    {
        Guid loopId = await CreateSectionAsync(LogicSection.Variables, "Loop", null, ct);
        // Line has to be created before Commands and Effectiveness, because its id is their
        // parent. The other folders are top-level.
        Guid lineId = await CreateSectionAsync(LogicSection.Variables, "Line", null, ct);
        Guid furnaceId = await CreateSectionAsync(LogicSection.Variables, "Furnace", null, ct);
        Guid energyId = await CreateSectionAsync(LogicSection.Variables, "Energy", null, ct);
        Guid commandsId = await CreateSectionAsync(LogicSection.Variables, "Commands", lineId, ct);
        Guid effectivenessId = await CreateSectionAsync(LogicSection.Variables, "Effectiveness", lineId, ct);
        // The arguments follow the DemoFolders constructor order, not the order the folders were
        // created in.
        return new DemoFolders(loopId, lineId, commandsId, effectivenessId, furnaceId, energyId);
    }
}
