/*
 * Maps a (cluster id, attribute id) pair to a readable attribute name for the clusters listed in
 * its table, so diagnostic output can show names rather than bare numbers. Build fills the table
 * once when the class is first used, and the result is stored in _names. Find looks up a single
 * pair, and All exposes the whole table as a read-only view. Nothing writes to the dictionary
 * after Build returns.
 */
using System;
using System.Collections.Generic;

namespace Matter.Core;

/// <summary>
/// Matter 1.3 attribute ids of the clusters the bridge reads/writes, so a wire-level
/// trace names the attribute instead of printing an opaque id.
/// </summary>
internal static class MatterV13Attributes
{
    /// <summary>
    /// Returns null rather than throwing when the pair is unknown, because GetValueOrDefault on a
    /// string-valued dictionary yields the default null. Keys combine both ids, so the same
    /// attribute id is resolved per cluster. For example, Find(0x0006, 0x4001) gives "OnTime" and
    /// Find(0x0008, 0x4000) gives "StartUpCurrentLevel". Find(0x0006, 0x0005) gives null, since
    /// OnOff lists no 0x0005. Callers need their own fallback for null, such as printing the raw
    /// ids.
    /// </summary>
    internal static string? Find(uint cluster, uint attribute) =>
        _names.GetValueOrDefault((cluster, attribute));

    /// <summary>Every known (cluster, attribute) => name pair, for round-trip validation.</summary>
    internal static IReadOnlyDictionary<(uint Cluster, uint Attribute), string> All => _names;

