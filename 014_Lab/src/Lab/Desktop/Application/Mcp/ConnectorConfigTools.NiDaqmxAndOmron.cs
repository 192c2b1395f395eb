/*
 * Turns a device's and a tag's driver settings into the answers and errors of the connector
 * configuration tools, for the NI-DAQmx and Omron drivers. The DAQmx helpers clear the tag fields
 * a measurement ignores, map each DaqmxTagFault to a message and a hint through the Error helper,
 * and build summaries of a device and a tag that are null on any other driver. The Omron part
 * describes the driver's protocols, transports, field ranges, writes and discovery as fixed
 * anonymous objects. ApplyOmronDeviceFields validates an Omron device write and mutates the device
 * only after its checks pass, returning an error object or null.
 */
using System.Globalization;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The application's connector configuration as tools: the serial lines, the devices and
/// their tags of the owned connector.
/// </summary>
public sealed partial class ConnectorConfigTools
{
    #region NI-DAQmx

    /// <summary>
    /// Clears the DAQmx fields that the tag's measurement does not read, so a tag carries no
    /// setting its channel ignores.
    /// </summary>
    private static void ClearUnreadDaqmxFields(Tag tag, DaqmxMeasurement measurement)
    {
        // Minimum and maximum are kept only for measurements that DaqmxMeasurements reports as
        // having a range. Each group below is cleared independently, so one measurement can keep
        // several groups.
        if (!DaqmxMeasurements.HasRange(measurement))
        {
            tag.DaqmxMinimum = null;
            tag.DaqmxMaximum = null;
        }

        // The terminal configuration is cleared unless the measurement reads one.
        if (!DaqmxMeasurements.HasTerminalConfiguration(measurement)) tag.DaqmxTerminal = null;

        // The shunt kind and its resistance belong to current input alone, so every other
        // measurement drops both.
        if (measurement != DaqmxMeasurement.CurrentInput)
        {
            tag.DaqmxShunt = null;
            tag.DaqmxShuntOhms = null;
        }

        // The thermocouple type and both cold-junction fields belong to Thermocouple alone.
        if (measurement != DaqmxMeasurement.Thermocouple)
        {
            tag.DaqmxThermocouple = null;
            tag.DaqmxCjcSource = null;
            tag.DaqmxCjcTemperature = null;
        }

        // The edge, count direction, initial count and counter terminal belong to EdgeCount alone,
        // so any other measurement leaves all four null.
        if (measurement != DaqmxMeasurement.EdgeCount)
        {
            tag.DaqmxEdge = null;
            tag.DaqmxCountDirection = null;
            tag.DaqmxInitialCount = null;
            tag.DaqmxCounterTerminal = null;
        }
    }

