/*
 * Defines fixed names and dotted paths for a simulated connector, its four devices, and the
 * Variables tree, along with helpers that derive deterministic GUIDs for scenarios and their tags.
 * Every path is written out in full rather than assembled from the name and prefix constants.
 * ScenarioGuid puts an integer into a fixed GUID pattern, and ComputeTagId maps a scenario and
 * offset to a numeric tag id. TagGuid chains the two. The three scenario ids at the end are
 * computed once, when the type initializes.
 */
namespace Reporting;

/// <summary>
/// Holds the tag names of the simulated connector, the variable paths built on them, and the
/// identifiers of the demo scenarios and their tags.
/// </summary>
internal static class SimulatedTags
{
    /// <summary>
    /// These bare segment names also appear literally inside the prefixes and full paths below, so
    /// renaming one here leaves every path that contains it unchanged.
    /// </summary>
    public const string DemoControllerName = "DemoController";
    public const string BottlingLineName = "BottlingLine";
    public const string UtilitiesName = "Utilities";
    public const string HeatTreatName = "HeatTreat";
    /// <summary>
    /// Each prefix ends with a dot, so appending a tag name directly produces a full path such as
    /// the ones that follow.
    /// </summary>
    public const string SimulatedPrefix = "Connector.Simulated.";
    public const string DemoControllerPrefix = "Connector.Simulated.DemoController.";
    public const string BottlingLinePrefix = "Connector.Simulated.BottlingLine.";
    public const string UtilitiesPrefix = "Connector.Simulated.Utilities.";
    public const string HeatTreatPrefix = "Connector.Simulated.HeatTreat.";
    public const string DemoControllerProcessValue = "Connector.Simulated.DemoController.ProcessValue";
    public const string DemoControllerOutput = "Connector.Simulated.DemoController.Output";
    public const string DemoControllerFlow = "Connector.Simulated.DemoController.Flow";
    public const string DemoControllerCount = "Connector.Simulated.DemoController.Count";
    public const string DemoControllerRunning = "Connector.Simulated.DemoController.Running";
    public const string DemoControllerPressure = "Connector.Simulated.DemoController.Pressure";
    public const string DemoControllerLevel = "Connector.Simulated.DemoController.Level";
    public const string DemoControllerSpeed = "Connector.Simulated.DemoController.Speed";
    public const string DemoControllerMode = "Connector.Simulated.DemoController.Mode";
    public const string DemoControllerStatus = "Connector.Simulated.DemoController.Status";
    /// <summary>
    /// Bottling line, utilities and heat treat tags follow the same pattern: the device prefix plus
    /// one tag name.
    /// </summary>
    public const string BottlingLineFillRate = "Connector.Simulated.BottlingLine.FillRate";
    public const string BottlingLineRejectRate = "Connector.Simulated.BottlingLine.RejectRate";
    public const string BottlingLineMotorCurrent = "Connector.Simulated.BottlingLine.MotorCurrent";
    public const string BottlingLineVibration = "Connector.Simulated.BottlingLine.Vibration";
    public const string BottlingLineGoodCount = "Connector.Simulated.BottlingLine.GoodCount";
    public const string BottlingLineConveyorRunning = "Connector.Simulated.BottlingLine.ConveyorRunning";
    public const string BottlingLineCapperReady = "Connector.Simulated.BottlingLine.CapperReady";
    public const string UtilitiesActivePower = "Connector.Simulated.Utilities.ActivePower";
    public const string UtilitiesEnergyToday = "Connector.Simulated.Utilities.EnergyToday";
    public const string UtilitiesWaterFlow = "Connector.Simulated.Utilities.WaterFlow";
    public const string UtilitiesAirPressure = "Connector.Simulated.Utilities.AirPressure";
    public const string UtilitiesAmbientTemperature = "Connector.Simulated.Utilities.AmbientTemperature";
    public const string UtilitiesHumidity = "Connector.Simulated.Utilities.Humidity";
    public const string HeatTreatZoneA = "Connector.Simulated.HeatTreat.ZoneA";
    public const string HeatTreatZoneB = "Connector.Simulated.HeatTreat.ZoneB";
    public const string HeatTreatZoneC = "Connector.Simulated.HeatTreat.ZoneC";
    public const string HeatTreatChamberPressure = "Connector.Simulated.HeatTreat.ChamberPressure";
    public const string HeatTreatDoorClosed = "Connector.Simulated.HeatTreat.DoorClosed";
    public const string HeatTreatHeaterOn = "Connector.Simulated.HeatTreat.HeaterOn";
    public const string HeatTreatCycleSeconds = "Connector.Simulated.HeatTreat.CycleSeconds";
    public const string HeatTreatRecipe = "Connector.Simulated.HeatTreat.Recipe";
    /// <summary>
    /// These root prefixes end with a dot, like the connector prefixes. Variable paths nest below
    /// Variables, with Commands and Effectiveness sitting under Line.
    /// </summary>
    public const string VariablesPrefix = "Variables.";
    public const string AlarmsPrefix = "Alarms.";
    public const string LoopName = "Loop";
    public const string LineName = "Line";
    public const string CommandsName = "Commands";
    public const string EffectivenessName = "Effectiveness";
    public const string FurnaceName = "Furnace";
    public const string EnergyName = "Energy";
    /// <summary>
    /// These private prefixes spell out the same nesting that the public variable paths below use
    /// in full.
    /// </summary>
    private const string LoopPrefix = "Variables.Loop.";
    private const string LinePrefix = "Variables.Line.";
    private const string LineCommandsPrefix = "Variables.Line.Commands.";
    private const string LineEffectivenessPrefix = "Variables.Line.Effectiveness.";
    private const string FurnacePrefix = "Variables.Furnace.";
    private const string EnergyPrefix = "Variables.Energy.";
    public const string LoopSetpoint = "Variables.Loop.Setpoint";
    /// <summary>
    /// The writable command paths all sit under Line.Commands. That includes LampTestCommand, which
    /// is declared further down, after the furnace values.
    /// </summary>
    public const string LineModeCommand = "Variables.Line.Commands.LineMode";
    public const string FillTargetCommand = "Variables.Line.Commands.FillTarget";
    public const string TrimOffsetCommand = "Variables.Line.Commands.TrimOffset";
    public const string ConveyorEnableCommand = "Variables.Line.Commands.ConveyorEnable";
    public const string BatchCodeCommand = "Variables.Line.Commands.BatchCode";
    public const string FurnaceSetpoint = "Variables.Furnace.FurnaceSetpoint";
    public const string FurnaceHoldMinutes = "Variables.Furnace.HoldMinutes";
    public const string LampTestCommand = "Variables.Line.Commands.LampTest";
    public const string LineShiftCount = "Variables.Line.ShiftCount";
    public const string LoopDeviation = "Variables.Loop.Deviation";
    public const string LoopHighFlow = "Variables.Loop.HighFlow";
    public const string LoopHeadroom = "Variables.Loop.Headroom";
    public const string LineGoodShare = "Variables.Line.GoodShare";
    public const string LineState = "Variables.Line.LineState";
    public const string LineTone = "Variables.Line.LineTone";
    public const string LineMark = "Variables.Line.LineMark";
    public const string EffectivenessAvailability = "Variables.Line.Effectiveness.Availability";
    public const string EffectivenessPerformance = "Variables.Line.Effectiveness.Performance";
    public const string EffectivenessQuality = "Variables.Line.Effectiveness.Quality";
    public const string FurnaceZoneSpread = "Variables.Furnace.ZoneSpread";
    public const string FurnaceHeaterDuty = "Variables.Furnace.HeaterDuty";
    public const string FurnaceCycleElapsed = "Variables.Furnace.CycleElapsed";
    public const string EnergyPowerProcess = "Variables.Energy.PowerProcess";
    public const string EnergyPowerUtilities = "Variables.Energy.PowerUtilities";
    public const string EnergyPowerLighting = "Variables.Energy.PowerLighting";
    /// <summary>
    /// Tag ids start from this base, with each scenario number adding a block of 1000 on top of it.
    /// </summary>
    private const int TagIdBase = 30000;

