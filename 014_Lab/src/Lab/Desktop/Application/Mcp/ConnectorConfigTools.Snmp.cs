/*
 * Holds the SNMP rules of the connector configuration tools, together with fixed guidance text
 * that tells an agent how simulated acquisition devices on this computer may be listed, created or
 * deleted. ApplySnmpDeviceFields merges requested SNMP settings with a device's stored ones and
 * validates the merged whole. It writes to the device only when every check passes; otherwise it
 * returns an error object. SnmpTagRefusal validates a tag's OID address and chooses its value
 * type, and SnmpAddressRefusal turns each OID fault into an error with a hint. SnmpSummary reports
 * a device's SNMP settings, giving presence flags in place of secret values.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Device = Lab.Desktop.Domain.Components.Communication.Entities.Device;
namespace Lab.Desktop.Application.Mcp;
public sealed partial class ConnectorConfigTools
{
    /// <summary>What a NI-DAQmx device may be: nothing it was given by the station, the machine it runs on does.</summary>
    private static readonly object NiDaqmxSimulatedDevices = new
    {
        note =
            "Every NI-DAQmx device and its name come from NI MAX on this computer; the station only reads them " +
            "(device_discover, daqmxDevice). A real device belongs to NI MAX and the operator: never create, " +
            "rename, change or delete one.",
        agentCode =
            "Only an agent that runs its own code on this computer (a shell, a script) can do what follows; an " +
            "agent that only reaches the station through these tools cannot, and asks the operator to create the " +
            "devices in NI MAX (Devices and Interfaces, Create New, Simulated NI-DAQmx Device).",
        ask =
            "The NI configuration belongs to this computer, not to the station: before creating or deleting " +
            "anything, ask the operator, naming each device and its product type, and touch only simulated devices.",
        read =
            "nicai_utf8.dll (nicaiu.dll before NI-DAQmx 2023 Q3): DAQmxGetSysDevNames, DAQmxGetDevProductType and " +
            "DAQmxGetDevIsSimulated for each name; or device_discover driver=NiDaqmx.",
        configuration =
            "nisyscfg.dll, NI System Configuration, installed with NI-DAQmx (header nisyscfg.h). Every call returns " +
            "an NISysCfgStatus, negative on error. Free a detailed result with NISysCfgFreeDetailedString and " +
            "every handle with NISysCfgCloseHandle.",
        createOrDeleteV261 = new[]
        {
            "Open: NISysCfgInitializeSession(\"localhost\", NULL, NULL, 0, forcePropertyRefresh = 0, 5000, NULL, &session).",
            "Expert: NISysCfgGetSystemExperts(session, \"daqmx\", &experts) and NISysCfgNextExpertInfo give the DAQmx " +
            "expert, named daqmx, and its version (e.g. 26.5), which the [DAQmx] section of the INI repeats.",
            "Export, to see what exists or to copy a ProductNum: NISysCfgExportConfiguration(session, \"export.nce\", " +
            "\"daqmx\", 1). The .nce is binary but carries the DAQmx section as INI text.",
            "Create: write the INI of iniTemplate, with names DAQmxGetSysDevNames does not list (in merge mode the " +
            "imported data wins), then NISysCfgImportConfiguration(session, \"devices.ini\", \"daqmx\", " +
            "NISysCfgImportMergeItems = 0, &detailedResult); the detailed result names what was created (USB-6001: \"Dev2\").",
            "Delete: " +
            "NISysCfgFindHardware(session, NISysCfgFilterModeMatchValuesAll = 1, NULL, \"daqmx\", &resources); for " +
            "each NISysCfgNextResource, read the name with NISysCfgGetResourceIndexedProperty(resource, " +
            "NISysCfgIndexedPropertyExpertUserAlias = 16904192, 0, char[1024]); on the name to delete, once " +
            "DAQmxGetDevIsSimulated says it is simulated, NISysCfgDeleteResource(resource, " +
            "NISysCfgDeleteItemAndAnyDependencies = 1, NULL, &detailedResult), which deletes a chassis with its modules.",
            "Confirm with DAQmxGetSysDevNames and DAQmxGetDevProductType, then device_discover driver=NiDaqmx."
        },
        iniTemplate = new[]
        {
            "[DAQmx]",
            "MajorVersion = 26",
            "MinorVersion = 5",
            "",
            "[DAQmxDevice Dev2]",
            "ProductType = USB-6001",
            "DevSerialNum = 0x0",
            "DevIsSimulated = 1",
            "ProductNum = 0x76BF",
            "BusType = USB",
            "",
            "[DAQmxCDAQChassis cDAQ2]",
            "ProductType = cDAQ-9178",
            "DevSerialNum = 0x0",
            "DevIsSimulated = 1",
            "",
            "[DAQmxCDAQModule cDAQ2Mod1]",
            "ProductType = NI 9211",
            "DevSerialNum = 0x0",
            "DevIsSimulated = 1",
            "CompactDAQ.ChassisDevName = cDAQ2",
            "CompactDAQ.SlotNum = 1"
        },
        productHeader =
            "MajorVersion and MinorVersion are the daqmx expert's version. A device on a bus (USB, PCI Express) " +
            "takes ProductNum and BusType; 0x76BF is the USB-6001's, and another product's comes from exporting one " +
            "created in NI MAX. A cDAQ chassis and its modules take neither; a module names its chassis and its slot.",
        hangs = new[]
        {
            "forcePropertyRefresh = 1 on the session: the export hung for over 30 minutes.",
            "A bus device without ProductNum: the import hangs.",
            "A cDAQ chassis with BusType: the import hangs."
        }
    };

    /// <summary>
    /// All or nothing: every check runs against the merged values before any property of target is
    /// assigned, so a refused call leaves the device unchanged. A null argument keeps the stored
    /// value. The method returns null both on success and when there was nothing to apply.
    /// </summary>
    private static object? ApplySnmpDeviceFields(
        Device target,
        string? snmpVersion,
        string? snmpCommunity,
        string? snmpSecurityLevel,
        string? snmpAuthProtocol,
        string? snmpPrivacyProtocol,
        string? snmpPrivacyPassword,
        int? responseTimeoutMs,
        int? snmpRetries)
    {
        // Only the four SNMPv3-only inputs count here; responseTimeoutMs does not.
        bool credentials = snmpSecurityLevel is not null || snmpAuthProtocol is not null || snmpPrivacyProtocol is not null || snmpPrivacyPassword is not null;
        if (target.DriverKind != DriverKind.Snmp)
        {
            // Because responseTimeoutMs is absent from this test, a call on a non-Snmp device that
            // passes only a timeout returns null and writes nothing.
            if (snmpVersion is null && snmpCommunity is null && !credentials && snmpRetries is null) return null;
            return Error(
                "snmpVersion, snmpCommunity, snmpRetries and the SNMPv3 fields apply only to Snmp devices.",
                "Remove them or pass driver 'Snmp'.");
        }
        // Starting from the stored version makes the later checks judge the version the device
        // will end up with. For example, a device stored as V3 that is passed only snmpCommunity
        // "public" is refused by the next check.
        var version = target.SnmpVersion;
        if (snmpVersion is not null && !SnmpEndpoint.TryParseVersion(snmpVersion, out version))
            return Error($"Unknown SNMP version '{snmpVersion}'.", "Pass V1, V2c or V3.");
        // A community is the credential of v1 and v2c, and a v3 sign-in has no use for one; carrying one along
        // would only mislead the next reader of the device.
        if (version == SnmpVersion.V3 && snmpCommunity is not null && snmpCommunity.Length > 0)
            return Error(
                "snmpCommunity applies only to SNMPv1 and SNMPv2c devices.",
                "Remove it: an SNMPv3 device signs in with username, password and snmpPrivacyPassword.");
        // For example, on a device stored as V2c, passing snmpSecurityLevel "AuthPriv" without
        // snmpVersion is refused here, while passing snmpVersion "V3" alongside it gets through.
        if (version != SnmpVersion.V3 && credentials)
            return Error(
                "snmpSecurityLevel, snmpAuthProtocol, snmpPrivacyProtocol and snmpPrivacyPassword apply only to SNMPv3 devices.",
                "Remove them, or pass snmpVersion 'V3'.");
        // Each of these three settings keeps its stored value unless text is given. Unparseable
        // text returns an error before anything is written.
        var securityLevel = target.SnmpSecurityLevel;
        if (snmpSecurityLevel is not null && !SnmpEndpoint.TryParseSecurityLevel(snmpSecurityLevel, out securityLevel))
            return Error($"Unknown SNMPv3 security level '{snmpSecurityLevel}'.", "Pass AuthPriv, AuthNoPriv or NoAuthNoPriv.");
        var authProtocol = target.SnmpAuthProtocol;
        if (snmpAuthProtocol is not null && !SnmpEndpoint.TryParseAuthProtocol(snmpAuthProtocol, out authProtocol))
            return Error($"Unknown SNMPv3 authentication protocol '{snmpAuthProtocol}'.", "Pass Md5, Sha1, Sha256, Sha384 or Sha512.");
        var privacyProtocol = target.SnmpPrivacyProtocol;
        if (snmpPrivacyProtocol is not null && !SnmpEndpoint.TryParsePrivacyProtocol(snmpPrivacyProtocol, out privacyProtocol))
            return Error($"Unknown SNMPv3 privacy protocol '{snmpPrivacyProtocol}'.", "Pass Des, Aes128, Aes192 or Aes256.");

        // An empty string clears a credential.
        string? community = snmpCommunity is null ? target.SnmpCommunity : snmpCommunity.Length == 0 ? null : snmpCommunity;
        // Same three-way rule as the community: null keeps the stored value, "" clears it to null,
        // and any other text replaces it. For example, "" on a device holding a privacy password
        // leaves privacyPassword null, which the check below then judges.
        string? privacyPassword = snmpPrivacyPassword is null ? target.SnmpPrivacyPassword : snmpPrivacyPassword.Length == 0 ? null : snmpPrivacyPassword;
        // Stored values fill in whatever was not passed, so the range checks below apply to the
        // settings the device would actually keep.
        var timeout = responseTimeoutMs ?? target.SnmpTimeoutMs;
        var retries = snmpRetries ?? target.SnmpRetries;
        // Username and Password are not inputs of this method, so they are checked as the device
        // currently stores them.
        var fault = SnmpEndpoint.Check(version, securityLevel, community, target.Username, target.Password, privacyPassword, timeout, retries);
        // Each known fault becomes an error naming the offending value. Any other fault value,
        // including no fault, maps to null and lets the write go ahead.
        object? refusal = fault switch
        {
            SnmpDeviceFault.TimeoutOutOfRange => Error(
                $"responseTimeoutMs {timeout} is outside 100-60000.",
                "Pass a value from 100 through 60000 ms; default 2000."),
            SnmpDeviceFault.RetriesOutOfRange => Error(
                $"snmpRetries {retries} is outside 0-5.",
                "Pass 0 through 5; default 1."),
            SnmpDeviceFault.AuthPasswordTooShort => Error(
                "The SNMPv3 authentication password (password) is shorter than 8 characters.",
                "Pass the password the agent holds for this user; RFC 3414 asks for at least 8 characters, and agents refuse shorter ones."),
            SnmpDeviceFault.PrivacyPasswordTooShort => Error(
                "snmpPrivacyPassword is shorter than 8 characters.",
                "Pass the privacy password the agent holds for this user; RFC 3414 asks for at least 8 characters."),
            SnmpDeviceFault.CredentialTooLong => Error(
                "The SNMPv3 user name is longer than 32 characters, or the community longer than 255 bytes.",
                "Pass the user or the community exactly as the agent is configured with it."),
            _ => null
        };
        // Past this point every value has been validated, so the assignments below cannot leave
        // the device half-updated.
        if (refusal is not null) return refusal;

        // The first and only writes to target; no earlier return has touched it.
        target.SnmpVersion = version;
        target.SnmpCommunity = community;
        target.SnmpSecurityLevel = securityLevel;
        target.SnmpAuthProtocol = authProtocol;
        target.SnmpPrivacyProtocol = privacyProtocol;
        target.SnmpPrivacyPassword = privacyPassword;
        target.SnmpTimeoutMs = timeout;
        target.SnmpRetries = retries;
        return null;
    }

    /// <summary>
    /// The reason an SNMP tag cannot be saved, or null when it is well formed.
    /// </summary>
    private static object? SnmpTagRefusal(
        Tag? existing,
        string? address,
        OpcUaDataType? requestedType,
        int? wireQuantity,
        int? eipPath,
        out OpcUaDataType snmpType)
    {
        // The out value must be set before any return, so a refused tag still reports Double to
        // the caller.
        snmpType = OpcUaDataType.Double;
        // A passed address is trimmed and wins even when it becomes empty, so a whitespace-only
        // address does not fall back to the existing tag's address. With neither an address nor an
        // existing tag, the empty string goes to the OID check.
        var candidate = (address?.Trim()) ?? existing?.Address ?? string.Empty;
        var fault = SnmpOid.Check(candidate);
        // Address faults are reported before anything else is checked, because the allowed value
        // types depend on a valid OID.
        if (fault != SnmpOidFault.None) return SnmpAddressRefusal(candidate, fault);

        // The value arrives whole: nothing needed to say how many byte make it up, and no path to let the driver
        // keep more than one controller's values apart.
        if ((wireQuantity is > 0) || (eipPath is > 0))
            return Error(
                "An SNMP tag carries no wireQuantity and no eipPath.",
                "Omit them: the OID names the object, and its value arrives whole.");

        // The set of value types this OID's object may be read as; the checks below take every
        // type decision from it.
        var allowed = SnmpValueTypes.At(candidate);
        var retained = existing?.OpcUaType;
        // Precedence: the requested type first, then the existing tag's type if the new address
        // still allows it, then the OID's natural type. For example, an existing Double tag moved
        // to an address that does not allow Double silently takes the natural type rather than
        // being refused.
        snmpType = requestedType ?? ((retained is not null && allowed.Contains(retained.Value)) ? retained.Value : SnmpValueTypes.NaturalAt(candidate));
        // A retained type is never refused here because it was already filtered; a requested type
        // outside the set is.
        if (!allowed.Contains(snmpType))
        {
            // The OID is parsed again only to name it and its syntax in the message.
            var oid = SnmpOid.Parse(candidate);
            return Error(
                $"{oid.Display} ({oid.Object?.Syntax}) cannot be read as {snmpType}.",
                $"Pass opcUaType as one of: {string.Join(", ", allowed)}, or omit it to take {SnmpValueTypes.NaturalAt(candidate)}.");
        }
        // Null means the tag may be saved, and snmpType holds the chosen type.
        return null;
    }

    /// <summary>
    /// Maps each OID fault to a message and a hint. The three shape faults (Malformed,
    /// ArcOutOfRange, InvalidStart) share one message, and any unlisted fault falls to the generic
    /// wording.
    /// </summary>
    private static object SnmpAddressRefusal(string address, SnmpOidFault fault) => fault switch
    {
        SnmpOidFault.Empty => Error(
            "An SNMP tag needs an OID.",
            "Pass address as dotted numbers (1.3.6.1.2.1.1.3.0) or a built-in name with its instance (sysUpTime.0, ifInOctets.2)."),
        SnmpOidFault.UnknownName => Error(
            $"'{address}' starts with a name the driver does not know.",
            "Use a name from driver_capabilities snmp.builtInNames, or write the OID in numbers: a vendor's MIB is not read."),
        SnmpOidFault.ColumnNeedsIndex => Error(
            $"'{address}' is a table column without the index of its row.",
            "Add the row's index after the name, e.g. ifInOctets.2 for interface 2 or upsInputVoltage.1 for input line 1."),
        SnmpOidFault.ScalarInstance => Error(
            $"'{address}' gives a single value an instance other than 0.",
            "A single value has one instance, .0 (sysUpTime.0), which may be left off."),
        SnmpOidFault.BranchNamesNoValue => Error(
            $"'{address}' names a branch of the tree, not a value.",
            "Write the numbers of the object under it, e.g. enterprises.318.1.1.1.2.2.1.0."),
        SnmpOidFault.Malformed
            or SnmpOidFault.ArcOutOfRange or SnmpOidFault.InvalidStart => Error(
                $"'{address}' is not an OID SNMP can carry.",
                "An OID starts with 0, 1 or 2 and a second number below 40, and has 2 to 128 numbers of " +
                "at most 4294967295, e.g. 1.3.6.1.4.1.318.1.1.1.2.2.1.0."),
        _ => Error(
            $"'{address}' is not an OID.",
            "Write dotted numbers such as 1.3.6.1.2.1.1.3.0, or a built-in name with its instance such as sysUpTime.0.")
    };

    /// <summary>
    /// Returns null for non-SNMP devices so callers can leave the SNMP block out. Secrets appear
    /// only as true or false for presence, never as their values.
    /// </summary>
    private static object? SnmpSummary(Device device)
    {
        if (device.DriverKind != DriverKind.Snmp) return null;
        // Computed from the whole stored device, including Username and Password, not just the
        // SNMP fields.
        var gap = SnmpEndpoint.MissingCredential(device);
        // v1 and v2c sign in with a community and carry none of the SNMPv3 credentials; listing nulls for them would
        // say the community was absent when it does not apply.
        bool v3 = device.SnmpVersion == SnmpVersion.V3;
        // authProtocol appears only when SnmpEndpoint.Authenticates is true for the stored version
        // and level, and privacyProtocol only when Encrypts is. Timeout and retries are shown for
        // every version.
        return new
        {
            version = device.SnmpVersion.ToString(),
            community = v3 ? (bool?)null : !string.IsNullOrEmpty(device.SnmpCommunity),
            securityLevel = v3 ? device.SnmpSecurityLevel.ToString() : null,
            authProtocol = v3 && SnmpEndpoint.Authenticates(device.SnmpVersion, device.SnmpSecurityLevel) ? device.SnmpAuthProtocol.ToString() : null,
            privacyProtocol = v3 && SnmpEndpoint.Encrypts(device.SnmpVersion, device.SnmpSecurityLevel) ? device.SnmpPrivacyProtocol.ToString() : null,
            privacyPassword = v3 ? !string.IsNullOrEmpty(device.SnmpPrivacyPassword) : (bool?)null,
            device.SnmpTimeoutMs,
            device.SnmpRetries,
            // What is short of the sign-in the device names, so an agent can say what to add rather than re-run
            // the write to find out; null when nothing is.
            missingCredential = gap == SnmpCredentialGap.None ? null : gap.ToString()
        };
    }

    private static readonly TimeSpan PrerequisiteLookPatience = TimeSpan.FromSeconds(10);
}
