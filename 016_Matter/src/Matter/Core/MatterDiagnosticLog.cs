using System.Globalization;
using Serilog;

namespace Matter.Core;

/// <summary>
/// The Matter driver's diagnostics: one entry per line, under the operation it belongs to
/// (session setup, commissioning, message exchange, discovery) and the node or session it concerns.
/// </summary>
internal static class MatterDiagnosticLog
{
    private static ILogger Log => Serilog.Log.ForContext("SourceContext", "Matter");

    internal static void WriteLine(ISession session, string operation, string format, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(session);
        Log.ForContext("Operation", operation).ForContext("Session", session.SessionId)
            .Debug("{Message:l}", Text(format, args));
    }

    internal static void WriteLine(ulong nodeId, string operation, string format, params object[] args)
    {
        Log.ForContext("Operation", operation).ForContext("NodeId", nodeId.ToString("X16", CultureInfo.InvariantCulture))
            .Debug("{Message:l}", Text(format, args));
    }

    internal static void WriteLine(string format, params object[] args)
    {
        Log.Debug("{Message:l}", Text(format, args));
    }

    internal static void Warning(string operation, string message)
    {
        Log.ForContext("Operation", operation).Warning("{Message:l}", message);
    }

    /// <summary>A text without arguments is written as it is, so braces in it need no escaping.</summary>
    private static string Text(string format, object[] args) =>
        args is { Length: > 0 } ? string.Format(CultureInfo.InvariantCulture, format, args) : format;
}
