namespace App.Validation;

/// <summary>
/// Display labels for driver connection schemes.
/// </summary>
internal static class ProtocolNames
{
    /// <summary>Returns a stable label for driver-catalog grouping.</summary>
    public static string DisplayName(
        string? scheme) =>
        scheme?.Trim().ToLowerInvariant() switch
        {
            "modbus+tcp" => "Modbus TCP",
            "modbus+rtu" => "Modbus RTU",
            "opc.tcp" => "OPC UA client",
            "opc.da" => "OPC DA",
            "s7" => "Siemens S7",
            "eip" => "EtherNet/IP",
            "mcp" => "Mitsubishi MC",
            "ads" => "Beckhoff ADS",
            "bacnet" => "BACnet",
            "iec61850" => "IEC 61850",
            "ocpp" => "OCPP",
            "lorawan" => "LoRaWAN",
            "matter" => "Matter",
            "piwebapi" => "AVEVA PI Web API",
            "redfish" => "Redfish",
            "http" or "https" => "HTTP client",
            "mqtt" => "MQTT",
            "omron" => "Omron",
            "scpi" => "SCPI instruments",
            "nidaqmx" => "NI-DAQmx",
            "snmp" => "SNMP",
            "file" => "File",
            "simulated" => "Simulated driver",
            "mock" => "Mock driver",
            { Length: > 0 } named => named,
            _ => "Driver catalog",
        };
}
