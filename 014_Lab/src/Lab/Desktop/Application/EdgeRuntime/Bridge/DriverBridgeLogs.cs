using System.Text.Json.Nodes;
using Serilog;
using Serilog.Events;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>Writes a driver helper's log line (see <see cref="DriverBridgeLogSink"/>) into the station's own log.</summary>
internal static class DriverBridgeLogs
{
    public static void Replay(JsonObject line, ILogger journal)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(journal);

        var level = Enum.TryParse((string?)line["level"], true, out LogEventLevel parsed) ? parsed : LogEventLevel.Information;
        var logger = journal.ForContext("DriverHelper", true);
        if (line["properties"] is JsonObject properties)
        {
            foreach (var (name, value) in properties)
            {
                // The station's own area and component stay; the helper's other named values come along.
                if (name is "Area" or "Component")
                {
                    continue;
                }

                logger = logger.ForContext(name, (string?)value);
            }
        }

        var message = (string?)line["message"] ?? string.Empty;
        if ((string?)line["exception"] is { Length: > 0 } failure)
        {
            logger.Write(level, "{DriverMessage:l} {DriverFailure:l}", message, failure);
        }
        else
        {
            logger.Write(level, "{DriverMessage:l}", message);
        }
    }
}
