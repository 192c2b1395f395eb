/*
 * Turns a typed station port into either a number or a localized refusal message. TryReadNumber
 * parses any integer through BigInteger, so oversized text still succeeds with a clamped value,
 * while unparsable text yields false with port set to 0. Of passes the port and the other
 * configured ports to StationPortRule, then maps the clash kind it returns to a resource string.
 * Range supplies the message about the allowed range.
 */
using System.Globalization;
using System.Numerics;
using Lab.Desktop.Application.Services.Settings;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

internal static class StationPortRefusal
{
    // Values outside the int range are clamped to int.MinValue or int.MaxValue.
    internal static bool TryReadNumber(string text, out int port) =>
        BigInteger.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? (port = number > int.MaxValue ? int.MaxValue
                    : number < int.MinValue ? int.MinValue
                    : (int)number) is var _
                || true
            : (port = 0) == 0 && false;

    internal static string Range(IStringLocalizer text) => text["Server_PortRange"].Value;

    /// <summary>
    /// The port is formatted with the invariant culture and inserted into the message, so 8080
    /// appears as "8080" in every language. A rule result outside the six listed clashes returns
    /// null, meaning there is nothing to refuse.
    /// </summary>
    internal static string Of(int port, int? webPort, int? agentPort, int? opcUaPort, bool isFree,
        IStringLocalizer text, int? modbusPort = null, int? brokerPort = null) =>
        (StationPortRule.Of(port, webPort, agentPort, opcUaPort, isFree, modbusPort, brokerPort), port.ToString(CultureInfo.InvariantCulture)) switch
        {
            (StationPortClash.WebServer, var number) => text["Remote_PortIsWebServer", number].Value,
            (StationPortClash.AgentAccess, var number) => text["Remote_PortIsAgentAccess", number].Value,
            (StationPortClash.OpcUaServer, var number) => text["Remote_PortIsOpcUaServer", number].Value,
            (StationPortClash.ModbusServer, var number) => text["Remote_PortIsModbusServer", number].Value,
            (StationPortClash.MqttBroker, var number) => text["Remote_PortIsMqttBroker", number].Value,
            (StationPortClash.InUse, var number) => text["Remote_PortInUse", number].Value,
            _ => null,
        };
}
