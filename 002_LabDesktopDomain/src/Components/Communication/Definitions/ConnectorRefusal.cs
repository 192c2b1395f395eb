/*
 * Turns a refusal reason plus its ordered arguments into one user-facing English sentence. Callers
 * build a ConnectorRefusal through For, which gathers any number of arguments. ToString looks up
 * the reason's format string in Sentence and fills its numbered placeholders from Arguments using
 * the invariant culture, so numbers print the same on every machine. Many pairs or triples of
 * reasons share one sentence, so several codes give identical text. Each format expects its
 * arguments in a fixed order, and the caller of For must supply them in that order.
 */
namespace Lab.Desktop.Domain.Components.Communication.Definitions;

using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// Reason picks the sentence and Arguments fills its placeholders by position: the first argument
/// goes into {0}, the second into {1}, and so on. As a record it has value equality, but Arguments
/// is compared as a list reference. Two refusals with the same reason and separately built but
/// equal argument arrays are therefore not equal.
/// </summary>
public sealed record ConnectorRefusal(
    ConnectorRefusalReason Reason,
    IReadOnlyList<object> Arguments
)
{
    /// <summary>
    /// The params array is stored as Arguments, so the caller only lists values after the reason.
    /// For(reason) with no values gives an empty array, which suits the sentences that have no
    /// placeholders. Example: For(ConnectorRefusalReason.UnitIdTakenOnLine, 5, "L1", "Pump") later
    /// reads "Unit id 5 on serial line 'L1' already belongs to device 'Pump'. Choose another unit
    /// id."
    /// </summary>
    public static ConnectorRefusal For(
        ConnectorRefusalReason reason, params object[] arguments
    ) => new(reason, arguments);

    /// <summary>
    /// The invariant culture keeps numeric arguments free of locale digit grouping and decimal
    /// marks. The collection expression copies Arguments into a fresh object array for
    /// string.Format. Arguments beyond the highest placeholder are ignored. If there are fewer
    /// arguments than a placeholder index needs, string.Format throws a FormatException. A null
    /// Arguments makes Select throw before any formatting happens. An unmapped Reason lets
    /// Sentence's ArgumentOutOfRangeException escape from ToString. Example: SerialLineHoldsDevices
    /// with ("North", 3) yields "Serial line 'North' contains 3 Devices. Confirm cascade deletion
    /// explicitly to remove the line, its Devices and their Tags."
    /// </summary>
    public override string ToString() => string.Format(
        System.Globalization.CultureInfo.InvariantCulture,
        Sentence(Reason),
        [.. Arguments.Select(argument => argument)]
    );

    /// <summary>
    /// Each arm returns a composite format string whose {n} indices fix how many arguments, and in
    /// what order, the refusal must carry. Reasons joined by "or" are synonyms that share one text.
    /// Singular and plural texts are separate reasons, so callers choose the "one Device" reason
    /// for a count of 1 rather than passing 1 to the plural text. NameAlreadyRegistered uses only
    /// {1}, so it needs at least two arguments, and the first one is not shown. Arms with no
    /// placeholders ignore every argument. Any reason without an arm reaches the discard arm and
    /// throws ArgumentOutOfRangeException carrying the reason's value. Because of that, a new
    /// reason must get an arm here before it is ever formatted.
    /// </summary>
    private static string Sentence(ConnectorRefusalReason reason) => reason switch
    {
        ConnectorRefusalReason.SerialLineHoldsOneDevice or ConnectorRefusalReason.SerialLineHasDevice =>
            "Serial line '{0}' contains 1 Device. Confirm cascade deletion explicitly to remove the line, its Devices and their Tags.",
        ConnectorRefusalReason.SerialLineHoldsDevices or ConnectorRefusalReason.SerialLineHasDevices =>
            "Serial line '{0}' contains {1} Devices. Confirm cascade deletion explicitly to remove the line, its Devices and their Tags.",
        ConnectorRefusalReason.SerialLineMissing or ConnectorRefusalReason.SerialLineNotFound =>
            "Serial line '{0}' does not exist. Select an existing line and retry.",
        ConnectorRefusalReason.SerialLineGone or ConnectorRefusalReason.SerialLineReferenceNotFound =>
            "Serial line '{0}' no longer exists. Reload and retry.",
        ConnectorRefusalReason.DeviceNeedsSerialLine or ConnectorRefusalReason.DeviceMissingSerialLine =>
            "Device '{0}' must reference an existing serial line.",

        ConnectorRefusalReason.TransactionIntervalOutOfRange or ConnectorRefusalReason.MinimumTransactionIntervalOutOfRange =>
            "Minimum transaction interval must be between {0} and {1} ms.",
        ConnectorRefusalReason.UnitIdOutOfRange =>
            "Unit id must be between {0} and {1}.",
        ConnectorRefusalReason.BaudRateNotPositive or ConnectorRefusalReason.InvalidBaudRate =>
            "Baud rate must be greater than zero.",
        ConnectorRefusalReason.ResponseTimeoutOutOfRange =>
            "Response timeout must be between {0} and {1} ms.",
        ConnectorRefusalReason.SerialLineLockedWhileEnabled or ConnectorRefusalReason.RunningInterfaceCannotBeChanged =>
            "Disable serial line '{0}' and save it before changing its port, baud rate, serial format, transmission mode or response timeout.",
        ConnectorRefusalReason.SerialPortTakenByLine =>
            "Serial port {0} already belongs to line '{1}'. Select another port.",
        ConnectorRefusalReason.UnitIdTakenOnLine =>
            "Unit id {0} on serial line '{1}' already belongs to device '{2}'. Choose another unit id.",
        ConnectorRefusalReason.SerialLineChangedDuringChange =>
            "The persisted serial line changed while the configuration operation was starting. Reload and retry the change.",

        ConnectorRefusalReason.SerialLineIdRequired =>
            "A stable Modbus RTU line id is required.",
        ConnectorRefusalReason.SerialLineGoneOnEdit =>
            "Modbus RTU serial line {0} no longer exists; reload and retry the edit.",
        ConnectorRefusalReason.SerialLineTimingChanged =>
            "The persisted Modbus RTU timing changed while the runtime update was starting; reload and retry the edit.",
        ConnectorRefusalReason.ConnectorBusyWithAnotherChange =>
            "The live Connector has another pending configuration change; retry the Modbus RTU timing edit after that change finishes.",
        ConnectorRefusalReason.SerialLineNotInDriver =>
            "The live Modbus RTU driver did not recognize serial line {0}; retry the edit.",
        ConnectorRefusalReason.SerialPortRequired or ConnectorRefusalReason.DnpGatewayPortRequired =>
            "A serial port is required.",
        ConnectorRefusalReason.SerialPortNameNotRepresentable or ConnectorRefusalReason.DnpGatewayPortInvalid =>
            "The serial port name contains characters that cannot be represented in a device endpoint.",
        ConnectorRefusalReason.RtuModeNeedsEightDataBits =>
            "Serial format {0} has 7 data bits, which an RTU frame cannot carry. Choose a format with 8 data bits, or set the transmission mode to ASCII.",
        ConnectorRefusalReason.DiscoveryLineMismatch =>
            "The selected Modbus RTU line does not match the discovery scope.",
        ConnectorRefusalReason.StartUnitIdOutOfRange =>
            "Start unit id must be between {0} and {1}.",
        ConnectorRefusalReason.EndUnitIdOutOfRange =>
            "End unit id must be between {0} and {1}.",
        ConnectorRefusalReason.UnitIdRangeNotAscending =>
            "The unit-id range must be ascending.",
        ConnectorRefusalReason.PortOutOfRange or ConnectorRefusalReason.PortNotInRange =>
            "Port must be between {0} and {1}.",
        ConnectorRefusalReason.ScanTooManyProbes =>
            "This scan would send {0} probes; reduce the network or unit-id range to {1} or fewer.",
        ConnectorRefusalReason.DiscoveryTargetRequired =>
            "Enter one IPv4 host or CIDR (maximum /24).",
        ConnectorRefusalReason.InvalidCidr =>
            "'{0}' is not a valid IPv4 CIDR.",
        ConnectorRefusalReason.CidrPrefixOutOfRange =>
            "The CIDR prefix must be between /24 and /32.",
        ConnectorRefusalReason.InvalidIpv4Address =>
            "'{0}' is not a valid four-octet IPv4 address.",
        ConnectorRefusalReason.UnitIdListRequired =>
            "Enter at least one unit id (0-255).",
        ConnectorRefusalReason.UnitIdListMalformed =>
            "Unit ids must be values or ranges separated by commas.",
        ConnectorRefusalReason.InvalidUnitIdRange =>
            "'{0}' is not a valid unit-id range.",
        ConnectorRefusalReason.UnitIdRangeTokenNotAscending =>
            "Unit-id range '{0}' must be ascending.",
        ConnectorRefusalReason.InvalidUnitId =>
            "'{0}' is not a valid unit id (0-255).",
        ConnectorRefusalReason.CertificateFileEmpty or ConnectorRefusalReason.OpcUaClientCertificateMissing =>
            "The certificate file is empty.",
        ConnectorRefusalReason.ClientCertificateGone or ConnectorRefusalReason.OpcUaClientCertificateNotFound =>
            "The OPC UA client certificate no longer exists.",
        ConnectorRefusalReason.EquipmentCertificateGone =>
            "The OPC UA equipment certificate no longer exists.",
        ConnectorRefusalReason.ServerConfigurationUnreadable =>
            "The stored server configuration could not be read, so saving is disabled to protect it. Check the journal and restart the application.",
        ConnectorRefusalReason.SerialPortBusyWithDiscovery or ConnectorRefusalReason.PortBusyForDiscovery =>
            "Serial port {0} is being used by device discovery. Wait for discovery to finish or cancel it, then retry.",
        ConnectorRefusalReason.SerialPortBusyWithConfiguration or ConnectorRefusalReason.PortBusyForConfiguration =>
            "Serial port {0} is being used by a device configuration change. Wait for the change to finish, then retry.",
        ConnectorRefusalReason.SerialPortBusyWithAnotherOperation or ConnectorRefusalReason.PortBusyForOtherOperation =>
            "Serial port {0} is being used by another operation. Wait for it to finish, then retry.",
        ConnectorRefusalReason.RuntimeAssetRemovalUnconfirmed =>
            "The runtime did not confirm removal of asset {0}; its external resources could still be in use.",
        ConnectorRefusalReason.RuntimeAssetsRemovalUnconfirmed =>
            "The runtime did not confirm removal of assets {0}; their external resources could still be in use.",
        ConnectorRefusalReason.DiscoveryLineMissing =>
            "Modbus RTU serial line '{0}' does not exist. Reload and select an existing line.",
        ConnectorRefusalReason.DiscoveryLineDeleted =>
            "Serial line '{0}' was deleted while discovery was starting. Reload and retry.",
        ConnectorRefusalReason.DiscoveryLinePortChanged =>
            "Serial line '{0}' changed ports while discovery was starting. Reload and retry.",
        ConnectorRefusalReason.DiscoveryLineActive or ConnectorRefusalReason.SerialLineIsBusy =>
            "Serial line '{0}' ({1}) is active through device '{2}'. Disable the line before discovery; the app will not interrupt or re-enable it automatically.",
        ConnectorRefusalReason.OpcUaPortOutOfRange =>
            "The OPC UA port must be between {0} and {1}.",
        ConnectorRefusalReason.OpcUaPortInUse or ConnectorRefusalReason.PortInUse or ConnectorRefusalReason.ServerPortInUse =>
            "Port {0} is already in use by another application on this computer, so the OPC UA server stayed stopped. Choose another listen port and start the server again.",
        ConnectorRefusalReason.OpcUaPortRefused or ConnectorRefusalReason.ServerPortNotAllowed =>
            "Windows did not let this application open port {0}, so the OPC UA server stayed stopped. The port usually sits in a range the system reserves for Hyper-V, WSL or Docker. Choose another listen port and start the server again.",
        ConnectorRefusalReason.MqttBrokerIdRequired =>
            "A stable MQTT broker id is required.",
        ConnectorRefusalReason.MqttBrokerHostRequired =>
            "Enter the broker's host name or IP address before the broker is enabled.",
        ConnectorRefusalReason.MqttBrokerHostNotRead =>
            "'{0}' is not a broker address. Write the broker's host name or IP address, optionally as mqtt://host:port or mqtts://host:port.",
        ConnectorRefusalReason.MqttKeepAliveOutOfRange =>
            "Keep-alive must be between {0} and {1} seconds.",
        ConnectorRefusalReason.MqttClientIdInvalid =>
            "The client id must be 1 to {0} characters, with no control characters.",
        ConnectorRefusalReason.MqttClientIdTaken =>
            "Client id '{0}' already belongs to broker '{1}'. Two sessions with one client id push each other off the broker: choose another.",
        ConnectorRefusalReason.MqttBrokerHoldsOneDevice or ConnectorRefusalReason.MqttBrokerHasDevice =>
            "Broker '{0}' contains 1 Device. Confirm cascade deletion explicitly to remove the broker, its Device and its Tags.",
        ConnectorRefusalReason.MqttBrokerHoldsDevices or ConnectorRefusalReason.MqttBrokerHasDevices =>
            "Broker '{0}' contains {1} Devices. Confirm cascade deletion explicitly to remove the broker, its Devices and their Tags.",
        ConnectorRefusalReason.MqttBrokerMissing or ConnectorRefusalReason.MqttBrokerNotFound =>
            "MQTT broker '{0}' does not exist. Select an existing broker and retry.",
        ConnectorRefusalReason.MqttBrokerGone or ConnectorRefusalReason.MqttBrokerReferenceNotFound =>
            "MQTT broker '{0}' no longer exists. Reload and retry.",
        ConnectorRefusalReason.MqttPublishPrefixInvalid =>
            "The topic prefix cannot hold + or #, start with $ or hold a character no topic may hold.",
        ConnectorRefusalReason.MqttBrokerIsThisStation or ConnectorRefusalReason.MqttBrokerStationEnabled or ConnectorRefusalReason.ThisStationStillOn =>
            "Broker '{0}' is how this station reads its own MQTT broker, so it stays while that broker is on. Turn the MQTT broker off under Servers first.",
        ConnectorRefusalReason.DeviceNeedsMqttBroker or ConnectorRefusalReason.DeviceMissingMqttBroker =>
            "MQTT device '{0}' must reference an existing broker.",
        ConnectorRefusalReason.SparkplugGroupRequired =>
            "A Sparkplug B device needs its group id.",
        ConnectorRefusalReason.SparkplugEdgeNodeRequired =>
            "A Sparkplug B device needs its edge node id.",
        ConnectorRefusalReason.SparkplugIdInvalid or ConnectorRefusalReason.InvalidSparkplugIdentity or ConnectorRefusalReason.SparkplugGroupIdInvalid =>
            "'{0}' cannot be a Sparkplug B id: it may not contain '/', '+' or '#'.",
        ConnectorRefusalReason.SparkplugDeviceTaken or ConnectorRefusalReason.SparkplugIdentityClaimed =>
            "Sparkplug B device {0} on broker '{1}' already belongs to device '{2}'.",
        ConnectorRefusalReason.MqttDiscoveryBrokerMismatch =>
            "The selected MQTT broker does not match the discovery scope.",
        ConnectorRefusalReason.MqttDiscoveryListenOutOfRange =>
            "The listening time must be between {0} and {1} seconds.",
        ConnectorRefusalReason.MqttDiscoveryTopicFilterInvalid =>
            "'{0}' is not a topic filter: '#' may only stand alone as the last level, and '+' alone in a level.",
        ConnectorRefusalReason.MqttDiscoveryBrokerMissing =>
            "MQTT broker '{0}' does not exist. Reload and select an existing broker.",
        ConnectorRefusalReason.GenericDeviceInvalid =>
            "Device '{0}' has a setting its driver cannot use. Open it and correct the field its panel marks.",
        ConnectorRefusalReason.GenericTagInvalid =>
            "Tag '{0}' has a setting its driver cannot use. Open it and correct the field its panel marks.",
        ConnectorRefusalReason.SerialLineOfAnotherDriver or ConnectorRefusalReason.DeviceDriverIncompatibleWithLine =>
            "Serial line '{0}' belongs to the {1} driver, not to {2}. Select a line of the device's driver.",
        ConnectorRefusalReason.ScpiDeviceInvalid =>
            "Instrument '{0}' has a setting the SCPI driver cannot use. Open it and correct the field its panel marks.",
        ConnectorRefusalReason.ScpiTagInvalid =>
            "Tag '{0}' has a setting the SCPI driver cannot use. Open it and correct the field the tag panel marks.",
        ConnectorRefusalReason.DaqmxDeviceInvalid =>
            "Device '{0}' names an NI-DAQmx device the driver cannot read. Open it and correct the device name its panel marks.",
        ConnectorRefusalReason.DaqmxTagInvalid =>
            "Tag '{0}' has a setting the NI-DAQmx driver cannot use. Open it and correct the field the tag panel marks.",
        ConnectorRefusalReason.SnmpDeviceInvalid =>
            "Device '{0}' has an SNMP setting its driver cannot use. Open it and correct the field its panel marks.",
        ConnectorRefusalReason.SnmpTagInvalid =>
            "Tag '{0}' names no OID the SNMP driver can read. Open it and correct the address the tag panel marks.",

        ConnectorRefusalReason.SnmpDiscoveryHostRequired =>
            "Type the address of the SNMP agent to scan.",
        ConnectorRefusalReason.SnmpDiscoveryPortOutOfRange =>
            "The agent's port must be between 1 and 65535.",
        ConnectorRefusalReason.SnmpDiscoveryCommunityRequired =>
            "Type the community the agent answers to, at most 255 bytes.",
        ConnectorRefusalReason.SnmpDiscoveryV3NeedsDevice =>
            "An SNMPv3 agent is scanned through its device, which holds its user and passwords. Add the device, then pick it as the agent to scan.",
        ConnectorRefusalReason.SnmpDiscoveryDeviceMissing or ConnectorRefusalReason.DiscoveryTargetMissing =>
            "The SNMP device picked to scan no longer exists. Pick another agent to scan.",
        ConnectorRefusalReason.SnmpDiscoveryDeviceIncomplete =>
            "Device '{0}' still lacks its host or a credential its agent needs. Complete its SNMP card first.",
        ConnectorRefusalReason.SnmpDiscoverySubtreeInvalid =>
            "'{0}' is not an OID to walk. Write it in numbers or under a standard name, e.g. enterprises.318.",
        ConnectorRefusalReason.SnmpDiscoveryNothingToWalk =>
            "Tick at least one subtree, or name one to walk.",
        ConnectorRefusalReason.MqttSilenceTimeoutOutOfRange =>
            "The maximum time without a message must be from 0 to {0} s.",
        ConnectorRefusalReason.SnmpDiscoveryHostUnreadable =>
            "'{0}' is not the address of an SNMP agent. Write its host name or IP address, optionally with its port, for example 192.168.0.30 or 192.168.0.30:161.",
        ConnectorRefusalReason.FileDeviceInvalid =>
            "Device '{0}' has a file setting its driver cannot use. Open it and correct the field its panel marks.",
        ConnectorRefusalReason.FileTagInvalid =>
            "Tag '{0}' does not say where its value is in the file, or writes where its device does not allow it. Open it and correct the field the tag panel marks.",
        ConnectorRefusalReason.FileDiscoveryFolderRequired =>
            "Type the folder the file is in.",
        ConnectorRefusalReason.FileDiscoveryFolderInvalid =>
            "'{0}' is not a folder this station can read. Write a full path, for example C:\\Test or \\\\server\\tests.",
        ConnectorRefusalReason.FileDiscoveryNameInvalid =>
            "'{0}' is not the name of a file inside the folder.",
        ConnectorRefusalReason.FileDiscoveryDeviceMissing or ConnectorRefusalReason.DiscoveryTargetUnavailable =>
            "The device picked to scan no longer exists. Pick another file to scan.",
        ConnectorRefusalReason.FileDiscoveryDeviceIncomplete =>
            "Device '{0}' has no folder or no file yet, or has a setting its driver cannot use. Complete its Folder and file card first.",
        ConnectorRefusalReason.DatabaseDeviceInvalid =>
            "Device '{0}' has a database setting its driver cannot use. Open it and correct the field its panel marks.",
        ConnectorRefusalReason.DatabaseTagInvalid =>
            "Tag '{0}' does not say where its value is in the database, or has a query or a write command its driver refuses. Open it and correct the field the tag panel marks.",
        ConnectorRefusalReason.DatabaseDiscoveryDeviceMissing or ConnectorRefusalReason.ConnectionProfileMustMatchDriver =>
            "The device picked to scan no longer exists. Pick another device to scan.",
        ConnectorRefusalReason.DatabaseDiscoveryDeviceIncomplete =>
            "Device '{0}' does not say yet where its database is, or has a setting its driver cannot use. Complete its Database card first.",
        ConnectorRefusalReason.DatabaseDiscoveryTablesInvalid =>
            "'{0}' is not a table name or pattern. Write a name, or a pattern where * stands for any characters, without a schema or quotes.",
        ConnectorRefusalReason.NetDaqDeviceInvalid =>
            "Device '{0}' has a base channel number outside 1 to 99. Open it and correct the field its panel marks.",
        ConnectorRefusalReason.NetDaqTagInvalid =>
            "Tag '{0}' has a setting the Fluke NetDAQ driver cannot use. Open it and correct the field the tag panel marks.",
        ConnectorRefusalReason.NetDaqBaseChannelTaken =>
            "Base channel {0} already belongs to Fluke NetDAQ device '{1}'. Choose another base channel number.",
        ConnectorRefusalReason.NameAlreadyRegistered =>
            "A broker named '{1}' already exists. Choose another name.",
        ConnectorRefusalReason.ServerNotLoaded =>
            "The server configuration has not been read yet. Wait a moment, then retry.",
        ConnectorRefusalReason.DiscoveryDeviceHostMissing =>
            "The device picked to scan no longer exists or has no host yet. Pick another device to scan, or complete its host first.",
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
    };
}