    /// <summary>The wire error a rejected DAQmx tag gets, naming the measurement's channel kind.</summary>
    private static object DaqmxTagFaultError(Device owner, Tag tag,
        DaqmxTagFault fault)
    {
        // A tag with no measurement set falls back to the enum's zero-valued member, so the
        // messages always name some measurement rather than printing an empty value.
        var measurement = tag.DaqmxMeasurement ?? default;

        // Each listed fault gets its own message and hint. The discard arm takes every fault not
        // listed and words it as an address naming a device other than the owner.
        return fault switch
        {
            DaqmxTagFault.ChannelRequired => Error(
                "An NiDaqmx tag needs its physical channel.",
                "Pass address as the channel, e.g. ai0, port0/line3, ao0 or ctr0 (or written whole, e.g. Dev1/ai0)."),
            DaqmxTagFault.AnalogInputChannelRequired => Error(
                $"'{tag.Address}' is not an analog input channel, which a {measurement} tag reads.",
                "Pass an analog input channel such as ai0, or the daqmxMeasurement of the channel."),
            DaqmxTagFault.AnalogOutputChannelRequired => Error(
                $"'{tag.Address}' is not an analog output channel, which a VoltageOutput tag drives.",
                "Pass an analog output channel such as ao0."),
            DaqmxTagFault.DigitalLineChannelRequired => Error(
                $"'{tag.Address}' is not a digital line, which a {measurement} tag reads or drives.",
                "Pass a line as port and line, e.g. port0/line3."),
            DaqmxTagFault.CounterChannelRequired => Error(
                $"'{tag.Address}' is not a counter, which an EdgeCount tag reads.",
                "Pass a counter such as ctr0, or _ctr0 on a cDAQ chassis (the chassis is the device, e.g. cDAQ1)."),
            DaqmxTagFault.CounterTerminalRequired => Error(
                $"'{tag.Address}' is a counter of a cDAQ chassis, which has no input terminal of its own; NI-DAQmx refuses to start it without one.",
                "Pass daqmxCounterTerminal, the terminal its pulses arrive on, e.g. /cDAQ1Mod2/PFI0 (a digital line of a module) or PFI0 (the chassis's own)."),
            DaqmxTagFault.CounterTerminalInvalid => Error(
                $"'{tag.DaqmxCounterTerminal}' is not a terminal name NI-DAQmx reads.",
                "Pass the terminal as NI-DAQmx names it, e.g. /Dev1/PFI8, with no space or comma; '' for the counter's own input."),
            DaqmxTagFault.RangeInvalid => Error(
                string.Create(CultureInfo.InvariantCulture,
                    $"The range {tag.DaqmxMinimum} to {tag.DaqmxMaximum} is not a range."),
                "Pass daqmxMinimum below daqmxMaximum, both finite numbers in the measurement's unit (V, mA or °C)."),
            DaqmxTagFault.ShuntResistanceInvalid => Error(
                "An External shunt needs its resistance above 0 ohms.",
                "Pass daqmxShuntOhms, e.g. 249, or daqmxShunt Default."),
            DaqmxTagFault.CjcTemperatureInvalid => Error(
                "A ConstantValue cold junction needs a temperature in °C above absolute zero.",
                "Pass daqmxCjcTemperature, e.g. 25, or daqmxCjcSource BuiltIn."),
            DaqmxTagFault.InitialCountOutOfRange => Error(
                $"daqmxInitialCount {tag.DaqmxInitialCount} is outside what a 32-bit counter holds.",
                $"Pass 0 to {uint.MaxValue}."),
            DaqmxTagFault.TypeNotOfMeasurement => Error(
                $"A {measurement} tag cannot be read as {tag.OpcUaType}.",
                $"Pass opcUaType as one of: {string.Join(", ", DaqmxMeasurements.ValueTypesOf(measurement))}, or omit it."),
            DaqmxTagFault.AccessNotOfMeasurement => Error(
                $"A {measurement} tag cannot be {tag.AccessType}.",
                $"Pass accessType as one of: {string.Join(", ", DaqmxMeasurements.AccessTypesOf(measurement))}, or omit it."),
            _ => Error(
                $"'{tag.Address}' names another device than {DaqmxEndpoint.Name(owner.DaqmxDeviceName)}.",
                $"Pass the channel of this device."),
        };
    }

    /// <summary>
    /// The NI-DAQmx identity of a device: its device name, product type and whether the
    /// driver is installed; null on another driver.
    /// </summary>
    private static object? DaqmxDeviceSummary(Device device, string? productType,
        bool? installed)
        => device.DriverKind == DriverKind.NiDaqmx
            ? new
            {
                chassisName = device.DaqmxDeviceName,
                productType,
                driverInstalled = installed,
            }
            : null;

    /// <summary>The channel and readings a DAQmx tag carries, or null on another driver.</summary>
    private static object? DaqmxTagSummary(Device device, Tag tag)
    {
        // Non-DAQmx devices get null, so a caller can attach the summary unconditionally and the
        // field comes out empty.
        if (device.DriverKind != DriverKind.NiDaqmx) return null;

