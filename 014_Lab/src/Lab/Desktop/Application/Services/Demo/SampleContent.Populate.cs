/*
 * Builds four simulated devices in memory with all their tags, then seeds them one after another
 * and finally hands over to RunPlantAsync for the rest of the demo setup. Every device and tag is
 * created through CreateDevice and CreateTag before the first awaited call, so no seeding starts
 * until the whole set is assembled. Tag ids are grouped per device in separate blocks: 101–110,
 * 121–127, 141–146 and 161–168, so no two tags share an id.
 */
using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Services.Demo;

/// <summary>
/// First-run content that makes a fresh install functional: four simulated devices with a
/// handful of tags each — DemoController (ProcessValue, Output, Flow, Count, Running, Mode, …),
/// BottlingLine (FillRate, RejectRate, MotorCurrent, Vibration, GoodCount, ConveyorRunning,
/// CapperReady), Utilities (ActivePower, EnergyToday, WaterFlow, AirPressure,
/// AmbientTemperature, Humidity) and HeatTreat (ZoneA/B/C, ChamberPressure, DoorClosed,
/// HeaterOn, CycleSeconds, Recipe). Each device is seeded, then the remaining demo content.
/// </summary>
public sealed partial class SampleContent
{
    /// <summary>
    /// Has no return value; the token is forwarded to each SeedDeviceAsync call and to
    /// RunPlantAsync, and nothing else in this method observes it.
    /// </summary>
    public async Task PopulateAsync(CancellationToken cancellationToken)
    {
        // The device name is followed by a sequence number from 1 to 4 and a value that is 500 for
        // every device except Utilities.
        var controller = CreateDevice("DemoController", 1, 500);
        controller.Tags.Add(CreateTag(
            101, "ProcessValue", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "°C"));
        controller.Tags.Add(CreateTag(
            102, "Output", OpcUaDataType.Double, SimulatedSignalKind.Sine, "%"));
        controller.Tags.Add(CreateTag(
            103, "Flow", OpcUaDataType.Double, SimulatedSignalKind.RandomWalk, "L/min"));
        controller.Tags.Add(CreateTag(
            104, "Count", OpcUaDataType.Int32, SimulatedSignalKind.Counter));
        controller.Tags.Add(CreateTag(
            105, "Running", OpcUaDataType.Boolean, SimulatedSignalKind.ToggleBool));
        // ProcessValue uses the same Ramp kind with no address, whereas Pressure passes its range
        // and period explicitly, here 0 to 10 with period 23.
        controller.Tags.Add(CreateTag(
            106, "Pressure", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "bar",
            address: "/Pressure?min=0&max=10&period=23"));
        controller.Tags.Add(CreateTag(
            107, "Level", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "%",
            address: "/Level?min=0&max=100&period=45"));
        controller.Tags.Add(CreateTag(
            108, "Speed", OpcUaDataType.Double, SimulatedSignalKind.Sine, "rpm"));
        // Of all the tags built here, only Mode and Recipe pass access: ReadAndWrite, and both
        // pair SetpointHold with a default in the address (1 for Mode).
        controller.Tags.Add(CreateTag(
            109, "Mode", OpcUaDataType.Int32, SimulatedSignalKind.SetpointHold,
            address: "/Mode?default=1", access: TagAccessType.ReadAndWrite));
        controller.Tags.Add(CreateTag(
            110, "Status", OpcUaDataType.String, SimulatedSignalKind.EnumString));

        // Starts the second id block at 121, leaving 111–120 unused after the controller's last
        // tag at 110.
        var line = CreateDevice("BottlingLine", 2, 500);
        line.Tags.Add(CreateTag(
            121, "FillRate", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "bottles/min",
            address: "/FillRate?min=240&max=360&period=30"));
        // RejectRate and Vibration are RandomWalk tags that pass only a default of 3 in the
        // address, with no min, max or period.
        line.Tags.Add(CreateTag(
            122, "RejectRate", OpcUaDataType.Double, SimulatedSignalKind.RandomWalk, "%",
            address: "/RejectRate?default=3"));
        line.Tags.Add(CreateTag(
            123, "MotorCurrent", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "A",
            address: "/MotorCurrent?min=8&max=14&period=17"));
        line.Tags.Add(CreateTag(
            124, "Vibration", OpcUaDataType.Double, SimulatedSignalKind.RandomWalk, "mm/s",
            address: "/Vibration?default=3"));
        line.Tags.Add(CreateTag(
            125, "GoodCount", OpcUaDataType.Int32, SimulatedSignalKind.Counter));
        line.Tags.Add(CreateTag(
            126, "ConveyorRunning", OpcUaDataType.Boolean, SimulatedSignalKind.ToggleBool));
        line.Tags.Add(CreateTag(
            127, "CapperReady", OpcUaDataType.Boolean, SimulatedSignalKind.ToggleBool));

        // Utilities is the only device created with 1000 instead of 500 as its third argument.
        var utilities = CreateDevice("Utilities", 3, 1000);
        utilities.Tags.Add(CreateTag(
            141, "ActivePower", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "kW",
            address: "/ActivePower?min=40&max=120&period=60"));
        utilities.Tags.Add(CreateTag(
            142, "EnergyToday", OpcUaDataType.Int32, SimulatedSignalKind.Counter, "kWh"));
        utilities.Tags.Add(CreateTag(
            143, "WaterFlow", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "m³/h",
            address: "/WaterFlow?min=0.5&max=4&period=40"));
        utilities.Tags.Add(CreateTag(
            144, "AirPressure", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "bar",
            address: "/AirPressure?min=5.5&max=7.5&period=25"));
        utilities.Tags.Add(CreateTag(
            145, "AmbientTemperature", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "°C",
            address: "/AmbientTemperature?min=18&max=27&period=90"));
        utilities.Tags.Add(CreateTag(
            146, "Humidity", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "%",
            address: "/Humidity?min=35&max=65&period=70"));

        var heatTreat = CreateDevice("HeatTreat", 4, 500);
        heatTreat.Tags.Add(CreateTag(
            161, "ZoneA", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "°C",
            address: "/ZoneA?min=180&max=240&period=35"));
        heatTreat.Tags.Add(CreateTag(
            162, "ZoneB", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "°C",
            address: "/ZoneB?min=180&max=240&period=35&phase=120"));
        heatTreat.Tags.Add(CreateTag(
            163, "ZoneC", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "°C",
            address: "/ZoneC?min=180&max=240&period=35&phase=240"));
        // This range crosses zero, from -2 to 6, unlike every other ranged tag here, whose min is
        // zero or above.
        heatTreat.Tags.Add(CreateTag(
            164, "ChamberPressure", OpcUaDataType.Double, SimulatedSignalKind.Ramp, "mbar",
            address: "/ChamberPressure?min=-2&max=6&period=20"));
        heatTreat.Tags.Add(CreateTag(
            165, "DoorClosed", OpcUaDataType.Boolean, SimulatedSignalKind.ToggleBool));
        heatTreat.Tags.Add(CreateTag(
            166, "HeaterOn", OpcUaDataType.Boolean, SimulatedSignalKind.ToggleBool));
        heatTreat.Tags.Add(CreateTag(
            167, "CycleSeconds", OpcUaDataType.Int32, SimulatedSignalKind.Counter, "s"));
        // Same pattern as Mode on the controller, but with a default of 2.
        heatTreat.Tags.Add(CreateTag(
            168, "Recipe", OpcUaDataType.Int32, SimulatedSignalKind.SetpointHold,
            address: "/Recipe?default=2", access: TagAccessType.ReadAndWrite));

        // Seeding is sequential in this fixed order, each device awaited before the next one
        // starts, rather than run in parallel.
        await SeedDeviceAsync(controller, cancellationToken);
        await SeedDeviceAsync(line, cancellationToken);
        await SeedDeviceAsync(utilities, cancellationToken);
        await SeedDeviceAsync(heatTreat, cancellationToken);

        // Runs only after all four SeedDeviceAsync calls have completed.
        await RunPlantAsync(cancellationToken);
    }
}
