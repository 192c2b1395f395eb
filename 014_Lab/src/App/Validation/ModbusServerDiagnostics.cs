/*
 * Writes the Modbus server's listening, configuration, client and refusal events to a Serilog
 * logger. Refusals pass through one shared RepeatedFailureTracker keyed by client host and
 * operation, so the first refusal of a streak logs a warning and later equal ones are folded into
 * summaries. LogRecovery reports the end of a streak, but only when the tracker hands back a
 * notice for that same key.
 */
using Serilog;

namespace App.Validation;

internal sealed class ModbusServerDiagnostics
{
    private const string Component = "Modbus server";

    /// <summary>
    /// Holds the refusal streaks shared by RecordRefusal and LogRecovery, so both must build the
    /// same operation key to meet.
    /// </summary>
    private readonly RepeatedFailureTracker failures;

    /// <summary>
    /// Creates the diagnostic log of the Modbus server using the supplied time source.
    /// </summary>
    public ModbusServerDiagnostics(TimeProvider? time = null) => failures = new RepeatedFailureTracker(time);

    private static ILogger Log => Lab.Desktop.Application.Diagnostics.AppLog.For(Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.Server, "Modbus server");

    public void LogListening(int l) => Log.Information("Modbus server listening on TCP port {Port}.", l);

    public void LogPortInUse(int l) => Log.Warning("Modbus server could not listen on TCP port {Port}: another program holds it.", l);

    public void LogListenError(int l, Exception n) => Log.Error(n, "Modbus server could not listen on TCP port {Port}.", l);

    public void LogStoppedListening(int l) => Log.Information("Modbus server stopped listening on TCP port {Port}.", l);

    public void LogConfigurationChange(string l) => Log.Information("Modbus server configuration: {Change:l}.", l);

    public void LogConfigurationError(string l, Exception n) => Log.Error(n, "Modbus server could not {Step:l}.", l);

    /// <summary>
    /// The DiagnosticDetail property marks these debug entries as detail, apart from the warnings
    /// and errors.
    /// </summary>
    public void LogClientConnected(string l, int n) => Log.ForContext("DiagnosticDetail", true).Debug("Modbus client {Client} connected; {Clients} connected now.", l, n);

    public void LogClientDisconnected(string l, int n) => Log.ForContext("DiagnosticDetail", true).Debug("Modbus client {Client} disconnected; {Clients} connected now.", l, n);

    /// <summary>
    /// An over-limit connection counts as a Connect refusal, so floods from one host are summarized
    /// like other refusals.
    /// </summary>
    public void RefuseClientOverLimit(string l, int n) => RecordRefusal(l, "Connect", $"the server already serves {n} clients");

    public void RecordRefusal(string l, string n, string o)
    {
        // Keying by host without the port means reconnects from new ports continue one streak,
        // while the message still shows the full client text.
        string text = HostOf(l);
        RepeatedFailureOperation target = new RepeatedFailureOperation("Modbus server", text, null, n);
        foreach (RepeatedFailureNotice item in failures.Observe(target, o))
        {
            // Notice kinds other than Started and Summary write nothing here.
            switch (item.Kind)
            {
                case RecoveryOutcome.Started:
                    Log.Warning("Modbus server refused {Operation:l} from {Client}: {Cause:l}. Repeated equal refusals will be summarized.", n, l, item.Cause);
                    break;
                case RecoveryOutcome.Summary:
                    Log.Warning("Modbus server still refuses {Operation:l} from {Client}: {SuppressedCount} equal refusal(s) over {DurationSeconds:F1}s ({TotalFailures} total). Cause: {Cause:l}", n, l, item.SuppressedCount, item.Duration.TotalSeconds, item.TotalFailures, item.Cause);
                    break;
            }
        }
    }

    public void LogRecovery(string l, string n)
    {
        RepeatedFailureOperation target = new RepeatedFailureOperation("Modbus server", HostOf(l), null, n);
        RepeatedFailureNotice? obj = failures.Recover(target);
        // A null notice means there is no refusal streak for this key, so nothing is logged.
        if (obj != null)
        {
            Log.Information("Modbus server answers {Operation:l} from {Client} again after {FailureCount} refusal(s) over {DurationSeconds:F1}s. Last cause: {Cause:l}", n, l, obj.TotalFailures, obj.Duration.TotalSeconds, obj.Cause);
        }
    }

    private static string HostOf(string l)
    {
        int num = l.LastIndexOf(':');
        if (num <= 0)
        {
            return l;
        }
        return l.Substring(0, num);
    }
}