    public static System.Guid ScenarioGuid(int scenario)
    {
        // D12 zero-pads the number to the 12 digits of the last GUID group, so 301 gives
        // de300000-0000-4000-8000-000000000301. A negative number gains a minus sign, making the
        // group 13 characters long, so the Guid constructor rejects it.
        return new System.Guid($"de300000-0000-4000-8000-{scenario:D12}");
    }

    public static int ComputeTagId(int scenario, int offset)
    {
        // The scenario must be at least 1, and the offset must be between 1 and 999. This keeps
        // each scenario's ids inside its own block: scenario n reaches at most n*1000+999, which
        // is below (n+1)*1000+1.
        System.ArgumentOutOfRangeException.ThrowIfLessThan<int>(scenario, 1, "scenario");
        System.ArgumentOutOfRangeException.ThrowIfLessThan<int>(offset, 1, "offset");
        System.ArgumentOutOfRangeException.ThrowIfGreaterThan<int>(offset, 999, "offset");
        // For example, scenario 301 with offset 5 gives 30000 + 301000 + 5 = 331005.
        return TagIdBase + (scenario * 1000) + offset;
    }

    public static System.Guid TagGuid(int scenario, int offset)
    {
        // Tag ids start at 31001 (scenario 1, offset 1), so tag GUIDs never match the scenario
        // GUIDs built from small numbers such as 301, 302 or 404.
        return ScenarioGuid(ComputeTagId(scenario, offset));
    }

    /// <summary>
    /// These are static readonly fields rather than constants because a Guid cannot be a
    /// compile-time constant. Each one is the same value ScenarioGuid returns for its number.
    /// </summary>
    public static readonly System.Guid
        Scenario301Id = ScenarioGuid(301),
        Scenario302Id = ScenarioGuid(302),
        Scenario404Id = ScenarioGuid(404);
}
