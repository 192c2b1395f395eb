/*
 * Holds process-wide static state (application instance, southbound client configuration,
 * telemetry context, working directory) that only code in this assembly can assign.
 */
using Opc.Ua;
using System.Collections.Concurrent;
using System.Timers;

namespace Opc.Ua.Edge.Translator
{
    public static class Program
    {
        /// <summary>
        /// The default! initializer only silences nullability warnings, so these reference
        /// properties stay null until assigned.
        /// </summary>
        public static Opc.Ua.Configuration.ApplicationInstance App { get; internal set; } = default!;

        public static ApplicationConfiguration SouthboundClientConfiguration { get; internal set; } = default!;

        public static ITelemetryContext Telemetry { get; internal set; } = default!;

        public static string WorkingDirectory { get; internal set; } = string.Empty;
    }
}
