using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Serilog;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The structured-diagnostic convention for the OPC UA client: an application
/// log under the "OPC UA client" ancestry, carrying the device and operation a
/// session failure is read against, with full-detail rendering opted in per
/// context.
/// </summary>
internal static class OpcUaDiagnosticLog
{
    public static ILogger For(string device, string operation, bool detail = false)
    {
        // Operation is always attached, so every entry can be read against the step that failed.
        var logger = AppLog.For(LogSource.Connector, "OPC UA client")
            .ForContext("Operation", operation);
        // A blank device adds no Device property at all, rather than an empty one.
        if (!string.IsNullOrWhiteSpace(device))
        {
            logger = logger.ForContext("Device", device);
        }

        return detail ? logger.ForContext("DiagnosticDetail", true) : logger;
    }
}
