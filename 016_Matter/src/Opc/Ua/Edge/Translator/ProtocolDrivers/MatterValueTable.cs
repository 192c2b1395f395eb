using System.Collections.Generic;
using System.Linq;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The Matter values a tag can be built from, with the command or attribute write that
/// changes each one that can be changed.
///
/// The value types, ranges and command numbers here are the ones Matter's own cluster
/// definitions give.
/// </summary>
internal static class MatterValueTable
{
    /// <summary>
    /// The On/Off cluster: lamps, outlets and switches.
    /// </summary>
    private const uint OnOff = 0x0006;

    /// <summary>
    /// The Level Control cluster: dimmable lamps and fans.
    /// </summary>
    private const uint LevelControl = 0x0008;

    /// <summary>
    /// The Boolean State cluster: contact sensors, read only.
    /// </summary>
    private const uint BooleanState = 0x0045;

    /// <summary>
    /// The Window Covering cluster: blinds and covers.
    /// </summary>
    private const uint WindowCovering = 0x0102;

    /// <summary>
    /// The Thermostat cluster.
    /// </summary>
    private const uint Thermostat = 0x0201;

    /// <summary>
    /// The Fan Control cluster.
    /// </summary>
    private const uint FanControl = 0x0202;

    /// <summary>
    /// The Color Control cluster: colour lamps.
    /// </summary>
    private const uint ColorControl = 0x0300;

    /// <summary>
    /// The Illuminance Measurement cluster, read only.
    /// </summary>
    private const uint IlluminanceMeasurement = 0x0400;

    /// <summary>
    /// The Temperature Measurement cluster, read only.
    /// </summary>
    private const uint TemperatureMeasurement = 0x0402;

    /// <summary>
    /// The Pressure Measurement cluster, read only.
    /// </summary>
    private const uint PressureMeasurement = 0x0403;

    /// <summary>
    /// The Relative Humidity Measurement cluster, read only.
    /// </summary>
    private const uint RelativeHumidityMeasurement = 0x0405;

    /// <summary>
    /// The Occupancy Sensing cluster, read only.
    /// </summary>
    private const uint OccupancySensing = 0x0406;

    /// <summary>
    /// The Hue and Saturation feature of Color Control.
    /// </summary>
    private const uint HueSaturationFeature = 0x0001;

    /// <summary>
    /// The Color Temperature feature of Color Control.
    /// </summary>
    private const uint ColorTemperatureFeature = 0x0010;

    /// <summary>
    /// Matter's lowest thermostat temperature, -273.15 °C as a whole number of hundredths.
    /// </summary>
    private const long LowestTemperature = -27315;

    /// <summary>
    /// Matter's highest thermostat temperature as a whole number of hundredths.
    /// </summary>
    private const long HighestTemperature = 32767;

    /// <summary>
    /// A hundredth, the denominator of the units Matter reports temperatures and relative
    /// humidity in.
    /// </summary>
    private const double Hundredths = 0.01;

    /// <summary>
    /// A tenth, the denominator atmospheric pressure is reported in.
    /// </summary>
    private const double Tenths = 0.1;

    /// <summary>
    /// The unit temperatures and setpoints carry.
    /// </summary>
    private const string Celsius = "°C";

    /// <summary>
    /// The unit a relative humidity is reported in.
    /// </summary>
    private const string Percent = "%";

    /// <summary>
    /// The unit atmospheric pressure is reported in.
    /// </summary>
    private const string Kilopascal = "kPa";

    /// <summary>
    /// Every value a tag can be built from, in the order of the table.
    /// </summary>
    internal static IReadOnlyList<MatterValueRow> Rows => _rows;

    /// <summary>
    /// The value for an attribute of a cluster — the identifier inside a cluster is the same
    /// whichever endpoint serves it.
    /// </summary>
    internal static MatterValueRow? Find(uint cluster, uint attribute)
    {
        // Returns null for a pair with no row. The endpoint is not part of the key.
        return _byPath.GetValueOrDefault((cluster, attribute));
    }