    /// <summary>
    /// Registers each cluster's attributes through the local Add helper and returns the filled
    /// dictionary. It is called only from the _names initializer, so it runs once for the type.
    /// Clusters and attributes are added in table order, but that order has no effect on lookups.
    /// </summary>
    private static Dictionary<(uint Cluster, uint Attribute), string> Build()
    {
        // Tuple keys compare by value, so a lookup matches any (uint, uint) tuple with the same
        // two numbers. The element names Cluster and Attribute are only labels and take no part in
        // equality or hashing.
        var names = new Dictionary<(uint Cluster, uint Attribute), string>();

        // Captures names from the enclosing method. It takes the cluster id once, followed by any
        // number of (id, name) pairs, so each block below states one cluster and all of its
        // attributes together.
        void Add(uint cluster, params (uint Id, string Name)[] attributes)
        {
            foreach (var (id, name) in attributes)
            {
                // Dictionary.Add throws ArgumentException on a repeated key. Listing the same
                // attribute id twice under one cluster would therefore fail while the type is
                // being initialized, and every later use of the class would throw
                // TypeInitializationException. The same id under different clusters is fine, such
                // as 0x0000 in each measurement cluster. Names may repeat as well: "RemainingTime"
                // and "Options" appear under both LevelControl and ColorControl.
                names.Add((cluster, id), name);
            }
        }

        // Identify (0x0003)
        Add(0x0003,
            (0x00, "IdentifyTime"),
            (0x01, "IdentifyType"));

        // Groups (0x0004)
        Add(0x0004,
            (0x00, "NameSupport"));

        // OnOff (0x0006)
        Add(0x0006,
            (0x0000, "OnOff"),
            (0x4000, "GlobalSceneControl"),
            (0x4001, "OnTime"),
            (0x4002, "OffWaitTime"),
            (0x4003, "StartUpOnOff"));

        // LevelControl (0x0008)
        Add(0x0008,
            (0x0000, "CurrentLevel"),
            (0x0001, "RemainingTime"),
            (0x0002, "MinLevel"),
            (0x0003, "MaxLevel"),
            (0x0004, "CurrentFrequency"),
            (0x0005, "MinFrequency"),
            (0x0006, "MaxFrequency"),
            (0x000F, "Options"),
            (0x0010, "OnOffTransitionTime"),
            (0x0011, "OnLevel"),
            (0x0012, "OnTransitionTime"),
            (0x0013, "OffTransitionTime"),
            (0x0014, "DefaultMoveRate"),
            (0x4000, "StartUpCurrentLevel"));

        // Descriptor (0x001D)
        Add(0x001D,
            (0x0000, "DeviceTypeList"),
            (0x0001, "ServerList"),
            (0x0002, "ClientList"),
            (0x0003, "PartsList"),
            (0x0004, "TagList"));

        // PowerSource (0x002F)
        Add(0x002F,
            (0x0000, "Status"),
            (0x0001, "Order"),
            (0x0002, "Description"),
            (0x000B, "BatVoltage"),
            (0x000C, "BatPercentRemaining"),
            (0x000D, "BatTimeRemaining"),
            (0x000E, "BatChargeLevel"),
            (0x000F, "BatReplacementNeeded"),
            (0x0010, "BatReplaceability"),
            (0x0011, "BatPresent"),
            (0x0013, "BatReplacementDescription"),
            (0x0019, "BatQuantity"),
            (0x001A, "BatChargeState"));

        // BasicInformation (0x0039)
        Add(0x0039,
            (0x0001, "VendorName"),
            (0x0002, "VendorID"),
            (0x0003, "ProductName"),
            (0x0005, "NodeLabel"),
            (0x0007, "HardwareVersion"),
            (0x0008, "HardwareVersionString"),
            (0x0009, "SoftwareVersion"),
            (0x000A, "SoftwareVersionString"),
            (0x000F, "SerialNumber"),
            (0x0011, "Reachable"),
            (0x0012, "UniqueID"));

        // Switch (0x003B)
        Add(0x003B,
            (0x0000, "NumberOfPositions"),
            (0x0001, "CurrentPosition"),
            (0x0002, "MultiPressMax"));

        // BooleanState (0x0045)
        Add(0x0045,
            (0x0000, "StateValue"));

        // WindowCovering (0x0102)
        Add(0x0102,
            (0x0000, "Type"),
            (0x0001, "PhysicalClosedLimitLift"),
            (0x0002, "PhysicalClosedLimitTilt"),
            (0x0003, "CurrentPositionLift"),
            (0x0004, "CurrentPositionTilt"),
            (0x0005, "NumberOfActuationsLift"),
            (0x0006, "NumberOfActuationsTilt"),
            (0x0007, "ConfigStatus"),
            (0x0008, "CurrentPositionLiftPercentage"),
            (0x0009, "CurrentPositionTiltPercentage"),
            (0x000A, "OperationalStatus"),
            (0x000B, "TargetPositionLiftPercent100ths"),
            (0x000C, "TargetPositionTiltPercent100ths"),
            (0x000D, "EndProductType"),
            (0x000E, "CurrentPositionLiftPercent100ths"),
            (0x000F, "CurrentPositionTiltPercent100ths"),
            (0x0010, "InstalledOpenLimitLift"),
            (0x0011, "InstalledClosedLimitLift"),
            (0x0012, "InstalledOpenLimitTilt"),
            (0x0013, "InstalledClosedLimitTilt"),
            (0x0017, "Mode"),
            (0x001A, "SafetyStatus"));

        // Thermostat (0x0201)
        Add(0x0201,
            (0x0000, "LocalTemperature"),
            (0x0001, "OutdoorTemperature"),
            (0x0002, "Occupancy"),
            (0x0003, "AbsMinHeatSetpointLimit"),
            (0x0004, "AbsMaxHeatSetpointLimit"),
            (0x0005, "AbsMinCoolSetpointLimit"),
            (0x0006, "AbsMaxCoolSetpointLimit"),
            (0x0007, "PICoolingDemand"),
            (0x0008, "PIHeatingDemand"),
            (0x0009, "HVACSystemTypeConfiguration"),
            (0x0010, "LocalTemperatureCalibration"),
            (0x0011, "OccupiedCoolingSetpoint"),
            (0x0012, "OccupiedHeatingSetpoint"),
            (0x0013, "UnoccupiedCoolingSetpoint"),
            (0x0014, "UnoccupiedHeatingSetpoint"),
            (0x0015, "MinHeatSetpointLimit"),
            (0x0016, "MaxHeatSetpointLimit"),
            (0x0017, "MinCoolSetpointLimit"),
            (0x0018, "MaxCoolSetpointLimit"),
            (0x0019, "MinSetpointDeadBand"),
            (0x001A, "RemoteSensing"),
            (0x001B, "ControlSequenceOfOperation"),
            (0x001C, "SystemMode"),
            (0x001E, "ThermostatRunningMode"),
            (0x0029, "ThermostatRunningState"));

        // FanControl (0x0202)
        Add(0x0202,
            (0x0000, "FanMode"),
            (0x0001, "FanModeSequence"),
            (0x0002, "PercentSetting"),
            (0x0003, "PercentCurrent"),
            (0x0004, "SpeedMax"),
            (0x0005, "SpeedSetting"),
            (0x0006, "SpeedCurrent"),
            (0x0007, "RockSupport"),
            (0x0008, "RockSetting"),
            (0x0009, "WindSupport"),
            (0x000A, "WindSetting"),
            (0x000B, "AirflowDirection"));

        // ColorControl (0x0300)
        Add(0x0300,
            (0x0000, "CurrentHue"),
            (0x0001, "CurrentSaturation"),
            (0x0002, "RemainingTime"),
            (0x0003, "CurrentX"),
            (0x0004, "CurrentY"),
            (0x0005, "DriftCompensation"),
            (0x0006, "CompensationText"),
            (0x0007, "ColorTemperatureMireds"),
            (0x0008, "ColorMode"),
            (0x000F, "Options"),
            (0x0010, "NumberOfPrimaries"),
            (0x4000, "EnhancedCurrentHue"),
            (0x4001, "EnhancedColorMode"),
            (0x4002, "ColorLoopActive"),
            (0x4003, "ColorLoopDirection"),
            (0x4004, "ColorLoopTime"),
            (0x4005, "ColorLoopStartEnhancedHue"),
            (0x4006, "ColorLoopStoredEnhancedHue"),
            (0x400A, "ColorCapabilities"),
            (0x400B, "ColorTempPhysicalMinMireds"),
            (0x400C, "ColorTempPhysicalMaxMireds"),
            (0x400D, "CoupleColorTempToLevelMinMireds"),
            (0x4010, "StartUpColorTemperatureMireds"));

        // IlluminanceMeasurement (0x0400)
        Add(0x0400,
            (0x0000, "MeasuredValue"),
            (0x0001, "MinMeasuredValue"),
            (0x0002, "MaxMeasuredValue"),
            (0x0003, "Tolerance"),
            (0x0004, "LightSensorType"));

        // TemperatureMeasurement (0x0402)
        Add(0x0402,
            (0x0000, "MeasuredValue"),
            (0x0001, "MinMeasuredValue"),
            (0x0002, "MaxMeasuredValue"),
            (0x0003, "Tolerance"));

        // PressureMeasurement (0x0403)
        Add(0x0403,
            (0x0000, "MeasuredValue"),
            (0x0001, "MinMeasuredValue"),
            (0x0002, "MaxMeasuredValue"),
            (0x0003, "Tolerance"),
            (0x0010, "ScaledValue"),
            (0x0011, "MinScaledValue"),
            (0x0012, "MaxScaledValue"),
            (0x0013, "ScaledTolerance"),
            (0x0014, "Scale"));

        // FlowMeasurement (0x0404)
        Add(0x0404,
            (0x0000, "MeasuredValue"),
            (0x0001, "MinMeasuredValue"),
            (0x0002, "MaxMeasuredValue"),
            (0x0003, "Tolerance"));

        // RelativeHumidityMeasurement (0x0405)
        Add(0x0405,
            (0x0000, "MeasuredValue"),
            (0x0001, "MinMeasuredValue"),
            (0x0002, "MaxMeasuredValue"),
            (0x0003, "Tolerance"));

        // OccupancySensing (0x0406)
        Add(0x0406,
            (0x0000, "Occupancy"),
            (0x0001, "OccupancySensorType"),
            (0x0002, "OccupancySensorTypeBitmap"),
            (0x0010, "PIROccupiedToUnoccupiedDelay"),
            (0x0011, "PIRUnoccupiedToOccupiedDelay"),
            (0x0012, "PIRUnoccupiedToOccupiedThreshold"),
            (0x0020, "UltrasonicOccupiedToUnoccupiedDelay"),
            (0x0021, "UltrasonicUnoccupiedToOccupiedDelay"),
            (0x0022, "UltrasonicUnoccupiedToOccupiedThreshold"),
            (0x0030, "PhysicalContactOccupiedToUnoccupiedDelay"),
            (0x0031, "PhysicalContactUnoccupiedToOccupiedDelay"),
            (0x0032, "PhysicalContactUnoccupiedToOccupiedThreshold"));

        // The filled dictionary is handed straight to the _names initializer, and Build keeps no
        // copy, so the table is fixed from this point on.
        return names;
    }

    /// <summary>
    /// The static initializer runs before Find or All first reads _names, so callers never see a
    /// partly built table. Its place at the end of the class does not matter, because it is the
    /// only static field. All returns this same instance typed as IReadOnlyDictionary rather than a
    /// copy.
    /// </summary>
    private static readonly Dictionary<(uint Cluster, uint Attribute), string> _names = Build();
}