        // The channel, measurement, range and counter terminal come from the address resolved for
        // this device and tag, not from the raw tag fields, so the summary shows what the driver
        // will actually open.
        var resolved = DaqmxChannelAddress.For(device, tag);
        var channel = resolved.PhysicalChannel;
        var measurement = resolved.Measurement.ToString();
        // The bounds are reported only for measurements that have a range. Any other measurement
        // shows null even if the resolved address holds values.
        var minimum = DaqmxMeasurements.HasRange(resolved.Measurement) ? resolved.Minimum : (double?)null;
        var maximum = DaqmxMeasurements.HasRange(resolved.Measurement) ? resolved.Maximum : (double?)null;
        // The enum settings go out as their names through ToString, and an unset field stays null
        // through the null-conditional operator.
        var terminal = tag.DaqmxTerminal?.ToString();
        var thermocouple = tag.DaqmxThermocouple?.ToString();
        var cjcSource = tag.DaqmxCjcSource?.ToString();
        var cjcTemperature = tag.DaqmxCjcTemperature;
        var shunt = tag.DaqmxShunt?.ToString();
        var shuntOhms = tag.DaqmxShuntOhms;
        var edge = tag.DaqmxEdge?.ToString();
        var countDirection = tag.DaqmxCountDirection?.ToString();
        var initialCount = tag.DaqmxInitialCount;

        // The counter terminal is the resolved one, unlike the other DAQmx fields, which are
        // copied from the tag as stored.
        return new
        {
            physicalChannel = channel,
            daqmxMeasurement = measurement,
            daqmxMinimum = minimum,
            daqmxMaximum = maximum,
            daqmxTerminal = terminal,
            daqmxThermocouple = thermocouple,
            daqmxCjcSource = cjcSource,
            daqmxCjcTemperature = cjcTemperature,
            daqmxShunt = shunt,
            daqmxShuntOhms = shuntOhms,
            daqmxEdge = edge,
            daqmxCountDirection = countDirection,
            daqmxInitialCount = initialCount,
            daqmxCounterTerminal = resolved.CounterTerminal,
        };
    }

    #endregion

    #region Omron (FINS)

    /// <summary>
    /// What Omron offers a writer: its protocols with their address syntax and value types, the
    /// FINS transports, the ranges of the device fields, how writes travel and what discovery finds.
    /// </summary>
    private static object OmronCapabilities()
    {
        // The value types FINS addresses can hold go out as their enum names, e.g. "Int16" or
        // "Boolean".
        var readable = OmronFinsAddress.AllValueTypes.Select(type => type.ToString()).ToArray();