    /// <summary>
    /// Minimum and Maximum are the raw numbers the device holds, before Scale. Multiplying the raw
    /// number by Scale gives the tagged value: LocalTemperature 2150 times Hundredths is 21.5 °C, a
    /// humidity of 10000 is 100 %, and a pressure of 1013 times Tenths is 101.3 kPa. Any feature
    /// bits a row names are compared against the device's feature map in AppliesTo. A row with no
    /// feature bits applies to every device of its cluster.
    /// </summary>
    private static readonly MatterValueRow[] _rows =
    [
        // On/Off: true sends On (0x01), false sends Off (0x00).
        MatterValueRow.ByOnOffCommands(OnOff, 0, "OnOff", "OnOff", 1, "On", 0, "Off"),

        // Level control: 0 is the lowest level, 254 the highest. MoveToLevelWithOnOff turns the
        // light on as well, where MoveToLevel does not.
        MatterValueRow.ByCommand(LevelControl, 0, "CurrentLevel", "Brightness", MatterValueType.Unsigned8, 0, 254, 4, "MoveToLevelWithOnOff", MatterCommandLayout.ValueWithTransition),

        // Colour. Hue and saturation run from 0 to 254 and need the Hue and Saturation feature.
        MatterValueRow.ByCommand(ColorControl, 0, "CurrentHue", "Hue", MatterValueType.Unsigned8, 0, 254, 0, "MoveToHue", MatterCommandLayout.HueWithTransition, HueSaturationFeature),
        MatterValueRow.ByCommand(ColorControl, 1, "CurrentSaturation", "Saturation", MatterValueType.Unsigned8, 0, 254, 3, "MoveToSaturation", MatterCommandLayout.ValueWithTransition, HueSaturationFeature),

        // 0xFEFF is the highest colour temperature the attribute holds.
        MatterValueRow.ByCommand(ColorControl, 7, "ColorTemperatureMireds", "ColorTemperature", MatterValueType.Unsigned16, 0, 0xFEFF, 10, "MoveToColorTemperature", MatterCommandLayout.ValueWithTransition, ColorTemperatureFeature),

        // Window covering: 0 is open, 10000 hundredths of a per cent is fully closed.
        MatterValueRow.ByCommand(WindowCovering, 14, "CurrentPositionLiftPercent100ths", "LiftPosition", MatterValueType.Unsigned16, 0, 10000, 5, "GoToLiftPercentage", MatterCommandLayout.ValueOnly),

        // Thermostat. A temperature is a whole number of hundredths in Matter, written here in
        // degrees Celsius.
        MatterValueRow.ReadOnly(Thermostat, 0, "LocalTemperature", "RoomTemperature", MatterValueType.Signed16, LowestTemperature, HighestTemperature, Hundredths, Celsius),
        MatterValueRow.ByAttributeWrite(Thermostat, 17, "OccupiedCoolingSetpoint", "CoolingSetpoint", MatterValueType.Signed16, LowestTemperature, HighestTemperature, Hundredths, Celsius),
        MatterValueRow.ByAttributeWrite(Thermostat, 18, "OccupiedHeatingSetpoint", "HeatingSetpoint", MatterValueType.Signed16, LowestTemperature, HighestTemperature, Hundredths, Celsius),

        // Fan.
        MatterValueRow.ByAttributeWrite(FanControl, 0, "FanMode", "FanMode", MatterValueType.Unsigned8, 0, 6),
        MatterValueRow.ByAttributeWrite(FanControl, 2, "PercentSetting", "FanSpeedSetting", MatterValueType.Unsigned8, 0, 100),
        MatterValueRow.ReadOnly(FanControl, 3, "PercentCurrent", "FanSpeed", MatterValueType.Unsigned8, 0, 100),

        // Measurements: read only, with the range and the unit Matter gives them.
        MatterValueRow.ReadOnly(TemperatureMeasurement, 0, "MeasuredValue", "Temperature", MatterValueType.Signed16, LowestTemperature, HighestTemperature, Hundredths, Celsius),
        MatterValueRow.ReadOnly(RelativeHumidityMeasurement, 0, "MeasuredValue", "Humidity", MatterValueType.Unsigned16, 0, 10000, Hundredths, Percent),
        MatterValueRow.ReadOnly(IlluminanceMeasurement, 0, "MeasuredValue", "Illuminance", MatterValueType.Unsigned16, 0, 65534),
        MatterValueRow.ReadOnly(PressureMeasurement, 0, "MeasuredValue", "Pressure", MatterValueType.Signed16, -32767, 32767, Tenths, Kilopascal),

        // Sensed state, read as true or false.
        MatterValueRow.ReadOnly(OccupancySensing, 0, "Occupancy", "Occupancy", MatterValueType.Boolean, 0, 1),
        MatterValueRow.ReadOnly(BooleanState, 0, "StateValue", "State", MatterValueType.Boolean, 0, 1),
    ];

    /// <summary>
    /// This must stay after _rows, because static initializers run in text order. Moved above it,
    /// _rows would still be null and ToDictionary would throw. ToDictionary also throws on a
    /// repeated (cluster, attribute) pair, so each pair may appear only once. MeasuredValue is
    /// attribute 0 on four clusters, and the pairs stay distinct only because the clusters differ.
    /// </summary>
    private static readonly Dictionary<(uint, uint), MatterValueRow> _byPath = _rows.ToDictionary(row => (row.Cluster, row.Attribute));
}
