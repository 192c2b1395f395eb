/*
 * Builds the answers that MCP tools give about the Scpi, Siemens and Snmp drivers, and checks the
 * Siemens fields of a device or tag before it is saved. Each summary method returns null for a
 * device whose DriverKind is not its own, and otherwise returns an anonymous object of that
 * driver's settings. The Siemens checks return null when the input is accepted and the result of
 * Error otherwise. ApplySiemensDeviceFields changes S7Access only after every check passes, and
 * SiemensTagRefusal hands back the canonical variable name through an out parameter.
 * ScpiTagFaultError turns a ScpiTagFault into a message and a hint. The capability objects are
 * rebuilt on each call, and SnmpCapabilities pulls its lists from SnmpEndpoint, SnmpValueTypes and
 * SnmpObjectCatalogue.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
    /// <summary>
    /// Maps each ScpiTagFault to an Error pair: what is wrong, then what to pass instead. The
    /// message takes the offending Address, ScpiField or ScpiWriteCommand from the tag. Every arm,
    /// including the fallback, calls Error, so a fault with no arm of its own still gives a refusal
    /// that names the fault by its enum text and points to driver_capabilities. In the interpolated
    /// strings the doubled braces print as a literal {value}, while the plain hint strings already
    /// hold single braces.
    /// </summary>
    private static object? ScpiTagFaultError(Tag tag, ScpiTagFault fault) => fault switch
    {
        ScpiTagFault.QueryRequired => Error(
            "The tag is read and its address names no query.",
            "Pass address, the query the instrument is asked, e.g. 'MEAS:VOLT:DC?', or accessType=WriteOnly."),
        ScpiTagFault.QueryInvalid => Error(
            $"address '{tag.Address}' holds a character outside printable ASCII, or is longer than {512} characters.",
            "Retype the query with plain ASCII characters, as the instrument's manual writes it."),
        ScpiTagFault.FieldOutOfRange => Error(
            $"valueField {tag.ScpiField} is out of range.",
            $"Pass valueField from 1 through {1000}, or 0 to read the whole answer."),
        ScpiTagFault.WriteCommandRequired => Error(
            "The tag is written (accessType WriteOnly or ReadAndWrite) and no writeTemplate is given.",
            "Pass writeTemplate, the command a write sends with {value} where the value goes, e.g. 'VOLT {value}', or accessType=ReadOnly."),
        ScpiTagFault.WriteCommandInvalid => Error(
            $"writeTemplate '{tag.ScpiWriteCommand}' holds a character outside printable ASCII, a brace that is not {{value}} or {{value:FORMAT}}, the value twice, or is too long.",
            "Write the command as the instrument's manual does, with {value} once where the value goes."),
        ScpiTagFault.WriteCommandNeedsValue => Error(
            $"writeTemplate '{tag.ScpiWriteCommand}' does not hold {{value}}, so the written value would never be sent.",
            "Put {value}, or {value:FORMAT} with a .NET number format, where the value goes. Only a Boolean tag may send a fixed command without {value}, which writing true sends."),
        ScpiTagFault.WriteFormatInvalid => Error(
            $"writeTemplate '{tag.ScpiWriteCommand}' has a format that does not format a number, or formats a value that is not a number.",
            "Use a .NET numeric format such as 0.000, F2 or E3 after 'value:', on a numeric tag only."),
        _ => Error(
            $"The tag cannot be saved: {fault}.",
            "Call driver_capabilities for the Scpi tag fields."),
    };
    // -- Scpi ---------------------------------------------------------------------

    /// <summary>A device's Scpi summary, with its configured setup commands.</summary>
    private static object? ScpiDeviceSummary(Device device, string identity) =>
        device.DriverKind != DriverKind.Scpi
            ? null
            : new
            {
                scpiTransport = device.ScpiTransport.ToString(),
                scpiVisaResource = device.ScpiTransport == ScpiTransport.Visa
                    ? device.ScpiVisaResource : null,
                scpiTerminator = device.ScpiTerminator.ToString(),
                scpiTimeoutMs = device.ScpiTimeoutMs,
                scpiWriteCheck = device.ScpiWriteCheck.ToString(),
                scpiSetupCommands = ScpiEndpoint.SetupCommandsOf(device.ScpiSetupCommands),
                identity,
            };

    /// <summary>A tag's Scpi summary: the query it is read by, the field kept of
    /// each answer, and the command a write through it sends.</summary>
    private static object? ScpiTagSummary(Device device, Tag tag) =>
        device.DriverKind != DriverKind.Scpi
            ? null
            : new
            {
                scpiCommand = tag.AccessType == TagAccessType.WriteOnly ? null : (string?)tag.Address,
                scpiField = tag.ScpiField,
                scpiWriteCommand = tag.ScpiWriteCommand,
            };

    // -- Siemens (the driver that reads an S7-1500 by its variables) -------------

    /// <summary>The two ways the Siemens driver reaches a CPU, by name and by
    /// address, and what each of them takes.</summary>
    private static object SiemensCapabilities() => new
    {
        accesses = new[]
        {
            new
            {
                // Both entries of this new[] must declare the same properties, in the same order
                // and with the same types, so that the compiler can infer one anonymous type for
                // the array. That is why the ByAddress entry writes (string?)null for credentials,
                // typing, tiaBoxes and refusal. The deviceFields lists match the rules that
                // ApplySiemensDeviceFields enforces: username and password belong only to ByName,
                // and rack and slot only to ByAddress.
                access = "ByName", optimizedBlockAccessRequired = true,
                show = "S7CommPlus over TLS 1.3, on ISO-on-TCP port 102",
                cpus = "S7-1500 with firmware V2.9 or later and S7-1200 with firmware V4.5 or later, configured in TIA Portal V17 or later; data blocks with optimized block access are read, and PUT/GET is not needed",
                deviceFields = new[] { "host", "s7Access", "username", "password" },
                credentials = "password: the CPU's protection password, only where the CPU's access level asks for one; username: only for a CPU that keeps users (newer firmware), empty otherwise. Both protected at rest and never echoed back.",
                writeTarget = "s7Variable",
                addressFormat = "The variable's name as TIA Portal and the CPU's list write it: the data block and the variable, a member after a dot, an array element in brackets, e.g. FentatiaOpt.Real_, FentatiaOpt.Udt_.Valor, FentatiaOpt.Vetor[0] or Motor.Speed. TIA Portal's quotes may be written (\"FentatiaOpt\".Real_) and are dropped. A name the CPU does not hold is the tag's read failure, saying so. A DTL is one tag (a DateTime), never its eight fields.",
                typing = "The CPU says each variable's type, and the driver reads it into the tag's type: Bool Boolean; Byte, USInt Byte; SInt SByte; Word, UInt UInt16; Int Int16; DWord, UDInt UInt32; DInt Int32; LWord, ULInt UInt64 (exact); LInt Int64; Real Float; LReal Double; Char, String (Windows-1252), WChar, WString (UTF-16) String; Time and S5Time Int32 in ms; LTime Int64 in ns; Time_Of_Day UInt32 in ms since midnight; LTime_Of_Day UInt64 in ns; Date, Date_And_Time, DTL, LDT DateTime. device_discover gives each tag its type and unit; a tag typed by hand takes the opcUaType passed (default Float), into which the CPU's value is converted.",
                tiaBoxes = "The three boxes TIA Portal keeps per variable are honored as Siemens' HMI and Kepware do: a variable without \"Accessible from HMI/OPC UA/Web API\" is neither read nor written (the tag's failure names the box) and device_discover leaves it out; one without \"Visible in HMI engineering\" is left out of device_discover and read normally when typed; one without \"Writable from HMI/OPC UA/Web API\" is read only (a write is refused naming the box, and device_discover offers it ReadOnly).",
                strings = "A String or WString is written whole with the length it is declared with, which the driver reads from the variable first: a longer text is refused with both lengths and nothing is sent, and a String refuses a character outside Windows-1252.",
                refusal = "A CPU that takes the connection and does not answer the access by name (InitSSL unanswered or refused, or firmware or model too old) leaves the device offline, and its failure says what the CPU needs (the firmware and TIA Portal versions above) and the three ways out: update the firmware and the version in the project; set s7Access ByAddress, with PUT/GET permitted and optimized block access cleared; or the CPU's own OPC UA server through the OpcUa driver. The device's page says the same in the station's language.",
                discovery = "device_discover driver=Siemens with target = the CPU's host lists its accessible and visible variables as one candidate, each tag named by the shortest tail of its name and carrying the whole name as path; a CPU that a Siemens device of this station reads by name is browsed with that device's password. With device (a Siemens device read by name), only the variables it has no tag for.",
                isDefault = true,
            },
            new
            {
                access = "ByAddress", optimizedBlockAccessRequired = false,
                show = "S7comm on ISO-on-TCP port 102, through Sharp7",
                cpus = "S7-300, S7-400, S7-1200 and S7-1500; on an S7-1200 or S7-1500 PUT/GET has to be permitted and each data block read needs optimized block access cleared",
                deviceFields = new[] { "host", "s7Access", "rack", "slot" },
                credentials = (string?)null,
                writeTarget = "typedFields",
                addressFormat = "Area + DB number + byte/bit offset: s7Target, s7DbNumber, s7StartByte, s7BitPosition (Boolean), s7MaxLength and s7TextType (String).",
                typing = (string?)null,
                tiaBoxes = (string?)null,
                strings = "s7TextType String (one Windows-1252 byte per character) or WString (UTF-16), with s7MaxLength the declared length: the CPU says neither over S7comm.",
                refusal = (string?)null,
                discovery = "None: S7comm lists no variables.",
                isDefault = false,
            },
        },
        credentialsNote = "A device saved before the access existed reads ByAddress, as it always did; a device created now starts ByName unless s7Access says ByAddress.",
    };

    /// <summary>
    /// Applies the Siemens access to the device, or returns the refusal to emit
    /// through the MCP error convention. A device read by name takes no rack or
    /// slot; a device read by address takes no username or password.
    /// </summary>
    private static object? ApplySiemensDeviceFields(
        Device target, string? s7Access, int? rack, int? slot, string? username, string? password)
    {
        // For a device of any other driver, only s7Access is checked; rack, slot, username and
        // password are not looked at here, and S7Access is never written.
        if (target.DriverKind != DriverKind.Siemens)
        {
            // With no s7Access passed, null means nothing to refuse, and the device is returned to
            // the caller unchanged.
            return s7Access is null
                ? null
                : Error(
                    "s7Access applies only to Siemens devices.",
                    "Remove it or pass driver 'Siemens'.");
        }
        // Starts from the device's current access, so a call without s7Access keeps it and the
        // checks below run against it. For example, a ByName device updated with only rack=0 is
        // refused, even though the call never mentions the access.
        var access = target.S7Access;
        // On failure TryParseS7Access still assigns access, to ByAddress, but the refusal is
        // returned at once, so that value never reaches the device.
        if (s7Access is not null && !TryParseS7Access(s7Access, out access))
        {
            // The hint lists both accepted names, so the caller can retry without looking up the
            // enum.
            return Error(
                $"Unknown Siemens access '{s7Access}'.",
                "Pass ByName (S7CommPlus: tags name their variable, an S7-1500 from firmware V2.9 or an S7-1200 from V4.5) or ByAddress (S7comm: tags by data block and byte). See driver_capabilities siemens.");
        }
        // HasValue is true for any passed number, so rack=0 or slot=0 is refused just like any
        // other value.
        if (access == S7Access.ByName && (rack.HasValue || slot.HasValue))
        {
            // Refuses rather than ignoring the values, so that a rack or slot meant for ByAddress
            // is not silently dropped.
            return Error(
                "A Siemens device read by name has no rack or slot: the access by name reaches the CPU on its own.",
                "Omit rack and slot, or pass s7Access ByAddress.");
        }
        // IsNullOrEmpty lets an empty username or password through. A ByAddress call that passes
        // password '' is accepted, while password 'x' is refused.
        if (access == S7Access.ByAddress && (!string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password)))
        {
            // Names both ways out: drop the credentials, or switch to ByName.
            return Error(
                "A Siemens device read by address signs in with nothing: S7comm carries no password.",
                "Omit username and password, or pass s7Access ByName for a CPU whose protection asks for a password.");
        }
        // Written only after every check has passed, so a refused call leaves S7Access as it was.
        // Rack, slot, username and password are not stored by this method.
        target.S7Access = access;
        // Null is the accepted result; any other return value is the refusal to emit.
        return null;
    }

    /// <summary>Reads an access by its name, case aside, or by the short forms
    /// "name" and "address"; a number is not taken.</summary>
    private static bool TryParseS7Access(string text, out S7Access access)
    {
        // Trimming lets ' ByName ' parse the same as 'ByName'.
        var trimmed = text.Trim();
        // Enum.TryParse with ignoreCase accepts 'byname' and also numeric text. Enum.IsDefined
        // rejects a number that names no member, and int.TryParse rejects any numeral, even one
        // equal to a defined member, so '0' fails here.
        if (Enum.TryParse(trimmed, true, out access) && Enum.IsDefined(access) && !int.TryParse(trimmed, out _))
        {
            // A full member name in any case, such as 'BYADDRESS', ends here.
            return true;
        }
        // The out parameter must hold a value on every path, so any text other than 'name' falls
        // to ByAddress here. Only the return value below says whether that value counts.
        access = trimmed.ToUpperInvariant() switch
        {
            "NAME" => S7Access.ByName,
            _ => S7Access.ByAddress,
        };
        // True only for the short forms. 'Address' yields ByAddress and true; 'foo' yields
        // ByAddress and false, which the caller turns into a refusal.
        return trimmed.Equals("name", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("address", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The Siemens tag refusal to emit through the MCP error convention, or
    /// <c>null</c> when the tag fits the device's access. A ByAddress device
    /// takes the tag's address; a ByName device names its variable, which
    /// arrives as <c>s7Variable</c> or as the address and is, in
    /// <paramref name="variable"/>, the variable to store. When both
    /// <c>s7Variable</c> and the address are given, they must name the same
    /// variable.
    /// </summary>
    private static object? SiemensTagRefusal(
        Device target, Tag? existing, string? address, string? s7Variable,
        bool typedFieldGiven, out string? variable)
    {
        // The out parameter must be assigned on every path. It stays null unless a ByName device's
        // tag names a variable that passes every check.
        variable = null;
        // For a device of any other driver, only s7Variable is refused; the address is left for
        // that driver's own checks.
        if (target.DriverKind != DriverKind.Siemens)
        {
            // Null lets the tag through with variable still null.
            return s7Variable is null
                ? null
                : Error(
                    "s7Variable applies only to Siemens devices read by name.",
                    "Remove it, or pass address for this driver.");
        }
        // A ByAddress tag is not validated here: typedFieldGiven and address are not read, and
        // variable stays null.
        if (target.S7Access == S7Access.ByAddress)
        {
            // An s7Variable on a ByAddress device is refused; without it the tag passes.
            return s7Variable is null ? null : Error(
                $"Device '{target.Name}' reads its CPU by address, where a tag is typed by data block and byte, not by name.",
                "Pass s7Target, s7DbNumber and s7StartByte, or switch the device to s7Access ByName with device_upsert.");
        }
        // From here the device reads by name, and any typed field is refused, because the CPU
        // gives the type and length itself.
        if (typedFieldGiven)
        {
            // The hint lists every typed field to omit.
            return Error(
                $"Device '{target.Name}' reads its CPU by name: a tag names its variable, and the CPU says its type and its length.",
                "Omit s7Target, s7DbNumber, s7StartByte, s7BitPosition, s7MaxLength and s7TextType; pass s7Variable, e.g. FentatiaOpt.Real_.");
        }
        // Both sides are compared in canonical form, so a name written with TIA Portal's quotes,
        // such as "FentatiaOpt".Real_, matches FentatiaOpt.Real_. The comparison is ordinal, so
        // names that differ only in case are treated as different variables.
        if (s7Variable is not null && address is not null
            && !string.Equals(S7VariableName.Canonical(s7Variable), S7VariableName.Canonical(address), StringComparison.Ordinal))
        {
            // Raised only when both values are passed and their canonical forms differ.
            return Error(
                $"s7Variable '{s7Variable}' and address '{address}' name different variables.",
                "Pass the variable's name once, as s7Variable.");
        }
        // s7Variable takes precedence, so when both are passed and they match, the variable stored
        // comes from s7Variable's spelling.
        var named = s7Variable ?? address;
        // Neither value was passed.
        if (named is null)
        {
            // A new tag must name its variable. An existing tag passes with variable left null,
            // since this call does not change its variable.
            return existing is null ? Error(
                $"A tag of the Siemens device '{target.Name}', read by name, needs its variable.",
                "Pass s7Variable: the data block and the variable as TIA Portal names them, e.g. FentatiaOpt.Real_ (device_discover with device lists them).") : null;
        }
        // IsAccepted checks the name as written, quotes included, before it is canonicalized.
        if (!S7VariableName.IsAccepted(named))
        {
            // The examples show the three forms a name may take: a member after a dot, a nested
            // member, and an array element.
            return Error(
                $"'{named}' is not a variable name.",
                "Write the data block and the variable as TIA Portal names them, a member after a dot and an array element in brackets, e.g. FentatiaOpt.Real_, FentatiaOpt.Udt_.Valor or FentatiaOpt.Vetor[0].");
        }
        // Stores the canonical form, so a quoted and an unquoted spelling of one variable store
        // the same text.
        variable = S7VariableName.Canonical(named);
        return null;
    }

    /// <summary>A Siemens tag's summary on its device's page: by name, the
    /// variable the CPU is asked for; by address, a String tag's text type and
    /// declared length.</summary>
    private static object? SiemensTagSummary(Device device, Tag tag)
    {
        // Gives no Siemens section for a tag of another driver.
        if (device.DriverKind != DriverKind.Siemens)
        {
            // Null for any device that is not Siemens.
            return null;
        }
        // By name, the variable is kept in the tag's Address, which is canonicalized here for
        // display.
        if (device.S7Access == S7Access.ByName)
        {
            // addressFormat is always true on this branch.
            return new
            {
                s7Access = "ByName",
                s7Variable = S7VariableName.Canonical(tag.Address),
                addressFormat = true,
            };
        }
        // By address, only a String tag gets a summary. A missing S7TextType is shown as the
        // enum's default member, and a missing S7MaxLength as 254.
        return tag.OpcUaType != OpcUaDataType.String ? null : new
        {
            s7TextType = tag.S7TextType.GetValueOrDefault().ToString(),
            s7TextTypeLabel = ChannelNode.S7TextTypeName(tag.S7TextType.GetValueOrDefault()),
            s7MaxLength = tag.S7MaxLength.GetValueOrDefault(254),
        };
    }

    // -- Snmp ---------------------------------------------------------------------

    /// <summary>
    /// The facts the SNMP driver asks with: the versions and security settings,
    /// the device fields, what the typing fields hold, the built-in objects from
    /// <c>SnmpObjectCatalogue.All</c> with their types and writability, how
    /// polling, writing and discovery behave, and worked examples.
    /// </summary>
    private static object SnmpCapabilities() => new
    {
        protocols = new[]
        {
            new
            {
                // The three protocol entries share one set of properties in one order, so new[]
                // infers a single anonymous type. V2c is the only entry marked isDefault. The
                // security levels and the authentication and privacy protocols below are read from
                // SnmpEndpoint on each call, with AuthPriv, Sha256 and Aes128 flagged as their
                // defaults.
                version = "V1", isDefault = false, credentialControl = "snmpCommunity",
                show = "No Counter64 (the ifHC* counters): an SNMPv1 agent answers them noSuchName. One object the agent lacks fails the whole GET, so the driver asks the rest again without it.",
            },
            new
            {
                version = "V2c", isDefault = true, credentialControl = "snmpCommunity",
                show = "The common choice: the 64-bit counters, GETBULK for discovery, and an object the agent lacks answered as noSuchObject or noSuchInstance for that object alone.",
            },
            new
            {
                version = "V3", isDefault = false,
                credentialControl = "username (the SNMPv3 user), password (its authentication password) and snmpPrivacyPassword",
                show = "A user with snmpSecurityLevel AuthPriv (the default: signed and encrypted), AuthNoPriv (signed) or NoAuthNoPriv (neither). Passwords are at least 8 characters (RFC 3414).",
            },
        },
        securityLevels = SnmpEndpoint.SecurityLevels.Select(level => new
        {
            level = level.ToString(), label = SnmpEndpoint.Token(level), isDefault = level == SnmpSecurityLevel.AuthPriv,
        }).ToArray(),
        authProtocols = SnmpEndpoint.AuthProtocols.Select(protocol => new
        {
            protocol = protocol.ToString(), label = SnmpEndpoint.Label(protocol), isDefault = protocol == SnmpAuthProtocol.Sha256,
        }).ToArray(),
        privacyProtocols = SnmpEndpoint.PrivacyProtocols.Select(protocol => new
        {
            protocol = protocol.ToString(), label = SnmpEndpoint.Label(protocol), isDefault = protocol == SnmpPrivacyProtocol.Aes128,
        }).ToArray(),
        deviceFields = new[] { "host", "port", "snmpVersion", "snmpCommunity", "username", "password", "snmpSecurityLevel", "snmpAuthProtocol", "snmpPrivacyProtocol", "snmpPrivacyPassword", "responseTimeoutMs", "snmpRetries" },
        responseTimeoutMs = new { min = 100, max = 60000, defaultValue = 2000, meaning = "How long a request waits for the agent's answer before it is sent again." },
        retries = new { min = 0, max = 5, defaultValue = 1, meaning = "How many times a request nobody answered is sent again before the read counts as silence and the device goes offline." },
        credentialsNote = "snmpCommunity, password and snmpPrivacyPassword are protected at rest and never echoed back: connector_browse and device_upsert report only hasCommunity, hasPassword and hasPrivacyPassword. A device missing one is saved and waits for it (missingCredential). Pass '' to clear one. A wrong community looks like an unreachable agent: an agent ignores a request whose community it does not accept.",
        addressFormat = "An OID: dotted numbers (1.3.6.1.2.1.1.3.0, a leading dot or 'iso.' allowed), or a built-in name with its instance (sysUpTime.0, ifInOctets.2, upsBatteryStatus.0, entPhySensorValue.1003; a MIB prefix as net-snmp prints it, IF-MIB::ifInOctets.2, is accepted). A single value's .0 may be left off; a table column needs the index of its row. A branch name may lead numbers (enterprises.318.1.1.1.2.2.1.0). A vendor's object is written in numbers.",
        typing = new object[]
        {
            new { types = "Integer32 (enumerations, TruthValue)", defaultOpcUaType = OpcUaDataType.Int32.ToString(), opcUaTypes = SnmpValueTypes.For(SnmpSyntax.Integer32).Select(type => type.ToString()).ToArray() },
            new { types = "Counter32, Gauge32, TimeTicks (hundredths of a second)", defaultOpcUaType = OpcUaDataType.UInt32.ToString(), opcUaTypes = SnmpValueTypes.For(SnmpSyntax.Gauge32).Select(type => type.ToString()).ToArray() },
            new { types = "Counter64", defaultOpcUaType = OpcUaDataType.UInt64.ToString(), opcUaTypes = SnmpValueTypes.For(SnmpSyntax.Counter64).Select(type => type.ToString()).ToArray() },
            new { types = "DisplayString, OCTET STRING (bytes read as hexadecimal, 00:1A:2B), IpAddress, OBJECT IDENTIFIER", defaultOpcUaType = OpcUaDataType.String.ToString(), opcUaTypes = new[] { OpcUaDataType.String.ToString() } },
            new { types = "an object the built-in table does not name", defaultOpcUaType = OpcUaDataType.Float.ToString(), opcUaTypes = SnmpValueTypes.Offered.OrderBy(type => type).Select(type => type.ToString()).ToArray() },
        },
        typingNote = "opcUaType must be one the object reads as; omitted, it takes the natural one. Boolean is not offered: SNMP has no boolean. A value the type cannot hold (a negative number in a UInt32, text that is no number) is that tag's read failure with the reason, and the device keeps reading.",
        objects = SnmpObjectCatalogue.All.Select(entry => new
        {
            name = entry.Name, mib = entry.Mib, oid = entry.Oid,
            kind = entry.Kind.ToString(), syntax = entry.Syntax?.ToString(),
            writable = entry.Writable,
        }).ToArray(),
        pollingNote = "GET at each tag's cadence. The device's points are asked together in as few requests as the agent takes (a tooBig halves the batch); an answer fetched that way serves another tag's read for half its polling interval. noSuchObject, noSuchInstance or an error-status on one object is that tag's read failure; no answer within responseTimeoutMs after snmpRetries more attempts takes the device offline until it answers again.",
        writeNote = "SET through the device's write queue, in the type the agent last answered the object with, else the one its MIB declares, else the tag's own (Int32 an Integer32, UInt32 a Gauge32, String an OCTET STRING). An error-status is refused with its RFC 3416 name, e.g. 'notWritable (17)', 'wrongType (7)'; no answer is no response. A standard object its MIB declares read-only (counters, sysUpTime, statuses) is offered read only.",
        discovery = "device_discover driver=Snmp walks one agent and offers it as one candidate whose tags are the objects found: built-in names under their name, anything else under its number; accessType ReadAndWrite where the standard MIB declares the object writable (sysContact, sysName, sysLocation, the UPS-MIB settings), ReadOnly otherwise, a vendor's object included. The agent is either a configured Snmp device (snmpDevice=<its name>: its host, port, version and credentials as stored; the only way to scan an SNMPv3 agent) or target=<host or host:port> with snmpVersion V1 or V2c (default V2c) and snmpCommunity. The community typed for a scan is not stored; a device created from the candidate with device_upsert takes it only when passed again. snmpSubtrees picks the standard subtrees (System, Interfaces, Ups, Sensors, HostResources; default System,Interfaces,Ups,Sensors) and snmpSubtree adds one more (enterprises.318). A walk stops after 2000 objects or 60 s and says so. A candidate of a configured device is alreadyAdded: add the tags it lacks with tag_upsert.",
        examples = new object[]
        {
            new
            {
                // The examples array is typed object[], so its elements do not have to share one
                // anonymous type. The same holds for each tags array, where one tag carries values
                // and another carries unit. Each deviceUpsert holds the fields that device_upsert
                // takes for that SNMP version: snmpCommunity for V2c, and username, password,
                // security level and privacy settings for V3.
                show = "A UPS over SNMPv2c: battery status and charge",
                deviceUpsert = new { name = "UPS room 1", driver = "Snmp", host = "192.168.10.40", snmpVersion = "V2c", snmpCommunity = "<the UPS card's read community>" },
                tags = new object[]
                {
                    new { name = "Battery status", address = "upsBatteryStatus.0", opcUaType = "Int32", values = "1 unknown, 2 batteryNormal, 3 batteryLow, 4 batteryDepleted" },
                    new { name = "Battery charge", address = "upsEstimatedChargeRemaining.0", opcUaType = "Int32", unit = "%" },
                    new { name = "Minutes remaining", address = "upsEstimatedMinutesRemaining.0", opcUaType = "Int32", unit = "min" },
                },
            },
            new
            {
                show = "A switch over SNMPv3: the 64-bit traffic counters and the state of port 2",
                deviceUpsert = new
                {
                    name = "Core switch", driver = "Snmp", host = "192.168.10.2", snmpVersion = "V3",
                    username = "scada", password = "<authentication password>",
                    snmpSecurityLevel = "AuthPriv", snmpAuthProtocol = "Sha256",
                    snmpPrivacyProtocol = "Aes128", snmpPrivacyPassword = "<privacy password>",
                },
                tags = new object[]
                {
                    new { name = "Port 2 in", address = "ifHCInOctets.2", opcUaType = "UInt64", unit = "B" },
                    new { name = "Port 2 out", address = "ifHCOutOctets.2", opcUaType = "UInt64", unit = "B" },
                    new { name = "Port 2 state", address = "ifOperStatus.2", opcUaType = "Int32", values = "1 up, 2 down, 3 testing, 7 lowerLayerDown" },
                },
            },
        },
    };
}
