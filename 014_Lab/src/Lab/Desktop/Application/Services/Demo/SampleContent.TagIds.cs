/*
 * Holds the fixed names, tag paths, variable paths, alarm paths and identifiers for four
 * demonstration areas, each kept in its own nested static class. In every class, connector tags
 * and variables are built by joining a private prefix with a suffix, and numeric and Guid ids come
 * from that class's category number through SimulatedTags. Some paths can't be constants because
 * they pass names through TagAddressing.Segment, so those are static readonly fields.
 * CreateSectionAsync either reuses a matching logic folder or creates a new one, and adds its Id
 * to ProcessIds either way.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Reporting;

namespace Lab.Desktop.Application.Services.Demo;

/// <summary>
/// The demonstration estate: devices, logic folders, variables and alarms for a compressed-air plant,
/// a tensile rig, a seedling bench and a charging yard.
/// </summary>
public sealed partial class SampleContent {
    /// <summary>
    /// Names and ids for the compressed-air area, keyed by category 3.
    /// </summary>
    internal static class CompressedAirTags {
        public const int CompressedAirCategory = 3;
        public const string CompressedAirName = "CompressedAir";
        private const string ConnectorPrefix = "Connector.Simulated.Air.CompressedAir.";
        /// <summary>
        /// Each tag is a compile-time constant built from the prefix, so HeaderPressureTag is
        /// "Connector.Simulated.Air.CompressedAir.HeaderPressure".
        /// </summary>
        public const string HeaderPressureTag = ConnectorPrefix + "HeaderPressure", DewPointTag = ConnectorPrefix + "DewPoint", Unit1LoadTag = ConnectorPrefix + "Unit1Load", Unit2LoadTag = ConnectorPrefix + "Unit2Load", Unit3LoadTag = ConnectorPrefix + "Unit3Load", Unit1HoursTag = ConnectorPrefix + "Unit1Hours", Unit2HoursTag = ConnectorPrefix + "Unit2Hours", Unit3HoursTag = ConnectorPrefix + "Unit3Hours", RoomTemperatureTag = ConnectorPrefix + "RoomTemperature", LeadTripTag = ConnectorPrefix + "LeadTrip";
        private const string VariablePrefix = "Variables.Air.";
        public const string AirName = "Air", HeaderTargetVariable = VariablePrefix + "HeaderTarget", HeaderFloorVariable = VariablePrefix + "HeaderFloor", DewPointCeilingVariable = VariablePrefix + "DewPointCeiling", RoomCeilingVariable = VariablePrefix + "RoomCeiling", HeaderAtPlantVariable = VariablePrefix + "HeaderAtPlant", HeaderMarginVariable = VariablePrefix + "HeaderMargin", DewPointAtPlantVariable = VariablePrefix + "DewPointAtPlant", Compressor2DutyVariable = VariablePrefix + "Compressor2Duty", Compressor3DutyVariable = VariablePrefix + "Compressor3Duty", Compressor1LoadedVariable = VariablePrefix + "Compressor1Loaded", Compressor2LoadedVariable = VariablePrefix + "Compressor2Loaded", Compressor3LoadedVariable = VariablePrefix + "Compressor3Loaded", DutyLeaderVariable = VariablePrefix + "DutyLeader", PlantLoadVariable = VariablePrefix + "PlantLoad", HoursGapVariable = VariablePrefix + "HoursGap";
        /// <summary>
        /// The alarm paths are whole literals rather than being built from a prefix, so changing
        /// VariablePrefix does not move them.
        /// </summary>
        public const string HeaderPressureLowAlarm = "Alarms.Air.Air_header_pressure_low", DewPointHighAlarm = "Alarms.Air.Air_dew_point_high", BaseCompressorOffLineAlarm = "Alarms.Air.Base_compressor_off_line";
        /// <summary>
        /// Passes the category so that callers only supply the local number, for example
        /// ResolveItemId(5) becomes SimulatedTags.ComputeTagId(3, 5).
        /// </summary>
        public static int ResolveItemId(int v) => SimulatedTags.ComputeTagId(CompressedAirCategory, v);
        /// <summary>
        /// These are static readonly rather than const because a Guid comes from a method call at
        /// type initialisation.
        /// </summary>
        public static readonly Guid PrimaryAirId = SimulatedTags.TagGuid(CompressedAirCategory, 401);
        public static readonly Guid SecondaryAirId = SimulatedTags.TagGuid(CompressedAirCategory, 491);
    }

    /// <summary>
    /// Names, paths and ids for the tensile area, keyed by category 7.
    /// </summary>
    internal static class ElementIds
    {
        public const int TensileCategory = 7;
        public const string TensileRigName = "TensileRig";

        private const string ConnectorPrefix = "Connector.Simulated.Tensile.TensileRig.";
        public const string PullDemandTag = ConnectorPrefix + "PullDemand", GripPressureTag = ConnectorPrefix + "GripPressure", FrameTemperatureTag = ConnectorPrefix + "FrameTemperature";

        public const string TensileName = "Tensile";
        private const string VariablePrefix = "Variables.Tensile.";
        public const string CellRatingVariable = VariablePrefix + "CellRating", CrossheadVariable = VariablePrefix + "Crosshead", CouponIdVariable = VariablePrefix + "CouponId", GaugeLengthVariable = VariablePrefix + "GaugeLength", CouponAreaVariable = VariablePrefix + "CouponArea", PullLoadVariable = VariablePrefix + "PullLoad", PullExtensionVariable = VariablePrefix + "PullExtension", PullStressVariable = VariablePrefix + "PullStress", PullStrainVariable = VariablePrefix + "PullStrain", CrossheadShareVariable = VariablePrefix + "CrossheadShare";
        public const string SteelSpecimenName = "Tensile pull on steel 1020", BenchName = "Bench 1", DemonstrationPullName = "Demonstration pull";
        public const string LoadCellOverloadAlarm = "Alarms.Tensile.Load_cell_overload";
        public const string SerialName = "Serial";

        /// <summary>
        /// Here, unlike in the other classes, TensileItemId below is derived from this result
        /// rather than from TagGuid, so ScenarioGuid receives ComputeTagId(7, 101).
        /// </summary>
        public static int ResolveItemId(int v)
            => SimulatedTags.ComputeTagId(TensileCategory, v);

        public static readonly Guid
            TensileItemId = SimulatedTags.ScenarioGuid(ResolveItemId(101)),
            PrimaryTensileId = SimulatedTags.TagGuid(TensileCategory, 501),
            SecondaryTensileId = SimulatedTags.TagGuid(TensileCategory, 502);

        /// <summary>
        /// The doubled braces in the interpolated string produce a literal "{unit}" placeholder in
        /// the path. Static initialisers run in textual order, so this field must stay above
        /// LoadChannelPath and ExtensionChannelPath. If it were moved below them, they would read
        /// it as null and the interpolation would silently drop the prefix.
        /// </summary>
        private static readonly string SteelProcessPrefix = $"Process.{TagAddressing.Segment(SteelSpecimenName)}.{{unit}}";
        /// <summary>
        /// For example, LoadChannelPath is "Process.", then the segment of SteelSpecimenName, then
        /// ".{unit}.Channels.Load".
        /// </summary>
        public static readonly string LoadChannelPath = $"{SteelProcessPrefix}.Channels.Load", ExtensionChannelPath = $"{SteelProcessPrefix}.Channels.Extension";

        /// <summary>
        /// Unlike the channel paths, these contain no "{unit}" placeholder; they name the bench
        /// segment directly. This prefix is declared above RunningProcedurePath and
        /// StatusProcedurePath for the same ordering reason.
        /// </summary>
        private static readonly string ProcedurePrefix = $"Process.{TagAddressing.Segment(SteelSpecimenName)}.{TagAddressing.Segment(BenchName)}.Procedure.";
        public static readonly string RunningProcedurePath = ProcedurePrefix + "Running", StatusProcedurePath = ProcedurePrefix + "Status";

        public static readonly Guid
            RigPrimaryId = SimulatedTags.TagGuid(TensileCategory, 401),
            RigSecondaryId = SimulatedTags.TagGuid(TensileCategory, 491),
            RigTertiaryId = SimulatedTags.TagGuid(TensileCategory, 492);
    }

    /// <summary>
    /// Names and ids for the nursery bench, keyed by category 8.
    /// </summary>
    internal static class PointIds {
        public const int NurseryCategory = 8;
        public const string SeedlingBenchName = "SeedlingBench";
        private const string ConnectorPrefix = "Connector.Simulated.Nursery.SeedlingBench.";
        public const string IrradianceTag = ConnectorPrefix + "Irradiance", VentMotorRunningTag = ConnectorPrefix + "VentMotorRunning", AirProbeTag = ConnectorPrefix + "AirProbe", AirHumidityTag = ConnectorPrefix + "AirHumidity", Row1ProbeTag = ConnectorPrefix + "Row1Probe", Row2ProbeTag = ConnectorPrefix + "Row2Probe", Row3ProbeTag = ConnectorPrefix + "Row3Probe", WaterTodayTag = ConnectorPrefix + "WaterToday";
        public const string NurseryName = "Nursery";
        private const string VariablePrefix = "Variables.Nursery.";
        public const string SubstrateFloorVariable = VariablePrefix + "SubstrateFloor", CanopyCeilingVariable = VariablePrefix + "CanopyCeiling", WateringWindowVariable = VariablePrefix + "WateringWindow", CanopyTemperatureVariable = VariablePrefix + "CanopyTemperature", VentOpenVariable = VariablePrefix + "VentOpen", Row1MoistureVariable = VariablePrefix + "Row1Moisture", Row2MoistureVariable = VariablePrefix + "Row2Moisture", Row3MoistureVariable = VariablePrefix + "Row3Moisture", DriestRowVariable = VariablePrefix + "DriestRow", BenchWateringVariable = VariablePrefix + "BenchWatering";
        public const string SubstrateDryAlarm = "Alarms.Nursery.Substrate_dry", HeatWithVentShutAlarm = "Alarms.Nursery.Heat_with_the_vent_shut";
        public static int ResolveItemId(int v) => SimulatedTags.ComputeTagId(NurseryCategory, v);
        public static readonly Guid SeedlingPrimaryId = SimulatedTags.TagGuid(NurseryCategory, 401);
        public static readonly Guid SeedlingSecondaryId = SimulatedTags.TagGuid(NurseryCategory, 491);
    }

    /// <summary>
    /// Names, paths and ids for the charging yard, keyed by category 10. ChargeYardName and
    /// ChargeYardLabel hold the same text but are separate constants.
    /// </summary>
    internal static class ChargeYardTags
    {
        public const int ChargeYardCategory = 10;
        public const string ChargeYardName = "ChargeYard";

        private const string ConnectorPrefix = "Connector.Simulated.ChargeYard.ChargeYard.";
        /// <summary>
        /// Each bay has one plugged tag and one meter tag, numbered from 1 to 4.
        /// </summary>
        public const string Bay1PluggedTag = ConnectorPrefix + "Bay1Plugged", Bay2PluggedTag = ConnectorPrefix + "Bay2Plugged", Bay3PluggedTag = ConnectorPrefix + "Bay3Plugged", Bay4PluggedTag = ConnectorPrefix + "Bay4Plugged",
            FaultedBayTag = ConnectorPrefix + "FaultedBay", SupplyVoltageTag = ConnectorPrefix + "SupplyVoltage";
        public const string Bay1MeterTag = ConnectorPrefix + "Bay1Meter", Bay2MeterTag = ConnectorPrefix + "Bay2Meter", Bay3MeterTag = ConnectorPrefix + "Bay3Meter", Bay4MeterTag = ConnectorPrefix + "Bay4Meter";

        public const string ChargeYardLabel = "ChargeYard";
        private const string VariablePrefix = "Variables.ChargeYard.";
        public const string YardLimitVariable = VariablePrefix + "YardLimit", BayRatingVariable = VariablePrefix + "BayRating", YardBaysDeliveringVariable = VariablePrefix + "YardBaysDelivering", YardAllocationVariable = VariablePrefix + "YardAllocation";
        public const string YardBay1PowerVariable = VariablePrefix + "YardBay1Power", YardBay2PowerVariable = VariablePrefix + "YardBay2Power", YardBay3PowerVariable = VariablePrefix + "YardBay3Power", YardBay4PowerVariable = VariablePrefix + "YardBay4Power", YardDemandVariable = VariablePrefix + "YardDemand", YardHeadroomVariable = VariablePrefix + "YardHeadroom";
        public const string YardBay1StateVariable = VariablePrefix + "YardBay1State", YardBay2StateVariable = VariablePrefix + "YardBay2State", YardBay3StateVariable = VariablePrefix + "YardBay3State", YardBay4StateVariable = VariablePrefix + "YardBay4State";

        public const string SiteDemandLimitAlarm = "Alarms.ChargeYard.Site_demand_at_the_limit", BayFaultAlarm = "Alarms.ChargeYard.Bay_in_fault";

        /// <summary>
        /// ChargingSessionLabel also forms the process segment in ProcessPrefix, so renaming it
        /// moves every channel and procedure path.
        /// </summary>
        public const string ChargingSessionLabel = "Charging session 22 kW", ChargeCarLabel = "Charge a car";
        public const string TenMinuteTopUpLabel = "Ten minute top-up", FullRateLabel = "Full rate 22 kW", DriverCardLabel = "Driver card", DeliveredPowerLabel = "Delivered power";
        public const string SessionMeterLabel = "Session meter", BayStateLabel = "Bay state", AllocationLabel = "Allocation";

        /// <summary>
        /// This is static readonly because Segment is a method call; the doubled braces leave a
        /// literal "{unit}" placeholder for the bay unit.
        /// </summary>
        private static readonly string ProcessPrefix = $"Process.{TagAddressing.Segment(ChargingSessionLabel)}.{{unit}}";
        /// <summary>
        /// The channel name passes through TagAddressing.Segment, so a display label such as
        /// DeliveredPowerLabel can be given directly.
        /// </summary>
        public static string ChannelPath(string v) => ProcessPrefix + ".Channels." + TagAddressing.Segment(v);
        /// <summary>
        /// Unlike ChannelPath, this appends v unchanged, so the caller must pass text that is
        /// already usable as a path segment.
        /// </summary>
        public static string ProcedurePath(string v) => ProcessPrefix + ".Procedure." + v;

        public static int ResolveItemId(int v) => SimulatedTags.ComputeTagId(ChargeYardCategory, v);

        public static string BayName(int v) => $"Bay {v}";

        /// <summary>
        /// This adds the bay number to 501, so BayItemId(2) asks TagGuid for (10, 503).
        /// </summary>
        public static Guid BayItemId(int v) => SimulatedTags.TagGuid(ChargeYardCategory, 501 + v);

        /// <summary>
        /// The numbers follow the same pattern as the other areas, with 401 for the root and the
        /// 49x and 5xx ranges for further items.
        /// </summary>
        public static readonly Guid
            ChargeYardRootId = SimulatedTags.TagGuid(ChargeYardCategory, 401),
            ChargeYardSecondaryId = SimulatedTags.TagGuid(ChargeYardCategory, 491),
            ChargeYardBayOneId = SimulatedTags.TagGuid(ChargeYardCategory, 501),
            ChargeYardTertiaryId = SimulatedTags.TagGuid(ChargeYardCategory, 551),
            ChargeYardQuaternaryId = SimulatedTags.TagGuid(ChargeYardCategory, 552),
            ChargeYardAltId = SimulatedTags.TagGuid(ChargeYardCategory, 492);
    }

    /// <summary>An existing folder of this section, parent and name, else a new one; either way its Id is recorded.</summary>
    private partial async Task<Guid> CreateSectionAsync(LogicSection section, string folderName, Guid? parentId, CancellationToken cancellationToken)
    {
        // The segment form is computed once so that every folder comparison below uses it.
        var segment = TagAddressing.Segment(folderName);
        // A folder matches only when its section and parent match exactly, so a null parentId only
        // matches folders that also have a null parent. Names are compared by their segment form,
        // ignoring case, so a name that differs from an existing one only by letter case is reused
        // rather than created again.
        var existing = ((ILogicFolderRegistry)LogicRuntime).Folders.FirstOrDefault(folder =>
            folder.Section == section && folder.ParentId == parentId &&
            string.Equals(TagAddressing.Segment(folder.Name), segment, StringComparison.OrdinalIgnoreCase));

        // If a matching folder is found, it is reused, so calling this twice with the same
        // arguments yields the same Id.
        if (existing is not null)
        {
            // This check keeps ProcessIds free of duplicates when the same existing folder is
            // resolved more than once.
            if (!ProcessIds.Contains(existing.Id))
            {
                ProcessIds.Add(existing.Id);
            }

            return existing.Id;
        }

        // The cancellation token is passed through, so a cancelled call throws here before
        // anything is added to ProcessIds.
        var created = await FolderService.CreateFolderAsync(section, folderName, parentId, null, cancellationToken);
        // No duplicate check is needed here because the folder was just created with a new Id.
        ProcessIds.Add(created.Id);
        return created.Id;
    }
}
