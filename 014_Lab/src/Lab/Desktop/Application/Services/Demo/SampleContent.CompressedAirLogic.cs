/*
 * Seeds a demo with a compressed-air room and a production line. It saves the room's limits as
 * constants, builds derived figures as expression strings over simulated connector points, and
 * adds alarms that compare those figures with the limits. It also creates an operator action that
 * trips the base machine, plus loop and line actions, three of which are fired by timed steps. The
 * strings for C-2's and C-3's effective load are built once and spliced into several later
 * expressions, so changing one changes every figure that uses it.
 */
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Reporting;

namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class SampleContent
{
    /// <summary>
    /// Writes the compressed-air room's limits, the figures the plant derives
    /// from the simulated points, and the alarms that watch them.
    /// </summary>
    private async Task RunCompressedAirLogic(Guid Id, CancellationToken CancelToken)
    {
        // Limits are stored as Real constants whose values are passed as strings, under item ids
        // 301–304.
        await SaveConstantVariableAsync(CompressedAirTags.ResolveItemId(301), "HeaderTarget", Id, ApplicationDataType.Real,
            "7", "bar", "The pressure the plant's tools are supplied at.", CancelToken);
        await SaveConstantVariableAsync(CompressedAirTags.ResolveItemId(302), "HeaderFloor", Id, ApplicationDataType.Real,
            "6.5", "bar", "Below this the plant's air tools stall.", CancelToken);
        await SaveConstantVariableAsync(CompressedAirTags.ResolveItemId(303), "DewPointCeiling", Id, ApplicationDataType.Real,
            "-10", "°C", "Above this the header is carrying enough water to reach the tools.", CancelToken);
        await SaveConstantVariableAsync(CompressedAirTags.ResolveItemId(304), "RoomCeiling", Id, ApplicationDataType.Real,
            "40", "°C", "The room air above which the machines start derating themselves.", CancelToken);

        // The load C-2 actually takes: nothing while his trip holds him off line.
        string Name = $"({ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit2Load")} * (1 - {ToRealExpression("Connector.Simulated.Air.CompressedAir.LeadTrip")}))";

        // C-3 picks up what the trip took off C-2, up to his full load.
        string Key = $"Math.min(100, {ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit3Load")} + {ToRealExpression("Connector.Simulated.Air.CompressedAir.LeadTrip")} * 55)";

        // The header sags while the trip holds, the more the remaining machines are loaded.
        string Label = $"{ToRealExpression("Connector.Simulated.Air.CompressedAir.HeaderPressure")} - {ToRealExpression("Connector.Simulated.Air.CompressedAir.LeadTrip")} " +
            $"* (1.2 + ({ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit1Load")} + {ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit3Load")}) / 200 * 0.9)";

        // The dew point rises during a trip and with every degree of room air over 33 °C.
        string Summary = $"{ToRealExpression("Connector.Simulated.Air.CompressedAir.DewPoint")} + {ToRealExpression("Connector.Simulated.Air.CompressedAir.LeadTrip")} * 26 " +
            $"+ ({ToRealExpression("Connector.Simulated.Air.CompressedAir.RoomTemperature")} - 33) * 0.35";

        // With no trip, this is the raw header pressure. With the trip held at 1, header 7, C-1 at
        // 80 and C-3 at 100, it is 7 - (1.2 + 180/200*0.9) = 4.99 bar.
        await SaveExpressionVariableAsync(CompressedAirTags.ResolveItemId(311), "HeaderAtPlant", Id, ApplicationDataType.Real,
            Label, "bar", "The pressure the plant's tools are actually seeing.", CancelToken);
        // The parentheses keep the whole HeaderAtPlant expression as one operand before the floor
        // is subtracted. In the tripped example, 4.99 - 6.5 = -1.51 bar.
        await SaveExpressionVariableAsync(CompressedAirTags.ResolveItemId(312), "HeaderMargin", Id, ApplicationDataType.Real,
            "(" + Label + ") - " + ToRealExpression("Variables.Air.HeaderFloor"), "bar",
            "How much pressure is left before the plant's air tools stall.", CancelToken);
        // Worked example: dew point -20, trip 1 and room at 40 °C give -20 + 26 + 7*0.35 = 8.45
        // °C, which is over the -10 ceiling. A room below 33 °C pulls the figure down instead.
        await SaveExpressionVariableAsync(CompressedAirTags.ResolveItemId(313), "DewPointAtPlant", Id, ApplicationDataType.Real,
            Summary, "°C", "The dew point of the air leaving the dryer.", CancelToken);
        // The trip acts as a 0/1 factor here: load 60 with the trip at 0 gives 60, and with the
        // trip at 1 gives 0.
        await SaveExpressionVariableAsync(CompressedAirTags.ResolveItemId(314), "Compressor2Duty", Id, ApplicationDataType.Real,
            Name, "%", "What the base machine is loaded to: nothing while it is off line.", CancelToken);
        // C-3 at 40 with the trip at 1 gives min(100, 95) = 95, while C-3 at 60 is capped at 100.
        await SaveExpressionVariableAsync(CompressedAirTags.ResolveItemId(315), "Compressor3Duty", Id, ApplicationDataType.Real,
            Key, "%", "What the standby machine is loaded to, with what it picks up in it.", CancelToken);
        // Any load above 5 % counts as loaded. C-1 is tested on its raw load, whereas C-2 and C-3
        // are tested on the trip-adjusted Name and Key strings.
        await SaveExpressionVariableAsync(CompressedAirTags.ResolveItemId(316), "Compressor1Loaded", Id, ApplicationDataType.Bool,
            ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit1Load") + " > 5", null, "True while C-1 is loaded.", CancelToken);
        await SaveExpressionVariableAsync(CompressedAirTags.ResolveItemId(317), "Compressor2Loaded", Id, ApplicationDataType.Bool,
            Name + " > 5", null, "True while C-2 is loaded.", CancelToken);
        await SaveExpressionVariableAsync(CompressedAirTags.ResolveItemId(318), "Compressor3Loaded", Id, ApplicationDataType.Bool,
            "(" + Key + ") > 5", null, "True while C-3 is loaded.", CancelToken);
        // Ties go to C-1 first, then C-2 over C-3. With loads 60, 0 and 95, C-1 fails its second
        // test and 0 < 95, so the result is "C-3".
        await SaveExpressionVariableAsync(CompressedAirTags.ResolveItemId(319), "DutyLeader", Id, ApplicationDataType.String,
            $"{ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit1Load")} >= {Name} && {ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit1Load")} >= ({Key}) ? \"C-1\" " +
            $": ({Name} >= ({Key}) ? \"C-2\" : \"C-3\")",
            null, "Which machine is carrying the header at this moment.", CancelToken);
        // This is the plain mean of the three effective loads: (80 + 0 + 95) / 3 ≈ 58.3 %.
        await SaveExpressionVariableAsync(CompressedAirTags.ResolveItemId(320), "PlantLoad", Id, ApplicationDataType.Real,
            $"({ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit1Load")} + {Name} + ({Key})) / 3",
            "%", "What the room as a whole is loaded to.", CancelToken);
        // This is the spread between the most and the least run machine, which is 0 when all three
        // hours are equal.
        await SaveExpressionVariableAsync(CompressedAirTags.ResolveItemId(321), "HoursGap", Id, ApplicationDataType.Real,
            $"Math.max({ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit1Hours")}, {ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit2Hours")}, {ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit3Hours")}) - " +
            $"Math.min({ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit1Hours")}, {ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit2Hours")}, {ToRealExpression("Connector.Simulated.Air.CompressedAir.Unit3Hours")})",
            "h", "How unevenly the running hours have been shared out between the three machines.", CancelToken);

        // The condition names the saved variables by their Variables.Air paths, so it tracks
        // HeaderAtPlant and HeaderFloor rather than repeating their formulas.
        await SaveAlarmAsync(
            CompressedAirTags.ResolveItemId(471),
            "Air header pressure low",
            "Air",
            ToRealExpression("Variables.Air.HeaderAtPlant") + " < " + ToRealExpression("Variables.Air.HeaderFloor"),
            AlarmPriority.High,
            "The 7 bar header has fallen under the pressure the plant's air tools need.",
            true,
            2000,
            CancelToken);

        await SaveAlarmAsync(
            CompressedAirTags.ResolveItemId(472),
            "Air dew point high",
            "Air",
            ToRealExpression("Variables.Air.DewPointAtPlant") + " > " + ToRealExpression("Variables.Air.DewPointCeiling"),
            AlarmPriority.Medium,
            "The dryer is letting water through: the header is carrying it to the tools.",
            false,
            3000,
            CancelToken);

        // Below 5 is the exact complement of Compressor2Loaded. So it also fires when Unit2Load
        // itself drops under 5 with no trip.
        await SaveAlarmAsync(
            CompressedAirTags.ResolveItemId(473),
            "Base compressor off line",
            "Air",
            ToRealExpression("Variables.Air.Compressor2Duty") + " < 5",
            AlarmPriority.Low,
            "The room's base-load machine is out and the standby is carrying the header.",
            false,
            2000,
            CancelToken);
    }

    /// <summary>
    /// Creates the operator action that trips the room's base-load machine.
    /// </summary>
    private async Task RunCompressedAirTutorial(CancellationToken CancelToken)
    {
        // The script only writes 1 to LeadTrip, the factor every formula above multiplies in.
        // Nothing here writes it back to 0.
        await CreateActionAsync(
            CompressedAirTags.PrimaryAirId,
            "Drop the lead compressor",
            "Air",
            "Connector.Simulated.Air.CompressedAir.LeadTrip.Write(1);",
            "Takes C-2, the room's base-load machine, off line for thirty-five seconds: C-3 picks the load up, the header sags and the dryer lets water through. The point lets go on its own.",
            CancelToken);
    }

    /// <summary>
    /// Creates the loop and line actions and the timed schedules that fire them.
    /// </summary>
    private async Task CreateLineActionsAsync(CancellationToken CancelToken)
    {
        // The script takes whole seconds from Date.now() and keeps the last digit, so the setpoint
        // ranges from 50 to 59; a second count ending in 7 gives 57. The returned definition is
        // kept so step 321 can fire it.
        ActionDefinition walkAction = await CreateActionAsync(SimulatedTags.ScenarioGuid(300), "Walk setpoint", "Loop",
            "Variables.Loop.Setpoint = 50 + (Math.round(Date.now() / 1000) % 10);",
            "Nudges the setpoint each tick so the chart is lively.", CancelToken);

        // Start and stop are not stored because no step fires them; they are only run by hand.
        await CreateActionAsync(SimulatedTags.Scenario301Id, "Start line", "Line",
            "Variables.Line.Commands.ConveyorEnable = true; Variables.Line.Commands.LineMode = 1;",
            "Releases the conveyor and puts the line in auto.", CancelToken);

        await CreateActionAsync(SimulatedTags.Scenario302Id, "Stop line", "Line",
            "Variables.Line.Commands.ConveyorEnable = false; Variables.Line.Commands.LineMode = 0;",
            "Holds the conveyor and returns the line to manual.", CancelToken);

        // The current shift count is converted to an integer before 12 is added on each firing.
        ActionDefinition countAction = await CreateActionAsync(SimulatedTags.ScenarioGuid(303), "Count shift bottles", "Line",
            "Variables.Line.ShiftCount = Variables.Line.ShiftCount.ValueToInteger() + 12;",
            "Adds the bottles of the last ten seconds to the shift total.", CancelToken);

        ActionDefinition resetAction = await CreateActionAsync(SimulatedTags.ScenarioGuid(304), "Reset trim", "Line",
            "Variables.Line.Commands.TrimOffset = 0;",
            "Returns the operator's correction to zero.", CancelToken);

        // Intervals are in milliseconds: 2000 is 2 s, 10000 is 10 s and 3600000 is one hour. Each
        // step points at the Id of the action created above.
        await SaveRecipeStepAsync(321, "Setpoint walker", "Loop", 2000, walkAction.Id, true,
            "Fires 'Walk setpoint' every 2 s.", CancelToken);
        await SaveRecipeStepAsync(322, "Shift counter", "Line", 10000, countAction.Id, true,
            "Adds to the shift total every 10 s.", CancelToken);
        // The false flag matches this step's own description of being left off, so the hourly
        // reset is saved but does not run.
        await SaveRecipeStepAsync(323, "Trim reset at shift change", "Line", 3600000, resetAction.Id, false,
            "Would clear the operator's trim every hour. Left off, as a station's would be.", CancelToken);
    }
}
