/*
 * Writes the MQTT broker's events to the application log under one component source, and groups
 * repeated client refusals. Listening, configuration, entry and client events go straight to the
 * log at fixed levels. Refusals pass through a RepeatedFailureTracker that is keyed by component,
 * client host and operation, and it decides which refusals produce a message.
 * ReportConnectionRecovered ends a run of refusals for a host. Because the tracker belongs to each
 * instance, refusals are only grouped within the same BrokerLog.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Serilog;
using App.Validation;

namespace App.Mqtt
{
    /// <summary>
    /// Reports the MQTT broker's facts into the application's log.
    /// </summary>
    internal sealed class BrokerLog
    {
        private const string ComponentName = "MQTT broker";

        /// <summary>
        /// Shared by ReportRefusal and ReportConnectionRecovered, which must build equal keys for a
        /// recovery to close a run of refusals.
        /// </summary>
        private readonly RepeatedFailureTracker failureTracker;

        /// <summary>
        /// The optional TimeProvider is handed to the tracker unchanged.
        /// </summary>
        public BrokerLog(System.TimeProvider time = null) => failureTracker = new RepeatedFailureTracker(time);

        /// <summary>
        /// Because this is an expression-bodied property, the logger is fetched again on each use
        /// rather than cached.
        /// </summary>
        private static Serilog.ILogger Log => AppLog.For(LogSource.App, ComponentName);

        public void ReportListening(int port) =>
            Log.Information("MQTT broker listening on TCP port {Port}.", port);

        /// <summary>
        /// Another program already holds the port. A warning, not an error: it is a fact
        /// about the machine, not about this code.
        /// </summary>
        public void ReportPortInUse(int port) =>
            Log.Warning("MQTT broker could not listen on TCP port {Port}: another program holds it.", port);

        public void ReportListenError(int port, System.Exception exception) =>
            Log.Error(exception, "MQTT broker could not listen on TCP port {Port}.", port);

        public void ReportListeningStopped(int port) =>
            Log.Information("MQTT broker stopped listening on TCP port {Port}.", port);

        /// <summary>
        /// The Serilog ":l" format writes the string literally, without the quotes Serilog would
        /// otherwise add around it.
        /// </summary>
        public void ReportConfigurationChange(string change) =>
            Log.Information("MQTT broker configuration: {Change:l}.", change);

        public void ReportStepFailure(string step, System.Exception exception) =>
            Log.Error(exception, "MQTT broker could not {Step:l}.", step);

        public void ReportEntryRegistered(string name, bool added, int port) =>
            Log.Information(added
                ? "MQTT broker added the entry {Name} under the MQTT driver, on 127.0.0.1 port {Port}."
                : "MQTT broker brought the entry {Name} under the MQTT driver to 127.0.0.1 port {Port}.",
                name, port);

        public void ReportEntryRegistrationFailure(System.Exception exception) =>
            Log.Error(exception, "MQTT broker could not keep the entry This station under the MQTT driver; the next change of the broker tries again.");

        /// <summary>
        /// The DiagnosticDetail property tags per-client traffic, which is logged only at Debug
        /// level.
        /// </summary>
        public void ReportClientConnected(string clientId, string address, int clients) =>
            Log.ForContext("DiagnosticDetail", true).Debug("MQTT client {ClientId} connected from {Address}; {Clients} connected now.", clientId, address, clients);

        public void ReportClientDisconnected(string clientId, string address, int clients) =>
            Log.ForContext("DiagnosticDetail", true).Debug("MQTT client {ClientId} disconnected from {Address}; {Clients} connected now.", clientId, address, clients);

        public void ReportAuthenticationRefused(string clientAddress) => ReportRefusal(clientAddress, "the connection", "the username or the password is not the one the broker holds");

        /// <summary>
        /// Another client beyond the broker's concurrent-client cap.
        /// </summary>
        public void ReportClientLimitReached(string clientAddress, int clientLimit) => ReportRefusal(clientAddress, "the connection", $"the broker already takes {clientLimit} clients");

        /// <summary>
        /// The connection is admitted again, after at least one refusal.
        /// </summary>
        public void ReportConnectionRecovered(string clientAddress)
        {
            // This uses the same operation text as both refusal kinds. Authentication and
            // client-limit refusals from one host therefore share a single run, and one recovery
            // closes it.
            var key = new RepeatedFailureOperation(ComponentName, Host(clientAddress), null, "the connection");
            var transition = failureTracker.Recover(key);
            // A null transition yields no message.
            if (transition != null)
            {
                Log.Information(
                    "MQTT broker accepts the connection from {Client} again after {FailureCount} refusal(s) over {DurationSeconds:F1}s. Last cause: {Cause:l}",
                    clientAddress, transition.TotalFailures, transition.Duration.TotalSeconds, transition.Cause);
            }
        }

        private void ReportRefusal(string clientAddress, string operation, string cause)
        {
            var key = new RepeatedFailureOperation(ComponentName, Host(clientAddress), null, operation);
            // Observe can yield several transitions or none. The switch ignores any kind other
            // than Started and Summary.
            foreach (var transition in failureTracker.Observe(key, cause))
            {
                switch (transition.Kind)
                {
                    case RecoveryOutcome.Started:
                        Log.Warning("MQTT broker refused {Operation:l} from {Client}: {Cause:l}. Repeated equal refusals will be summarized.", operation, clientAddress, transition.Cause);
                        break;
                    case RecoveryOutcome.Summary:
                        Log.Warning("MQTT broker still refuses {Operation:l} from {Client}: {SuppressedCount} equal refusal(s) over {DurationSeconds:F1}s ({TotalFailures} total). Cause: {Cause:l}",
                            operation, clientAddress, transition.SuppressedCount, transition.Duration.TotalSeconds, transition.TotalFailures, transition.Cause);
                        break;
                }
            }
        }

        private static string Host(string clientAddress)
        {
            var colon = clientAddress.LastIndexOf(':');
            // A colon at index 0, or no colon at all, keeps the address whole.
            return colon > 0 ? clientAddress[..colon] : clientAddress;
        }
    }
}
