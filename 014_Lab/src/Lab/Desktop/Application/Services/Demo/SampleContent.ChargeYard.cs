/*
 * Defines demo sample 10, a four-bay electric-vehicle charging yard, and collects all five samples
 * and their dashboards. A simulated device supplies per-bay plug flags, a faulted-bay number, a
 * supply voltage and four energy meters. Static string builders turn those tag paths into
 * expression text for bay availability, the shared per-bay rating, bay state and yard total. The
 * process model groups four bay units under one shared set of channels, a datalog, a recipe, two
 * evaluations and two procedures. GetSamples fixes which samples exist and their order, and
 * BuildDashboards draws every screen from that list.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Reporting;

namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class SampleContent
{
    /// <summary>
    /// Builds expression text for the seedling sample: the lowest of the three row probes, lowered
    /// by 0.02 for each unit of irradiance above 120 and raised when irradiance is below 120. For
    /// probes 30, 28 and 29 with irradiance 220, the result is 28 - (220 - 120) * 0.02 = 26.
    /// </summary>
    private static string BuildSeedlingFormula()
    {
        return $"Math.min({ToRealExpression("Connector.Simulated.Nursery.SeedlingBench.Row1Probe")}, {ToRealExpression("Connector.Simulated.Nursery.SeedlingBench.Row2Probe")}, {ToRealExpression("Connector.Simulated.Nursery.SeedlingBench.Row3Probe")}) "
            + $"- ({ToRealExpression("Connector.Simulated.Nursery.SeedlingBench.Irradiance")} - 120) * 0.02";
    }

    /// <summary>
    /// Assembles sample number 10 from members of this class: one device, the logic and tutorial
    /// delegates, the model factory, and two dashboard screens built from whatever SampleDashboards
    /// instance the caller passes in.
    /// </summary>
    internal SampleDefinition CreateChargeYardModel()
    {
        return new SampleDefinition
        {
            Number = 10,
            Name = "EV charging yard (4 bays)",
            LogicFolder = "ChargeYard",
            Devices = [CreateChargeYardDevice()],
            Logic = RunChargeYardLogic,
            Tutorial = RunChargeYardTutorial,
            Model = CreateChargingSessionModelAsync,
            Screens = dashboards => [dashboards.BuildChargeYardDashboard(), dashboards.BuildSessionDashboard()],
        };
    }

    /// <summary>
    /// Uses item id 1 for the device and 101 to 110 for its tags. The plug and fault tags are
    /// read-write setpoints, so bay conditions can be changed while the sample runs. Voltage and
    /// the meters are read-only.
    /// </summary>
    private static Device CreateChargeYardDevice()
    {
        var device = CreateDevice("ChargeYard", ChargeYardTags.ResolveItemId(1), 1000, "ChargeYard");
        // The query text after each tag name configures the simulated signal. Bays 1 and 4 set
        // default=true, while bays 2 and 3 use baseline=false with hold=50, so the four bays are
        // not configured alike.
        device.Tags.Add(CreateTag(ChargeYardTags.ResolveItemId(101), "Bay1Plugged", OpcUaDataType.Boolean, SimulatedSignalKind.SetpointHold, string.Empty, "/Bay1Plugged?default=true", TagAccessType.ReadAndWrite));
        device.Tags.Add(CreateTag(ChargeYardTags.ResolveItemId(102), "Bay2Plugged", OpcUaDataType.Boolean, SimulatedSignalKind.SetpointHold, string.Empty, "/Bay2Plugged?baseline=false&hold=50", TagAccessType.ReadAndWrite));
        device.Tags.Add(CreateTag(ChargeYardTags.ResolveItemId(103), "Bay3Plugged", OpcUaDataType.Boolean, SimulatedSignalKind.SetpointHold, string.Empty, "/Bay3Plugged?baseline=false&hold=50", TagAccessType.ReadAndWrite));
        device.Tags.Add(CreateTag(ChargeYardTags.ResolveItemId(104), "Bay4Plugged", OpcUaDataType.Boolean, SimulatedSignalKind.SetpointHold, string.Empty, "/Bay4Plugged?default=true", TagAccessType.ReadAndWrite));
        // FaultedBay holds a bay number. A value of 0 matches none of bays 1 to 4, so the
        // availability and state expressions below treat no bay as faulted at that value.
        device.Tags.Add(CreateTag(ChargeYardTags.ResolveItemId(105), "FaultedBay", OpcUaDataType.Int32, SimulatedSignalKind.SetpointHold, string.Empty, "/FaultedBay?baseline=0&hold=22", TagAccessType.ReadAndWrite));
        device.Tags.Add(CreateTag(ChargeYardTags.ResolveItemId(106), "SupplyVoltage", OpcUaDataType.Float, SimulatedSignalKind.Sine, "V", "/SupplyVoltage?min=396&max=407&period=85", TagAccessType.ReadOnly));
        // Each meter has its own polling interval in milliseconds: 180000 (3 minutes) for bay 1,
        // 900000 (15 minutes) for bays 2 and 3, and 240000 (4 minutes) for bay 4.
        device.Tags.Add(WithPollingInterval(CreateTag(ChargeYardTags.ResolveItemId(107), "Bay1Meter", OpcUaDataType.Int32, SimulatedSignalKind.Counter, "kWh", "/Bay1Meter?default=4180", TagAccessType.ReadOnly), 180000));
        device.Tags.Add(WithPollingInterval(CreateTag(ChargeYardTags.ResolveItemId(108), "Bay2Meter", OpcUaDataType.Int32, SimulatedSignalKind.Counter, "kWh", "/Bay2Meter?default=903", TagAccessType.ReadOnly), 900000));
        device.Tags.Add(WithPollingInterval(CreateTag(ChargeYardTags.ResolveItemId(109), "Bay3Meter", OpcUaDataType.Int32, SimulatedSignalKind.Counter, "kWh", "/Bay3Meter?default=1244", TagAccessType.ReadOnly), 900000));
        device.Tags.Add(WithPollingInterval(CreateTag(ChargeYardTags.ResolveItemId(110), "Bay4Meter", OpcUaDataType.Int32, SimulatedSignalKind.Counter, "kWh", "/Bay4Meter?default=3627", TagAccessType.ReadOnly), 240000));
        return device;
    }

    /// <summary>
    /// Counts available bays as an integer expression from 0 to 4 by mapping each bay's
    /// availability test to 1 or 0 and adding the four terms. With bays 1 and 4 plugged and
    /// FaultedBay 4, the sum is 1 + 0 + 0 + 0 = 1.
    /// </summary>
    private static string BuildPluggedBaysSum()
    {
        return $"({BuildBayAvailableExpression("Connector.Simulated.ChargeYard.ChargeYard.Bay1Plugged", 1)} ? 1 : 0) "
            + $"+ ({BuildBayAvailableExpression("Connector.Simulated.ChargeYard.ChargeYard.Bay2Plugged", 2)} ? 1 : 0) "
            + $"+ ({BuildBayAvailableExpression("Connector.Simulated.ChargeYard.ChargeYard.Bay3Plugged", 3)} ? 1 : 0) "
            + $"+ ({BuildBayAvailableExpression("Connector.Simulated.ChargeYard.ChargeYard.Bay4Plugged", 4)} ? 1 : 0)";
    }

    /// <summary>
    /// Splits the yard limit evenly across available bays but never exceeds one bay's rating.
    /// Math.max(1, ...) keeps the divisor at least 1, so with no bay available the result is
    /// min(BayRating, YardLimit) rather than a division by zero. Example: BayRating 22, YardLimit
    /// 60 and three available bays give min(22, 60 / 3) = 20.
    /// </summary>
    private static string BuildBayRatingFormula()
    {
        return $"Math.min({ToRealExpression("Variables.ChargeYard.BayRating")}, {ToRealExpression("Variables.ChargeYard.YardLimit")} / Math.max(1, {BuildPluggedBaysSum()}))";
    }

    /// <summary>
    /// A bay is available only when its plug flag is true and FaultedBay is not its number. A
    /// plugged but faulted bay is therefore left out of both the count and the power.
    /// </summary>
    private static string BuildBayAvailableExpression(string pluggedTag, int bay)
    {
        return $"({ToBoolExpression(pluggedTag)} && {ToIntegerExpression("Connector.Simulated.ChargeYard.ChargeYard.FaultedBay")} != {bay})";
    }

    /// <summary>
    /// A bay's power is the shared per-bay rating when the bay is available and 0 otherwise. The
    /// rating formula recounts all four bays, so one bay's figure changes when any other bay is
    /// plugged, unplugged or faulted.
    /// </summary>
    private static string BuildBayPowerExpression(string pluggedTag, int bay)
    {
        return BuildBayAvailableExpression(pluggedTag, bay) + " ? (" + BuildBayRatingFormula() + ") : 0";
    }

    /// <summary>
    /// Encodes bay state as 2 for faulted, 1 for plugged and 0 for idle. The fault test comes
    /// first, so the bay named by FaultedBay reads 2 even when it is unplugged, whereas the
    /// availability test needs both conditions.
    /// </summary>
    private static string BuildBayStateExpression(string pluggedTag, int bay)
    {
        return $"{ToIntegerExpression("Connector.Simulated.ChargeYard.ChargeYard.FaultedBay")} == {bay} ? 2 : ({ToBoolExpression(pluggedTag)} ? 1 : 0)";
    }

    /// <summary>
    /// Yard total is the available count times the per-bay rating. With rating 22 and limit 60,
    /// three bays give 3 * 20 = 60, while one bay gives 1 * 22 = 22, because the bay rating caps it
    /// below the limit.
    /// </summary>
    private static string BuildYardPowerExpression()
    {
        return $"({BuildPluggedBaysSum()}) * ({BuildBayRatingFormula()})";
    }

    /// <summary>
    /// One set of four channels is shared by all four bay units, and each unit binds those channels
    /// to its own sources. Nothing here awaits, so the finished model is returned as an already
    /// completed task.
    /// </summary>
    private Task<ProcessModel> CreateChargingSessionModelAsync(CancellationToken cancellationToken)
    {
        // The model takes ChargeYardTags.ChargeYardBayOneId as its own Id. Every unit, datalog,
        // recipe, evaluation, metadata field and procedure below points back to it through
        // ModelId.
        var model = new ProcessModel { Id = ChargeYardTags.ChargeYardBayOneId, Name = "Charging session 22 kW", Revision = "A" };

        // Power and allocation are Real values in kW, while energy and state are Integer.
        // Allocation is the only write-only channel, and it is the one the recipe setpoint
        // targets.
        var power = CreateChannel(10, 511, 1, "Delivered power", "kW", model.Id, "#2F81F7", "Power", ChannelRole.ReadOnly, ApplicationDataType.Real);
        var energy = CreateChannel(10, 512, 2, "Session meter", "kWh", model.Id, "#3FB950", "Energy", ChannelRole.ReadOnly, ApplicationDataType.Integer);
        var state = CreateChannel(10, 513, 3, "Bay state", null, model.Id, "#F0883E", "State", ChannelRole.ReadOnly, ApplicationDataType.Integer);
        var allocation = CreateChannel(10, 514, 4, "Allocation", "kW", model.Id, "#484F58", "Power", ChannelRole.WriteOnly, ApplicationDataType.Real);
        model.Channels.Add(power);
        model.Channels.Add(energy);
        model.Channels.Add(state);
        model.Channels.Add(allocation);

        // Bays run from 1 to 4. Order = bay - 1 gives the units zero-based positions 0 to 3, and
        // Code gives B1 to B4.
        for (var bay = 1; bay <= 4; bay++)
        {
            var unit = new Unit
            {
                Id = ChargeYardTags.BayItemId(bay),
                ModelId = model.Id,
                Name = ChargeYardTags.BayName(bay),
                Code = $"B{bay}",
                Order = bay - 1,
            };
            // Power and state bind to per-bay scenario items (312 + bay and 318 + bay), so the
            // bays use items 313 to 316 and 319 to 322.
            unit.Bindings.Add(CreateChannelBinding(10, ComputeSlotId(bay, 1), power.Id, unit.Id, SimulatedTags.ScenarioGuid(ChargeYardTags.ResolveItemId(312 + bay)), null));
            // Energy is the only binding that reads straight from the gateway, by device and tag
            // name, here each bay's own meter tag.
            unit.Bindings.Add(CreateChannelBinding(10, ComputeSlotId(bay, 2), energy.Id, unit.Id, null, BuildGatewayKey("ChargeYard", $"Bay{bay}Meter")));
            unit.Bindings.Add(CreateChannelBinding(10, ComputeSlotId(bay, 3), state.Id, unit.Id, SimulatedTags.ScenarioGuid(ChargeYardTags.ResolveItemId(318 + bay)), null));
            // Every bay binds allocation to the same scenario item 302, so a single written value
            // reaches all four units.
            unit.Bindings.Add(CreateChannelBinding(10, ComputeSlotId(bay, 4), allocation.Id, unit.Id, SimulatedTags.ScenarioGuid(ChargeYardTags.ResolveItemId(302)), null));
            model.Units.Add(unit);
        }

        // The datalog samples every 1000 ms and records power, energy and state in positions 0 to
        // 2. The write-only allocation channel is not logged.
        var datalog = new Datalog { Id = SimulatedTags.TagGuid(10, 531), ModelId = model.Id, Name = "Session datalog", IntervalMs = 1000 };
        AddDatalogChannel(datalog, 10, 532, power.Id, 0);
        AddDatalogChannel(datalog, 10, 533, energy.Id, 1);
        AddDatalogChannel(datalog, 10, 534, state.Id, 2);
        model.Datalogs.Add(datalog);

        // The recipe holds one setpoint, allocation = "22" stored as a string, matching the 22 kW
        // rating named in the model and recipe.
        var recipe = new Recipe
        {
            Id = SimulatedTags.TagGuid(10, 521),
            ModelId = model.Id,
            Name = "Full rate 22 kW",
            Notes = "The ordinary session: the socket may take its whole rating, and the contract is what decides whether it gets it.",
        };
        recipe.Setpoints.Add(new RecipeSetpoint { Id = SimulatedTags.TagGuid(10, 522), RecipeId = recipe.Id, ChannelId = allocation.Id, Value = "22" });
        model.Recipes.Add(recipe);

        var sessionEvaluation = new EvaluationDefinition { Id = SimulatedTags.TagGuid(10, 541), ModelId = model.Id, Name = "Session acceptance" };
        // Both session criteria are anchored to the run with offsets 0 and 0. The fault criterion
        // is Critical, while the power criterion is Minor.
        sessionEvaluation.Criteria.Add(CreateCriterion(10, 542, sessionEvaluation, "Socket delivering inside its rating", power.Id, 0, 5, 24, CriterionMode.Window, CriterionSeverity.Minor, EvaluationAnchorKind.Run, 0, 0));
        sessionEvaluation.Criteria.Add(CreateCriterion(10, 543, sessionEvaluation, "Bay free of faults", state.Id, 1, null, 1, CriterionMode.Window, CriterionSeverity.Critical, EvaluationAnchorKind.Run, 0, 0));
        model.Evaluations.Add(sessionEvaluation);

        var topUpEvaluation = new EvaluationDefinition { Id = SimulatedTags.TagGuid(10, 544), ModelId = model.Id, Name = "Top-up acceptance" };
        // Offsets 540000 and 600000 ms cover minutes 9 to 10 of a run, which is the last minute of
        // the 600000 ms top-up procedure.
        topUpEvaluation.Criteria.Add(CreateCriterion(10, 545, topUpEvaluation, "Still delivering over the last minute", power.Id, 0, 5, null, CriterionMode.Window, CriterionSeverity.Minor, EvaluationAnchorKind.Run, 540000, 600000));
        model.Evaluations.Add(topUpEvaluation);

        // This required driver card field is attached only to the charge procedure below, not to
        // the top-up.
        var driverCard = new MetadataField { Id = SimulatedTags.TagGuid(10, 527), ModelId = model.Id, Name = "Driver card", Required = true, Order = 0 };
        model.MetadataFields.Add(driverCard);

        // The charge procedure is Instant, so it sets no duration or cycle count. It logs to the
        // shared datalog and is judged by the session evaluation.
        var chargeProcedure = new Procedure
        {
            Id = ChargeYardTags.ChargeYardTertiaryId,
            ModelId = model.Id,
            Name = "Charge a car",
            Code = "CHG",
            Mode = ProcessMode.Instant,
            DatalogId = datalog.Id,
            EvaluationId = sessionEvaluation.Id,
            // An instant session has no cycles: each finished run is one session.
            ProductiveOutputMode = ProductiveOutputMode.PerCompletedRun,
            ProductiveOutputUnit = "sessions",
            ReferenceOutputRate = 2,
        };
        chargeProcedure.MetadataFields.Add(new ProcedureMetadataField { Id = SimulatedTags.TagGuid(10, 554), ProcedureId = chargeProcedure.Id, MetadataFieldId = driverCard.Id });
        model.Procedures.Add(chargeProcedure);

        // The top-up runs for 600000 ms (ten minutes) as a single cycle. It counts one session per
        // completed cycle and is judged by the top-up evaluation instead of the session one.
        model.Procedures.Add(new Procedure
        {
            Id = ChargeYardTags.ChargeYardQuaternaryId,
            ModelId = model.Id,
            Name = "Ten minute top-up",
            Code = "TOP",
            Mode = ProcessMode.Temporal,
            DurationMs = 600000,
            CycleCount = 1,
            DatalogId = datalog.Id,
            EvaluationId = topUpEvaluation.Id,
            ProductiveOutputMode = ProductiveOutputMode.PerCompletedCycle,
            ProductiveOutputUnit = "sessions",
            ReferenceOutputRate = 6,
        });

        model.Views.Add(CreateProcessView(10, 506, model.Id, ChargeYardTags.ChargeYardAltId,
            [ProcessViewCardKind.RunCommands, ProcessViewCardKind.ChannelChart, ProcessViewCardKind.RunState, ProcessViewCardKind.Occurrences, ProcessViewCardKind.Comments]));

        return Task.FromResult(model);
    }

    /// <summary>
    /// Fixes the sample order, with the charge yard last. The Create methods are called anew on
    /// each call, so every call yields newly built definitions.
    /// </summary>
    private IReadOnlyList<SampleDefinition> GetSamples()
    {
        return [CreateBottlingLineSeed(), CreateCompressedAirSimulation(), CreateTensileSimulation(), CreateSeedlingSimulation(), CreateChargeYardModel()];
    }

    /// <summary>
    /// Each To...Expression helper appends a conversion call to a tag or variable path. For
    /// example, "Variables.ChargeYard.BayRating" becomes
    /// "Variables.ChargeYard.BayRating.ValueToReal()", so the builders above convert every operand
    /// before doing arithmetic or comparison.
    /// </summary>
    private static string ToRealExpression(string path)
    {
        return path + ".ValueToReal()";
    }

    private static string ToIntegerExpression(string path)
    {
        return path + ".ValueToInteger()";
    }

    private static string ToBoolExpression(string path)
    {
        return path + ".ValueToBool()";
    }

    /// <summary>
    /// Samples whose Screens delegate is null are skipped. The rest are called with the same
    /// SampleDashboards, and their screens are flattened in sample order, so the charge yard's two
    /// dashboards come last. The query is deferred, so GetSamples runs again each time the result
    /// is enumerated.
    /// </summary>
    private IEnumerable<DashboardDefinition> BuildDashboards(SampleDashboards dashboards)
    {
        return GetSamples()
            .Where(sample => sample.Screens is not null)
            .SelectMany(sample => sample.Screens!(dashboards));
    }

    private sealed record DemoFolders(Guid Loop, Guid Line, Guid LineCommands, Guid LineEffectiveness, Guid Furnace, Guid Energy);

    /// <summary>
    /// Holds the bottling line sample's tag, variable and alarm paths, display labels and
    /// identifiers. The full paths repeat the text of TagPrefix and VariablePrefix, so renaming a
    /// prefix means changing every path that repeats it.
    /// </summary>
    internal static class BottlingLine2Tags
    {
        /// <summary>
        /// LineId 1 matches the first argument of UnitIdFor and of every TagGuid call in this
        /// class.
        /// </summary>
        public const int LineId = 1;
        public const string LineKey = "BottlingLine2";
        private const string TagPrefix = "Connector.Simulated.Filling.BottlingLine2.";
        public const string TankLevelTag = "Connector.Simulated.Filling.BottlingLine2.TankLevel";
        public const string Co2SupplyTag = "Connector.Simulated.Filling.BottlingLine2.Co2Supply";
        public const string FillerSpeedTag = "Connector.Simulated.Filling.BottlingLine2.FillerSpeed";
        public const string CaseCountTag = "Connector.Simulated.Filling.BottlingLine2.CaseCount";
        public const string LotCodeTag = "Connector.Simulated.Filling.BottlingLine2.LotCode";
        public const string CheckWeightTag = "Connector.Simulated.Filling.BottlingLine2.CheckWeight";
        public const string FillerReleasedTag = "Connector.Simulated.Filling.BottlingLine2.FillerReleased";
        public const string HeadJamTag = "Connector.Simulated.Filling.BottlingLine2.HeadJam";
        public const string FillingArea = "Filling";
        private const string VariablePrefix = "Variables.Filling.";
        public const string Co2FloorVariable = "Variables.Filling.Co2Floor";
        public const string RejectLimitVariable = "Variables.Filling.RejectLimit";
        public const string BatchTargetVariable = "Variables.Filling.BatchTarget";
        public const string CaseSizeVariable = "Variables.Filling.CaseSize";
        public const string NominalRateVariable = "Variables.Filling.NominalRate";
        public const string Co2HeaderVariable = "Variables.Filling.Co2Header";
        public const string RejectShareVariable = "Variables.Filling.RejectShare";
        public const string RejectCauseVariable = "Variables.Filling.RejectCause";
        public const string LineRateVariable = "Variables.Filling.LineRate";
        public const string BatchBottlesVariable = "Variables.Filling.BatchBottles";
        public const string BatchProgressVariable = "Variables.Filling.BatchProgress";
        public const string FillerRunningVariable = "Variables.Filling.FillerRunning";
        public const string WeightInBandVariable = "Variables.Filling.WeightInBand";
        public const string Co2PressureLowAlarm = "Alarms.Filling.Filler_CO2_pressure_low";
        public const string RejectShareHighAlarm = "Alarms.Filling.Filler_reject_share_high";
        public const string LotDescription = "Bottling lot 350 ml";
        public const string LineDisplayName = "Line 2";
        public const string FillLotTitle = "Fill a lot";
        public const string LotSummary = "Lot of 9600 bottles";
        public const string LotCodeLabel = "Lot code";
        public const string LineRateLabel = "Line rate";
        public const string RejectShareLabel = "Reject share";
        public const string NetWeightLabel = "Net weight";
        public const string PackedBottlesLabel = "Packed bottles";
        public const string LotTargetLabel = "Lot target";

        /// <summary>
        /// Produces "Process.&lt;segmented lot name&gt;.{unit}.Channels.&lt;segmented channel
        /// name&gt;". The {unit} braces are literal text from string.Concat, not interpolation, and
        /// they stay in the returned address.
        /// </summary>
        public static string ChannelAddress(string channelName)
        {
            return ProcessPrefix + ".Channels." + TagAddressing.Segment(channelName);
        }

        /// <summary>
        /// Unlike ChannelAddress, this appends the procedure name as given, without passing it
        /// through TagAddressing.Segment.
        /// </summary>
        public static string ProcedureAddress(string procedureName)
        {
            return ProcessPrefix + ".Procedure." + procedureName;
        }

        /// <summary>
        /// Combines the item number with sample 1, the same pairing used for the Guid identifiers
        /// below.
        /// </summary>
        public static int UnitIdFor(int item)
        {
            return SimulatedTags.ComputeTagId(1, item);
        }

        /// <summary>
        /// The lot model and its parts get identifiers from sample 1 and fixed item numbers between
        /// 401 and 551.
        /// </summary>
        public static readonly Guid LotModelId = SimulatedTags.TagGuid(1, 401);
        public static readonly Guid LotDatalogId = SimulatedTags.TagGuid(1, 491);
        public static readonly Guid LotRecipeId = SimulatedTags.TagGuid(1, 501);
        public static readonly Guid LotEvaluationId = SimulatedTags.TagGuid(1, 502);
        public static readonly Guid LotProcedureId = SimulatedTags.TagGuid(1, 551);
        public static readonly Guid LotViewId = SimulatedTags.TagGuid(1, 492);
        /// <summary>
        /// Declared after the methods, but only read inside method bodies, which run after static
        /// initialisation, so the value is already set when ChannelAddress or ProcedureAddress use
        /// it. The literal lot name here equals LotDescription.
        /// </summary>
        private static readonly string ProcessPrefix = string.Concat("Process.", TagAddressing.Segment("Bottling lot 350 ml"), ".{unit}");
    }
}
