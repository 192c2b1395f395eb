using System;

using global::Lab.Desktop.Application.Diagnostics;
using global::Lab.Desktop.Domain.Components.Communication.Primitives;
using global::S7CommPlusDriver;
using Serilog;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Where the S7CommPlus library writes its own account of a connection among the network log.
    /// </summary>
    internal static class S7CommPlusJournal
    {
        /// <summary>
        /// The prefix the library's lines keep among the network log's, so an operator finds the library's
        /// among the translator's.
        /// </summary>
        internal const string Prefix = "S7CommPlusDriver library:";

        /// <summary>
        /// Routes the library's lines into the network log.
        /// </summary>
        /// <remarks>
        /// Idempotent: attaching twice keeps the first sink.
        /// </remarks>
        public static void Attach()
        {
            // The ??= leaves any sink already set in place, including one set outside this class.
            S7CommPlusLog.Sink ??= Write;
        }

        /// <summary>
        /// Writes one line of the library's own log as the network log's.
        /// </summary>
        /// <remarks>
        /// A line that names an error is a <c>Warning</c> and the rest are <c>Debug</c>. Empty lines are
        /// dropped.
        /// </remarks>
        internal static void Write(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            // The network logger is fetched again for each line.
            var journal = AppLog.For(LogSource.Connector);

            // This is a substring match in any case, so a line with "Error" anywhere, even inside
            // a longer word, is a Warning.
            if (line.Contains("error", StringComparison.OrdinalIgnoreCase))
            {
                // The line goes in as a property, not as part of the template, so braces in it are
                // not read as holes. :l writes it without quotes.
                journal.Warning(Prefix + " {Line:l}", line.Trim());
            }
            else
            {
                journal.Debug(Prefix + " {Line:l}", line.Trim());
            }
        }
    }
}