        return new
        {
            protocols = new object[]
            {
                new
                {
                    // Protocol names come from the OmronProtocol members, so renaming a member
                    // changes the text a caller reads here.
                    protocol = OmronProtocol.Fins.ToString(),
                    offered = true,
                    device = "CJ1, CJ2, CS1, CP1 and the other CJ, CS and CP controllers with an Ethernet port or unit, and an NJ/NX controller in CJ memory mode (memory used for CJ-series units); over Host Link, CP1E, CP1L, CP1H, CJ and CS controllers on their serial port (RS-232C, or RS-485/RS-422A through an option board or a converter). Controllers that speak only C-mode Host Link (CPM1, CPM2, CQM1, C200HS) are not read",
                    transports = "FINS over UDP (the default) or TCP, port 9600, or over Host Link on a serial line of the driver",
                    deviceFields = new[]
                    {
                        "host", "port", "finsTransport", "finsNetwork", "finsNode", "finsUnit",
                        "finsSourceNode", "finsResponseTimeoutMs"
                    },
                    hostLinkDeviceFields = new[]
                    {
                        "finsTransport", "serialLineId", "unitId", "finsResponseTimeoutMs"
                    },
                    address = "memoryAddress",
                    addressSyntax =
                        $"FINS memory address: the area letters, the word in decimal and, for one bit, a dot and the bit 00-15. " +
                        $"CIO0-{OmronFinsAddress.LastWordOf(OmronMemoryArea.Cio)} (CIO100, CIO100.05; a bare number is CIO: 100.05), " +
                        $"W0-{OmronFinsAddress.LastWordOf(OmronMemoryArea.Work)} (W0, W0.01), H0-{OmronFinsAddress.LastWordOf(OmronMemoryArea.Holding)}, " +
                        $"A0-{OmronFinsAddress.LastWordOf(OmronMemoryArea.Auxiliary)}, D0-{OmronFinsAddress.LastWordOf(OmronMemoryArea.DataMemory)} " +
                        $"(DM100 reads as D100), " +
                        $"and E<bank>_<word> for the extended data memory, the bank in hexadecimal 0-18 (E0_100, EA_0, E10_5). " +
                        $"A bit address is a Boolean. A word is an Int16 or a UInt16 (one word), an Int32, a UInt32 or a Float (two words, the low word at the address, as Omron keeps a double word), or a String (two characters " +
                        "to a word, high byte first; wireQuantity is its length in characters, 1-1998, " +
                        "1-534 over Host Link, " +
                        "default 16). opcUaType must be one the address holds; omitted, a bit " +
                        "takes Boolean and a word Int16. Timers and counters are not read: their present value is BCD or binary as the PLC is set up. A word or a bank the PLC does not hold is the PLC's answer, an end code on the first read.",
                    valueTypes = readable,
                    tagsDiscovered = false
                },
                new
                {
                    protocol = OmronProtocol.NjNx.ToString(),
                    offered = false,
                    device = "NJ, NX and NY controllers (NJ501, NJ301, NJ101, NX1P2, NX102, NX502, NX701, NY5)",
                    transports =
                        "EtherNet/IP (CIP) on its fixed port 44818; the CIP route 1,0, or 18,<the controller's IPv4 address> when that is the one it answers",
                    deviceFields = new[] { "host" },
                    address = "variableName",
                    addressSyntax =
                        "The name of a global variable the controller publishes to the network (Network Publish set to Publish Only, Input or Output in Sysmac Studio), e.g. Level, Motor.Speed or Temps[3]: " +
                        "ASCII letters, digits and underscores, not starting with a digit, a member after a dot, an index in brackets (a name in another script cannot be sent). " +
                        "The controller lists its variables in a way this driver does not read, so tags are typed. String, WORD and DWORD variables are not offered: read a WORD or a DWORD as a UInt16 or a UInt32 variable.",
                    valueTypes = OmronTagAddress.NjNxValueTypes.Select(type => type.ToString()).ToArray(),
                    tagsDiscovered = false
                }
            },
            transports = new object[]
            {
                new
                {
                    // Transport names here are literals, not FinsTransport.ToString(), so they do
                    // not follow a renamed member of that enum.
                    transport = "Udp",
                    isDefault = true,
                    description = "One datagram per request on port 9600, answered to the port it left from (the dynamic address conversion Omron's Ethernet ports use by default). A unit set to the static conversion answers port 9600 instead: read it over TCP."
                },
                new
                {
                    transport = "Tcp",
                    isDefault = false,
                    description = "One FINS/TCP connection on port 9600, opened with the node address handshake in which the PLC assigns this station's FINS node; finsSourceNode does not apply."
                },
                new
                {
                    transport = "HostLink",
                    isDefault = false,
                    description = "FINS in a Host Link frame on a serial line created with serial_line_upsert driver=Omron (the PLC's port in Host Link mode, its factory setting 9600 baud and 7E2), to the PLC's Host Link unit number (unitId, 0-31, as set in its PLC Setup); one request and its answer at a time on the line. The request goes to the CPU unit of that PLC, so host, port, finsNetwork, finsNode, finsUnit and finsSourceNode do not apply. Chosen at creation (or inferred there from serialLineId); a device never moves between a serial line and the network."
                }
            },
            unitId = new
            {
                field = "unitId",
                minimum = 0,
                maximum = 31,
                @default = "the first number free on the line",
                meaning = "The PLC's Host Link unit number on its serial bus, as set in its PLC Setup (0 for a PLC alone on an RS-232C cable); unique on its line."
            },
            finsNetwork = new
            {
                minimum = 0,
                maximum = 127,
                @default = 0,
                meaning = "DNA: the PLC's FINS network, 0 for the network this station is on; another one is reached through the PLCs' routing tables."
            },
            finsNode = new
            {
                minimum = 0,
                maximum = 254,
                @default = 0,
                meaning = "DA1: the PLC's FINS node. 0 = automatic: the last number of the PLC's IPv4 address over UDP, the node the PLC announces in the handshake over TCP."
            },
            finsUnit = new
            {
                minimum = 0,
                maximum = 255,
                @default = 0,
                meaning = "DA2: the unit inside the PLC, 0 for the CPU unit (16-31 for a CPU bus unit)."
            },
            finsSourceNode = new
            {
                minimum = 0,
                maximum = 254,
                @default = 0,
                meaning = "SA1, UDP only: this station's FINS node. 0 = automatic: the last number of this station's IPv4 address on the network it reaches the PLC through."
            },
            finsResponseTimeoutMs = new
            {
                minimum = 100,
                maximum = 60000,
                @default = 2000,
                meaning = "How long a FINS request waits for its answer."
            },
            writes = "Through the device's write queue. A FINS end code that refuses comes back as refused with the code and its meaning (e.g. 'end code 0x2101 (read-only)'); no answer within finsResponseTimeoutMs, or a relay's response timeout (0x0205), is no response. Over Host Link a frame the PLC takes as damaged comes back with a Host Link end code (e.g. '13 (FCS error)') and the device reconnects. An NJ/NX variable is written by name, a BOOL as its own bit.",
            discovery = "device_discover driver=Omron broadcasts the EtherNet/IP identity request and offers every NJ, NX and NY controller that answers, read by tag name; with target = one PLC's address (optionally host:port), it also asks that PLC for its model over FINS/UDP (Controller Data Read 0501) and offers it as a FINS device when it answers. A serial line is not scanned: create each Host Link device by its unit number. No tags are found: they are typed."
        };
    }

