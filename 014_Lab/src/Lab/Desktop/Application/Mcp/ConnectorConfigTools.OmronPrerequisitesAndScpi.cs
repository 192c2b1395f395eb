/*
 * Checks and applies per-driver fields for the connector configuration tools, and builds the
 * capability and prerequisite answers they return. For FINS and NjNx tags, a refusal check settles
 * the tag's address, value type and string length against the device's protocol; a device summary
 * reports that driver's protocol and route. A prerequisite lookup runs under a time limit and
 * feeds per-driver capability answers. For SCPI, one method returns the driver's vocabulary, and
 * the device-field and tag-field methods write their fields onto the entity and then run the
 * domain checks. Refusals come back as objects built by Error; null means the input was accepted.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
    /// <summary>
    /// Checks an Omron tag's fields against its device's protocol: the address must be one the
    /// protocol reads, the opcUaType one that address can be read as (where omitted, the stored
    /// type, a FINS address's natural type or a default stands), eipPath is refused, and
    /// wireQuantity applies only as the length of a FINS String. Null when the fields are
    /// accepted, else the refusal.
    /// </summary>
    private static object? OmronTagRefusal(
        Device target,
        Tag? existing,
        string? address,
        OpcUaDataType? requestedType,
        int? wireQuantity,
        int? eipPath,
        out OpcUaDataType omronType)
    {
        // An out parameter must be assigned before any return, so every early refusal leaves Float
        // here; callers should read omronType only when the result is null.
        omronType = OpcUaDataType.Float;
        OmronProtocol protocol = target.OmronProtocol;
        // The candidate is the trimmed new address, else the stored one, else empty. An empty
        // candidate skips the address check and reaches the type rules with no address at all.
        string candidate = address?.Trim() ?? existing?.Address ?? string.Empty;
        // The address is checked first because the allowed types on the next steps are derived
        // from it, and an unreadable address would make them meaningless.
        if (candidate.Length > 0 && !OmronTagAddress.IsAccepted(protocol, candidate))
        {
            return OmronAddressRefusal(candidate, protocol);
        }

        // Only a positive eipPath is refused; null or 0 passes silently. The hint differs by
        // protocol, because NjNx names members and elements while FINS names word and bit.
        if (eipPath is > 0)
        {
            return Error(
                "An Omron tag carries no offset.",
                protocol == OmronProtocol.NjNx
                    ? "Omit eipPath: name the member or the element itself, e.g. Motor.Speed or Temps[3]."
                    : "Omit eipPath: the memory address names its word and bit itself, e.g. D100 or W0.01.");
        }

        // Allowed types depend on both protocol and address, so a bit address and a word address
        // can accept different types.
        IReadOnlyList<OpcUaDataType> allowed = OmronTagAddress.ValueTypesAt(protocol, candidate);
        // The parse is only attempted under FINS, so fins stays null for NjNx. The later messages
        // and the fallback type use this to tell the two protocols apart.
        OmronFinsAddress? fins = protocol == OmronProtocol.Fins && OmronFinsAddress.TryParse(candidate, out OmronFinsAddress parsed)
            ? parsed
            : null;
        // The chosen type is the requested one, else the stored type if the address still allows
        // it, else the FINS address's natural type, else Float if allowed, else the first allowed
        // type. For example, with no request, a stored Int32 and an address allowing Float and
        // Int32, the result is Int32. If the same tag moves to an address allowing only Boolean,
        // and it is not FINS, the result is Boolean.
        omronType = requestedType ?? (existing?.OpcUaType is { } stored && allowed.Contains(stored)
            ? stored
            : fins?.NaturalType ?? (allowed.Contains(OpcUaDataType.Float) ? OpcUaDataType.Float : allowed[0]));
        // Only an explicit request can fail here, because every fallback above is taken from the
        // allowed list or from the address's natural type.
        if (!allowed.Contains(omronType))
        {
            return Error(
                fins is { }
                    ? $"The memory address {fins.Canonical} cannot be read as {omronType}."
                    : $"An Omron {protocol} tag cannot be read as {omronType}.",
                "Pass opcUaType as one of: " + string.Join(", ", allowed)
                + (fins is { } memory ? $", or omit it to take {memory.NaturalType}." : "."));
        }

        // A wireQuantity of zero or below is ignored like an omitted one. A positive value is
        // legal only as the character count of a FINS String.
        if (wireQuantity is > 0)
        {
            if (protocol != OmronProtocol.Fins || omronType != OpcUaDataType.String)
            {
                return Error(
                    "wireQuantity applies to an Omron tag only as the length of a FINS String.",
                    "Omit it: every other type spans the words its type says.");
            }

            // The character limit depends on the device's FINS transport, so the same tag can pass
            // on one transport and be refused on another.
            int limit = OmronFinsAddress.MaxStringCharactersOver(target.FinsTransport);
            // A length of exactly limit passes; limit + 1 is refused, and the message names the
            // transport.
            if (wireQuantity > limit)
            {
                return Error(
                    target.FinsTransport == FinsTransport.Udp
                        ? $"wireQuantity {wireQuantity} is longer than a Host Link frame carries."
                        : $"wireQuantity {wireQuantity} is longer than a FINS read carries.",
                    $"Pass 1-{limit} characters, two to a word.");
            }
        }

        // Reaching here means address, offset, type and length were all accepted, and omronType
        // holds the type to store.
        return null;
    }

    /// <summary>The refusal for an address the tag's protocol does not read, naming what is wrong with it.</summary>
    private static object? OmronAddressRefusal(string address, OmronProtocol protocol)
    {
        // NjNx addresses are variable names, so one message covers every bad form. FINS addresses
        // get a message for the specific fault below.
        if (protocol == OmronProtocol.NjNx)
        {
            return Error(
                "'" + address + "' is not a variable name.",
                "Write the name of a variable the controller publishes in ASCII letters, digits and underscores, " +
                "not starting with a digit, a member after a dot and an index in brackets, e.g. Level, Motor.Speed or Temps[3]. " +
                "A name in another script cannot be sent by the EtherNet/IP library.");
        }

        // Check classifies the fault, and its parsed result is discarded because only the fault
        // kind shapes the message. Any fault not matched here, including an unreadable address,
        // falls to the generic form hint.
        return OmronFinsAddress.Check(address, out _) switch
        {
            OmronFinsAddressFault.WordOutOfRange => Error(
                "'" + address + "' is past the last word of its area on any CJ, CS or CP controller.",
                $"The areas end at CIO{OmronFinsAddress.LastWordOf(OmronMemoryArea.Cio)}, W{OmronFinsAddress.LastWordOf(OmronMemoryArea.Work)}, " +
                    $"H{OmronFinsAddress.LastWordOf(OmronMemoryArea.Holding)}, A{OmronFinsAddress.LastWordOf(OmronMemoryArea.Auxiliary)} " +
                    $"and D{OmronFinsAddress.LastWordOf(OmronMemoryArea.DataMemory)} (each extended memory bank as D)."),
            OmronFinsAddressFault.BitOutOfRange => Error(
                $"'{address}' names a bit past 15.",
                "A word holds bits 00 to 15, e.g. W0.01 or D100.15."),
            OmronFinsAddressFault.BankOutOfRange => Error(
                "'" + address + "' names an extended memory bank past 18 (hexadecimal).",
                "Banks are 0 to 18 in hexadecimal, e.g. E0_100 or E18_0; a bank a smaller controller lacks is its own answer."),
            _ => Error(
                "'" + address + "' is not a FINS memory address.",
                "Write the area, the word and, for one bit, a dot and the bit: D100, W0.01, CIO100.05, H10, A100 or E0_100."),
        };
    }

    /// <summary>
    /// What an Omron device carries beyond the fields its every driver has: the protocol, and for
    /// FINS the transport with its route; null for any other driver.
    /// </summary>
    private static object? OmronSummary(Device device)
    {
        // Devices of any other driver get null, so the caller can omit the section for them.
        if (device.DriverKind != DriverKind.Omron)
        {
            return null;
        }

        // NjNx reports no FINS route. FINS reports the server unit and timeout for Udp, and
        // network, node, unit and source node for other transports.
        return device.OmronProtocol == OmronProtocol.NjNx
            ? new { protocol = "NjNx", fins = (object?)null }
            : new
            {
                protocol = "Fins",
                fins = device.FinsTransport == FinsTransport.Udp
                    ? (object)new
                    {
                        // The transport is reported by enum name, so renaming a FinsTransport
                        // member changes this answer.
                        transport = device.FinsTransport.ToString(),
                        serverUnit = device.UnitId,
                        responseTimeoutMs = device.FinsResponseTimeoutMs,
                    }
                    : new
                    {
                        transport = device.FinsTransport.ToString(),
                        network = device.FinsNetwork,
                        node = device.FinsNode,
                        unit = device.FinsUnit,
                        sourceNode = device.FinsTransport == FinsTransport.Tcp ? 0 : device.FinsSourceNode,
                        responseTimeoutMs = device.FinsResponseTimeoutMs,
                    },
            };
    }

    /// <summary>
    /// For each runtime prerequisite of the added driver kinds that is checked per driver, not per
    /// device, and whose driver is available, whether this computer has it: true, false, or null
    /// when that is not known. The looks run one after another and share one patience; without a
    /// prerequisite service the answer is empty.
    /// </summary>
    private async Task<IReadOnlyDictionary<DriverKind, bool?>> PrerequisitesInstalledAsync(
        IReadOnlySet<DriverKind> added,
        CancellationToken cancellationToken)
    {
        // An empty dictionary, not null, is returned when no prerequisite service is present.
        // PrerequisiteCapability then treats every kind as unknown.
        Dictionary<DriverKind, bool?> answers = [];
        if (_prerequisites is null)
        {
            return answers;
        }

        using CancellationTokenSource patience = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The time limit starts before the first look, so a slow first look shortens the time left
        // for the later ones.
        patience.CancelAfter(PrerequisiteLookPatience);
        // Only driver-wide prerequisites are looked up, and only for added kinds whose driver is
        // available. Per-device prerequisites are never looked up here and stay absent from the
        // result.
        foreach (DriverPrerequisite prerequisite in DriverPrerequisite.All.Where(
            each => !each.PerDevice && added.Contains(each.Kind) && IsDriverAvailable(each.Kind)))
        {
            // Looks run one at a time in the order of DriverPrerequisite.All. Each answer may be
            // true, false or null, stored under its driver kind.
            answers[prerequisite.Kind] = await _prerequisites
                .LookAsync(prerequisite.Kind, patience.Token)
                .ConfigureAwait(false);
        }

        // If the caller's own token was cancelled, that cancellation is raised here even when
        // every look returned.
        cancellationToken.ThrowIfCancellationRequested();
        return answers;
    }

    /// <summary>
    /// One driver's runtime prerequisite as a capability answer: whether this computer has it,
    /// what that means for the person, where to get it and how to install it. Null where the
    /// driver has no prerequisite.
    /// </summary>
    private static object? PrerequisiteCapability(
        DriverKind kind,
        bool added,
        IReadOnlyDictionary<DriverKind, bool?> installed)
    {
        // A driver with no prerequisite yields null, so the caller can leave the field out.
        DriverPrerequisite? prerequisite = DriverPrerequisite.For(kind);
        if (prerequisite is null)
        {
            return null;
        }

        // A kind missing from the answers, because it was not added, not available or not looked
        // up, reads as null, the same as an unknown answer.
        bool? answer = installed.TryGetValue(kind, out bool? known) ? known : null;
        // The guidance text is chosen per-device first, which ignores the answer. Otherwise the
        // answer decides: true, false (worded by whether neededBy names a subset), or null, split
        // by whether the driver was added.
        string guide = prerequisite.PerDevice
            ? "Checked for each device, not for the driver (installed stays null): a device that "
              + "lacks it does not connect, and its error in connector_browse says which case it "
              + "is, the name the device gave, every step below and what this computer has "
              + "instead. Give the person all of it."
            : answer switch
            {
                true => "Installed: nothing to do.",
                false => prerequisite.NeededBy is null
                    ? "Missing from this computer: the devices of this driver stay offline, "
                      + "keeping their configuration, until it is installed. Give the person every step below."
                    : "Missing from this computer: the devices of this driver that need it "
                      + "(neededBy) stay offline, keeping their configuration, until it is "
                      + "installed. Give the person every step below.",
                null when !added => "Not looked at: the driver is not added to the station. Once it is, "
                    + "driver_capabilities says whether this computer has it.",
                null => "Not known: the Connector runtime is stopped, or the driver has not been able to look yet.",
            };
        // An absent neededBy is reported as every device of the driver, and restarts is always
        // false in this answer.
        return new
        {
            name = prerequisite.Name,
            installed = answer,
            what = guide,
            description = prerequisite.What,
            downloadUrl = prerequisite.DownloadUrl,
            page = prerequisite.DownloadPage,
            otherDownloadUrl = prerequisite.OtherDownloadUrl,
            otherPage = prerequisite.OtherDownloadPage,
            neededBy = prerequisite.NeededBy ?? "Every device of this driver.",
            perDevice = prerequisite.PerDevice,
            file = prerequisite.File,
            install = prerequisite.Install,
            pitfall = prerequisite.Pitfall,
            after = prerequisite.After,
            restarts = false,
        };
    }

    /// <summary>
    /// The SCPI driver's vocabulary in one answer: its transports, terminators, response timeout,
    /// write checks, setup commands, tag fields, discovery, type names and examples.
    /// </summary>
    private static object ScpiCapabilities() => new
    {
        what = "Bench instruments that speak SCPI (IEEE 488.2): multimeters, power supplies, "
            + "electronic loads, data acquisition units such as the Fluke 1586A Super-DAQ, "
            + "calibrators. Each tag asks the instrument a query and reads its answer; a "
            + "written tag sends a command with the value in it.",
        transports = new object[]
        {
            new
            {
                // The Tcp transport is the only one flagged implemented here; Visa and SerialLine
                // are described but flagged false.
                transport = "Tcp",
                implemented = true,
                fields = new[] { "host", "port" },
                note = "The station connects to the instrument's raw SCPI socket (LXI), port "
                    + "5025 unless 'port' says otherwise.",
            },
            new
            {
                transport = "Visa",
                implemented = false,
                fields = new[] { "visaResource" },
                note = "The station opens the instrument through the VISA library installed on this computer, "
                    + "by its resource name: USB (USB0::0x0957::0x1A07::MY12345678::INSTR), GPIB "
                    + "(GPIB0::22::INSTR) or a network instrument VISA reaches (TCPIP0::192.168.0.20::inst0::INSTR). "
                    + "Without a 64-bit VISA the device stays offline, and whether this computer has one "
                    + "and how to install it is in prerequisite.",
            },
            new
            {
                transport = "SerialLine",
                implemented = false,
                fields = new[] { "serialLineId" },
                note = "A serial line created with serial_line_upsert driver=Scpi, shared with the other "
                    + "instruments on it, one request and its answer at a time. Chosen at creation; a device "
                    + "never moves between a serial line and the network. Tcp and Visa can be switched.",
            },
        },
        prerequisite = "The product ships no VISA: the driver loads the 64-bit visa64.dll that NI-VISA or the "
            + "Keysight IO Libraries Suite installs. Whether this computer has it, and every step to install it, "
            + "is in prerequisite; only Visa devices need it.",
        terminators = new
        {
            values = new[] { "Lf", "CrLf", "Cr" },
            defaultValue = "Lf",
            note = "Ends every command and query the station sends and every answer it reads. Lf (\\n) is the "
                + "IEEE 488.2 terminator almost every instrument uses; some serial instruments use CrLf (\\r\\n) or "
                + "Cr (\\r). Also accepted as \\n, \\r\\n and \\r.",
        },
        responseTimeoutMs = new
        {
            minimum = 100,
            maximum = 60000,
            defaultValue = 2000,
            note = "How long a query waits for its answer, and a write for the instrument's error "
                + "queue. Raise it for a slow measurement (a long integration time, a scan of many channels).",
        },
        writeChecking = new[]
        {
            new
            {
                // ErrorQueue is the only write-check mode here with rule set to true.
                mode = "ErrorQueue",
                rule = true,
                note = "SCPI acknowledges no command, so a write is confirmed by asking: *CLS, the command, then "
                    + "SYST:ERR?. 0 delivers the write; any other entry refuses it with the instrument's own "
                    + "words, e.g. -222,\"Data out of range\"; no answer is no response.",
            },
            new
            {
                mode = "CompletionAndErrorQueue",
                rule = false,
                note = "As ErrorQueue, with *OPC? between the command and SYST:ERR?, so the write is delivered "
                    + "only once the instrument has finished it (an output settling, a relay switching).",
            },
            new
            {
                mode = "None",
                rule = false,
                note = "The write is delivered once the command is sent, nothing asked afterwards: for an "
                    + "instrument without an error queue. A query that goes unanswered is then reported "
                    + "without the instrument's error.",
            },
        },
        setupCommands = "Optional commands sent each time the station connects, in order, one per line (\\n "
            + "between them), e.g. '*RST\\nCONF:VOLT:DC 10'. At most 32 "
            + "commands of at most 512 characters, printable ASCII "
            + "only. Errors they cause are read from the error queue into the journal. '' clears them.",
        identity = "Each time the station connects it asks *IDN?; the answer (manufacturer, model, serial "
            + "number, firmware) is shown on the device page as the instrument's identity.",
        tagFields = new
        {
            address = "The query the tag asks, as the instrument's manual writes it, e.g. MEAS:VOLT:DC?, READ? "
                + "or SOUR:VOLT?. Required unless the tag is WriteOnly; printable ASCII, at most "
                + "512 characters. No answer within responseTimeoutMs is a "
                + "failed read whose reason names the instrument's error queue entry (a mistyped query is "
                + "answered with silence and -113,\"Undefined header\").",
            valueField = "Optional: which value of a comma-separated answer is the tag's, counted from 1 "
                + "through 1000, e.g. 3 for the third channel of READ? on a "
                + "data acquisition unit. Omitted or 0 reads the whole answer. A comma inside a quoted "
                + "string answer does not separate values.",
            writeTemplate = "Required when accessType is WriteOnly or ReadAndWrite: the command a write sends with "
                + "{value} where the value goes, e.g. 'VOLT {value}', or {value:FORMAT} with a .NET number "
                + "format, e.g. 'CURR {value:0.000}'. A Boolean is sent as 1 or 0. A Boolean tag may carry a "
                + "command without {value}, e.g. '*TRG' or 'OUTP ON': writing true sends it, writing false "
                + "is refused. Printable ASCII; the value once.",
            answers = "The answer is read in invariant culture as the tag's opcUaType: Float and Double from an "
                + "SCPI number (+1.23456789E+00); 9.91E37, SCPI's not-a-number, reads as NaN for Float and "
                + "Double and is refused for whole numbers; 9.9E37, the overload, stays that number. "
                + "Int32 and Int64 from a whole number (+1.2E+01 reads as 12). Boolean from 1/ON and "
                + "0/OFF. String takes the characters, a quoted string answer without its quotes.",
            polling = "Tags of one device that ask the same query share one answer within half the shortest polling "
                + "interval among them, so tags reading each channel of one scan cost one scan. Any write forgets "
                + "the held answers.",
        },
        discovery = "device_discover driver=Scpi lists every instrument resource VISA knows of (USB, GPIB, "
            + "network; serial ASRL resources are left out) when VISA is installed, says in cut that it "
            + "could not when it is not, and probes 'target' when one is given (a host, optionally host:port; "
            + "port 5025 by default), each named by its answer to *IDN?. A resource or a host that does not "
            + "answer is not offered. Candidates carry no tags.",
        typeNames = ScpiAnswer.SupportedTypes.Select(type => type.ToString()).Order().ToArray(),
        usage = new object[]
        {
            new
            {
                // The examples use the same tool and field names the apply methods in this class
                // read, so renaming a field also means updating these strings.
                scenario = "Bench multimeter over TCP (Keysight 34461A, LXI)",
                call = "device_upsert driver=Scpi name=DMM transport=Tcp host=192.168.0.20 port=5025 "
                    + "setupCommands='*RST\\nCONF:VOLT:DC 10'",
                next = "tag_upsert device=DMM name=Voltage opcUaType=Double address='READ?' unit=V",
            },
            new
            {
                scenario = "Power supply over RS-232 (Keysight E3631A)",
                call = "serial_line_upsert driver=Scpi name='PSU line' serialPort=COM4 baudRate=9600 "
                    + "serialFormat=8N2",
                call2 = "device_upsert driver=Scpi name=PSU transport=SerialLine serialLineId=<id> "
                    + "responseTimeoutMs=3000 setupCommands='SYST:REM' writeCheck=CompletionAndErrorQueue",
                next = new[]
                {
                    "tag_upsert device=PSU name=Setpoint opcUaType=Double accessType=ReadAndWrite address='VOLT?' "
                        + "writeTemplate='VOLT {value}'",
                    "tag_upsert device=PSU name=Output opcUaType=Boolean accessType=ReadAndWrite address='OUTP?' "
                        + "writeTemplate='OUTP {value}'",
                    "tag_upsert device=PSU name=MeasuredCurrent opcUaType=Double address='MEAS:CURR?'",
                },
            },
        },
    };

    /// <summary>The SCPI driver's serial-line vocabulary.</summary>
    private static object ScpiSerialLineCapabilities() => new
    {
        canBeShared = false,
        sharedObjectField = "transport SerialLine",
        line = "serialLineId",
        tools = new[] { "serial_line_list", "serial_line_upsert", "serial_line_delete" },
        createTool = "serial_line_upsert driver=Scpi",
        writable = new[] { "name", "enabled", "serialPort", "baudRate", "serialFormat" },
        requiredCreate = new[] { "serialPort", "baudRate", "serialFormat" },
        shared = true,
        vocabulary = new[] { "mode", "responseTimeoutMs", "minimumTransactionIntervalMs" },
        sharingNote = "Any number of instruments share the line, one request and its answer at a time; "
            + "each device keeps its own terminator and responseTimeoutMs.",
        pitfall = "cascadeDevices=true",
    };

    /// <summary>
    /// Applies the SCPI device fields to a SCPI device and checks the result. Returns the refusal
    /// when a field cannot be read, the transport would move between a serial line and the
    /// network, the device's settings are not valid, or SCPI-only fields are given to another
    /// driver; null otherwise.
    /// </summary>
    private static object? ApplyScpiDeviceFields(
        Device target,
        bool created,
        string? transport,
        string? terminator,
        int? responseTimeoutMs,
        string? visaResource,
        string? setupCommands,
        string? writeCheck)
    {
        // For other drivers, only visaResource, setupCommands and writeCheck are refused when
        // given. Transport, terminator and responseTimeoutMs are then ignored here without
        // complaint.
        if (target.DriverKind != DriverKind.Scpi)
        {
            return visaResource is null && setupCommands is null && writeCheck is null
                ? null
                : Error(
                    "visaResource, setupCommands and writeCheck apply only to Scpi devices.",
                    "Remove them, or pass driver 'Scpi'.");
        }

        // The transport is parsed first. If it fails, writeCheck is not parsed and the transport's
        // refusal is returned at the end. If it succeeds and writeCheck fails, writeCheck's
        // refusal overwrites refusal.
        if (TryParseOptional<ScpiTransport>(transport, out ScpiTransport? chosen, out object? refusal)
            && TryParseOptional<ScpiWriteCheck>(writeCheck, out ScpiWriteCheck? checking, out refusal))
        {
            // The terminator is validated before anything is written, so a bad terminator leaves
            // the device untouched.
            ScpiTerminator? endsEachMessage = null;
            if (terminator is not null)
            {
                if (!TryReadScpiTerminator(terminator, out ScpiTerminator chosenTerminator))
                {
                    return Error(
                        $"terminator '{terminator}' is not one a SCPI device ends its messages with.",
                        "Pass Lf (the default, \\n), CrLf (\\r\\n) or Cr (\\r).");
                }

                endsEachMessage = chosenTerminator;
            }

            // The transport move rule is also checked before any field is written onto the device.
            if (chosen is ScpiTransport wanted)
            {
                // The move is compared as on-line versus off-line. For an existing Tcp device,
                // Visa gives false against false and is allowed; SerialLine gives true against
                // false and is refused. New devices skip the rule.
                bool ontoOrOffTheLine = wanted == ScpiTransport.SerialLine;
                if (!created && ontoOrOffTheLine != (target.ScpiTransport == ScpiTransport.SerialLine))
                {
                    return Error(
                        $"Device '{target.Name}' is a {(target.ScpiTransport == ScpiTransport.SerialLine ? "serial line" : "network")} instrument; it cannot move between a serial line and the network.",
                        "Delete it (device_delete) and create it again with the transport it needs. Tcp and Visa can be switched.");
                }

                target.ScpiTransport = wanted;
            }

            if (endsEachMessage is { } terminatorChosen)
            {
                target.ScpiTerminator = terminatorChosen;
            }

            // The timeout is stored unchecked here; its range is enforced by ScpiEndpoint.Check
            // below.
            if (responseTimeoutMs is { } timeout)
            {
                target.ScpiTimeoutMs = timeout;
            }

            if (visaResource is not null)
            {
                // A blank or whitespace resource clears the stored value, and any other value is
                // stored trimmed.
                target.ScpiVisaResource = string.IsNullOrWhiteSpace(visaResource) ? null : visaResource.Trim();
            }

            if (setupCommands is not null)
            {
                // A literal backslash-n typed in a tool argument becomes a real line break before
                // normalising. For example, '*RST\nCONF:VOLT:DC 10' becomes two commands, and an
                // empty string clears them, as the capability text says.
                target.ScpiSetupCommands = ScpiEndpoint.NormalizeSetupCommands(
                    setupCommands.Replace("\\n", "\n", StringComparison.Ordinal));
            }

            if (checking is { } checkingMode)
            {
                target.ScpiWriteCheck = checkingMode;
            }

            // The settings are validated after all fields are written, so a fault found here
            // returns the refusal while the target already holds the new values.
            ScpiDeviceFault deviceFault = ScpiEndpoint.Check(target);
            if (deviceFault != ScpiDeviceFault.None)
            {
                return ScpiDeviceFaultError(target, deviceFault);
            }

            return null;
        }

        return refusal;
    }

    /// <summary>
    /// Reads a SCPI terminator as the instrument's manual writes it (\n, \r\n, \r) or by name;
    /// false for anything else.
    /// </summary>
    private static bool TryReadScpiTerminator(string text, out ScpiTerminator terminator)
    {
        // The escaped forms are matched first, exactly and after trimming. For example, "\r\n"
        // gives CrLf, and anything else is tried as a member name.
        switch (text.Trim())
        {
            case "\\n":
                terminator = ScpiTerminator.Lf;
                return true;
            case "\\r\\n":
                terminator = ScpiTerminator.CrLf;
                return true;
            case "\\r":
                terminator = ScpiTerminator.Cr;
                return true;
        }

        // Names match without regard to case, so "crlf" gives CrLf. IsDefined rejects a number
        // that Enum.TryParse accepts but that has no named member.
        return Enum.TryParse(text.Trim(), ignoreCase: true, out terminator)
               && Enum.IsDefined(terminator);
    }

    /// <summary>
    /// Names the SCPI device's fault in full: what is wrong, with the range or form expected.
    /// </summary>
    private static object ScpiDeviceFaultError(Device device, ScpiDeviceFault fault) => fault switch
    {
        ScpiDeviceFault.PortOutOfRange => Error(
            "A Tcp device's port is out of range.",
            "Pass port from 1 through 65535, or 0 for the SCPI socket 5025."),
        ScpiDeviceFault.VisaResourceRequired => Error(
            "A Visa device needs the instrument's VISA resource.",
            "Pass visaResource as VISA lists it, e.g. USB0::0x0957::0x1A07::MY12345678::INSTR or "
            + "GPIB0::22::INSTR; device_discover driver=Scpi lists them."),
        ScpiDeviceFault.VisaResourceInvalid => Error(
            $"visaResource '{device.ScpiVisaResource}' holds a space or a character outside printable "
            + "ASCII, or is longer than 255 characters.",
            "Pass the resource exactly as VISA lists it."),
        ScpiDeviceFault.TimeoutOutOfRange => Error(
            "responseTimeoutMs is out of range.",
            "Pass responseTimeoutMs from 100 through 60000."),
        ScpiDeviceFault.SetupCommandInvalid => Error(
            "A setup command holds a character outside printable ASCII (a typographic quote, a non-breaking "
            + "space), which no instrument reads.",
            "Retype the command with plain ASCII characters, one command per line."),
        ScpiDeviceFault.SetupTooLong => Error(
            "There are too many setup commands, or one is too long.",
            "Send at most 32 commands of at most "
            + "512 characters each."),
        _ => Error(
            $"The device cannot be saved: {fault}.",
            "Call driver_capabilities for the Scpi fields."),
    };

    /// <summary>
    /// Applies the SCPI tag fields when the tag's device is a SCPI device; the refusal for the
    /// tag's fault, else null.
    /// </summary>
    private static object? ApplyScpiTagFields(Device owner, Tag target, int? valueField, string? writeTemplate)
    {
        // Tags on other drivers are left unchanged and accepted here, so SCPI tag fields passed to
        // them are ignored.
        if (owner.DriverKind != DriverKind.Scpi)
        {
            return null;
        }

        if (valueField is { } field)
        {
            // A valueField of 0 clears the field, meaning the whole answer is read; any other
            // value is stored as given and range-checked by ScpiTagAddress.Check.
            target.ScpiField = field == 0 ? null : field;
        }

        if (writeTemplate is not null)
        {
            // A blank template clears the write command, and any other template is stored trimmed.
            target.ScpiWriteCommand = string.IsNullOrWhiteSpace(writeTemplate) ? null : writeTemplate.Trim();
        }

        // The check runs on the tag after the new fields are written, so a refusal leaves them
        // applied. The None value counts as accepted.
        if (ScpiTagAddress.Check(owner, target) is { } tagFault and not ScpiTagFault.None)
        {
            return ScpiTagFaultError(target, tagFault);
        }

        return null;
    }
}