    /// <summary>What creating an Omron serial line takes.</summary>
    private static object OmronSerialLineCapabilities()
    {
        // A fixed description of Omron serial lines. Its defaults, 9600 baud and 7E2, match the
        // Host Link transport described in OmronCapabilities.
        return new
        {
            offered = false,
            driverValue = "finsTransport HostLink",
            lineField = "serialLineId",
            lineTools = new[] { "serial_line_list", "serial_line_upsert", "serial_line_delete" },
            createWith = "serial_line_upsert driver=Omron",
            lineFields = new[] { "name", "enabled", "serialPort", "baudRate", "serialFormat" },
            required = new[] { "serialPort", "baudRate", "serialFormat" },
            linesOffered = true,
            lineSettingFields = new[] { "mode", "responseTimeoutMs", "minimumTransactionIntervalMs" },
            defaults = new { baudRate = 9600, serialFormat = "7E2" },
            sharing =
                "Up to 32 PLCs share the line (RS-485 or RS-422A), " +
                "each by its Host Link unit number (unitId 0-31), " +
                "one request and its answer at a time; each device keeps its own finsResponseTimeoutMs.",
            cascade = "cascadeDevices=true"
        };
    }

    /// <summary>
    /// Applies the Omron fields a device write carried, returning the error for a value the
    /// driver would refuse, or null once applied. A field the call omitted keeps the device's
    /// value; a Host Link device keeps its finsTransport HostLink.
    /// </summary>
    private static object? ApplyOmronDeviceFields(Device target, bool created, int? port, int? unitId,
        string? omronProtocol, string? finsTransport,
        int? finsNetwork, int? finsNode, int? finsUnit,
        int? finsSourceNode, int? finsResponseTimeoutMs)
    {
        // gaveFins is true when the call passed any FINS-only field, e.g. just finsNode = 3. Port
        // and unitId are left out because they also have a meaning beyond FINS.
        var gaveFins = finsTransport != null || finsNetwork.HasValue || finsNode.HasValue
                       || finsUnit.HasValue || finsSourceNode.HasValue
                       || finsResponseTimeoutMs.HasValue;

        // On any other driver the device is never touched. The call fails only if it carried
        // omronProtocol or a fins* field, and otherwise succeeds with null.
        if (target.DriverKind != DriverKind.Omron)
        {
            return omronProtocol != null || gaveFins
                ? Error("omronProtocol and the fins* fields apply only to Omron devices.",
                    "Remove them or pass driver 'Omron'.")
                : null;
        }

        // The device's own values stand where the call omitted a field.
        var protocol = target.OmronProtocol;

        // protocol starts as the device's value and is overwritten through the out parameter only
        // when the call passed one. An unparsable name returns before anything is written.
        if (omronProtocol != null
            && !OmronEndpoint.TryParseProtocol(omronProtocol, out protocol))
        {
            return Error($"Unknown Omron protocol '{omronProtocol}'.",
                "Pass Fins (memory areas of CJ, CS and CP controllers) or NjNx (NJ/NX variables by name). See driver_capabilities omron.");
        }

        // The transport starts as the device's own and is replaced only by a parsed finsTransport,
        // as with the protocol above.
        var transport = target.FinsTransport;

        if (finsTransport != null && !OmronEndpoint.TryParseTransport(finsTransport, out transport))
        {
            return Error($"Unknown FINS transport '{finsTransport}'.",
                "Pass Udp or Tcp, or HostLink with serialLineId for a PLC on a serial line.");
        }

        // Everything from here on branches on the transport after the call's value is applied, not
        // on the device's stored transport.
        var hostLink = transport == FinsTransport.HostLink;

        // A device never moves between a serial line and the network: the binding is its
        // connection, chosen at creation.
        if (!created && hostLink != (target.FinsTransport == FinsTransport.HostLink))
        {
            // Only an existing device is held to its binding. A device being created may take
            // either Host Link or the network, and the message names whichever binding the device
            // has now.
            return Error(
                $"Device '{target.Name}' is a {(target.FinsTransport == FinsTransport.HostLink ? "serial line" : "network")} PLC; it cannot move between a serial line and the network.",
                "Keep its finsTransport, or delete it and create the device again where it is wired.");
        }

        if (hostLink)
        {
            // The protocol checked may be the device's stored one. An NjNx device given
            // finsTransport HostLink is refused, since NJ/NX names travel only over EtherNet/IP.
            if (protocol == OmronProtocol.NjNx)
            {
                return Error(
                    "An Omron device on a serial line is read over FINS: NJ/NX variables by name travel over EtherNet/IP only.",
                    "Omit omronProtocol, or create an NjNx device with a host.");
            }

            // Over Host Link only finsTransport and finsResponseTimeoutMs may be passed. Any of
            // these four network-addressing fields is refused, even a 0.
            if (finsNetwork.HasValue || finsNode.HasValue || finsUnit.HasValue || finsSourceNode.HasValue)
            {
                return Error(
                    "finsNetwork, finsNode, finsUnit and finsSourceNode do not apply over Host Link: the request goes to the CPU unit of the PLC the bus addresses by its unit number.",
                    "Remove them, and pass the PLC's Host Link unit number as unitId (0-31).");
            }

            // An omitted timeout is checked as the device's current one, so an out-of-range stored
            // value is still caught here.
            var timeoutMs = finsResponseTimeoutMs ?? target.FinsResponseTimeoutMs;
            // The unit checked is the passed unitId, or 0 on creation, or otherwise the device's
            // current UnitId. For example, a new device with no unitId is checked as unit 0.
            var unit = unitId ?? (created ? 0 : target.UnitId);

            // CheckHostLink reports a fault for the timeout or the unit. Any result other than
            // these two faults counts as a pass and leaves the error null.
            var hostLinkError = OmronEndpoint.CheckHostLink(unit, timeoutMs) switch
            {
                OmronDeviceFault.ResponseTimeoutOutOfRange => Error(
                    $"finsResponseTimeoutMs {timeoutMs} is outside 100-60000.",
                    "Pass a value from 100 through 60000 ms; default 2000."),
                OmronDeviceFault.HostLinkUnitOutOfRange => Error(
                    $"unitId {unit} is outside 0-31, the Host Link unit numbers.",
                    "Pass the unit number set in the PLC's PLC Setup for its serial port, 0-31."),
                _ => null,
            };

            // Nothing has been written to the device up to this point, so a rejected Host Link
            // call leaves it as it was.
            if (hostLinkError != null) return hostLinkError;

            // A Host Link device is always stored as FINS over HostLink. Its network, node, unit
            // and source-node fields are left untouched.
            target.OmronProtocol = OmronProtocol.Fins;
            target.FinsTransport = FinsTransport.HostLink;
            target.FinsResponseTimeoutMs = timeoutMs;

            // UnitId is written only when the call passed unitId. The cast to byte is within range
            // because the unit has already passed the 0-31 check.
            if (unitId.HasValue) target.UnitId = (byte)unitId.Value;
            return null;
        }

        // From here on the device is on the network. An NjNx device reads variables by name, so
        // FINS settings and a port have no meaning for it.
        if (protocol == OmronProtocol.NjNx)
        {
            // This also refuses a bare finsTransport, since that field counts toward gaveFins.
            if (gaveFins)
            {
                return Error("The fins* fields apply only to an Omron device read over FINS.",
                    "Remove them, or pass omronProtocol 'Fins'.");
            }

            // A null or zero port passes, and any positive port is refused, e.g. 44818, though
            // that is EtherNet/IP's own port.
            if (port is > 0)
            {
                return Error("An Omron device read by tag name has no port to set: EtherNet/IP answers on its fixed port.",
                    "Omit port, or pass omronProtocol 'Fins' for FINS on port 9600.");
            }
        }

        // Over TCP a finsSourceNode of 0 is accepted, because it equals the value TCP stores. Any
        // positive node is refused.
        if (transport == FinsTransport.Tcp && finsSourceNode is > 0)
        {
            return Error("finsSourceNode applies only over UDP: over TCP the PLC assigns this station's node in the handshake.",
                "Remove it, or pass finsTransport 'Udp'.");
        }

        // Each omitted FINS field keeps the device's value. For an NjNx device all of these are
        // the device's own values, because any passed ones were refused above.
        var network = finsNetwork ?? target.FinsNetwork;
        var node = finsNode ?? target.FinsNode;
        var unitInPlc = finsUnit ?? target.FinsUnit;

        // Over TCP the PLC assigns this station's node, so it stays 0.
        var sourceNode = transport == FinsTransport.Tcp
            ? 0
            : finsSourceNode ?? target.FinsSourceNode;

        // The timeout takes the same fallback to the device's value as the other omitted fields.
        var timeout = finsResponseTimeoutMs ?? target.FinsResponseTimeoutMs;

        // Ranges are checked only for FINS devices. An NjNx device writes back its own FINS values
        // unchecked.
        if (protocol == OmronProtocol.Fins)
        {
            // The switch has no default, so any result not listed falls through to the writes
            // below. For example, finsNetwork 128 stops at the network case and nothing is
            // written.
            switch (OmronEndpoint.Check(network, node, unitInPlc,
                        sourceNode, timeout))
            {
                case OmronDeviceFault.NetworkOutOfRange:
                    return Error($"finsNetwork {network} is outside 0-127.",
                        "Pass 0 for the network this station is on, or the PLC's FINS network as its routing tables name it.");
                case OmronDeviceFault.NodeOutOfRange:
                    return Error($"finsNode {node} is outside 0-254.",
                        "Pass the PLC's FINS node, 1-254, or 0 for automatic.");
                case OmronDeviceFault.UnitOutOfRange:
                    return Error($"finsUnit {unitInPlc} is outside 0-255.",
                        "Pass 0 for the CPU unit.");
                case OmronDeviceFault.SourceNodeOutOfRange:
                    return Error($"finsSourceNode {sourceNode} is outside 0-254.",
                        "Pass this station's FINS node, 1-254, or 0 for automatic.");
                case OmronDeviceFault.ResponseTimeoutOutOfRange:
                    return Error($"finsResponseTimeoutMs {timeout} is outside 100-60000.",
                        "Pass a value from 100 through 60000 ms; default 2000.");
            }
        }

        // The writes come only after every check has passed, so a refused network call leaves the
        // device unchanged.
        target.OmronProtocol = protocol;
        target.FinsTransport = transport;
        target.FinsNetwork = network;
        target.FinsNode = node;
        target.FinsUnit = unitInPlc;
        // The source node is stored only for UDP, and every other transport stores 0, which
        // matches the zero already chosen for TCP.
        target.FinsSourceNode = transport == FinsTransport.Udp ? sourceNode : 0;
        target.FinsResponseTimeoutMs = timeout;
        return null;
    }

    #endregion
}
