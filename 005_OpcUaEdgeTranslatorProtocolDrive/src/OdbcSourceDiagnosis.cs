namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using Lab.Desktop.Domain.Components.Communication.Configuration;

    /// <summary>
    /// Checks the endpoint's data source or driver against those this computer has registered.
    /// It never says a source or driver is usable, only that it is missing or present only
    /// for 32-bit programs.
    /// </summary>
    internal static class OdbcSourceDiagnosis
    {
        /// <summary>The finding for the endpoint's source, or null when the source is present or
        /// the endpoint's text does not describe one.</summary>
        public static DevicePrerequisiteFinding Diagnose(DatabaseEndpoint endpoint, IOdbcRegistry registry)
        {
            ArgumentNullException.ThrowIfNull(endpoint);
            ArgumentNullException.ThrowIfNull(registry);
            var named = Named(endpoint);
            if (named is not { Name.Length: > 0 } source)
            {
                return null;
            }
            // True asks for the 64-bit view, false for the 32-bit one; the 64-bit drivers are also
            // listed in the finding.
            IReadOnlyList<string> installed = registry.Drivers(true);
            string lack;
            if (source.IsSource)
            {
                // A source is short only when its driver is missing in 64-bit but present in
                // 32-bit; if the driver is missing from both, nothing is reported, because the
                // driver manager's message already says so.
                lack = registry.DataSources(true).TryGetValue(source.Name, out string driver)
                    ? Has(installed, driver) ? null : Has(registry.Drivers(false), driver) ? "DataSourceOnly32" : null
                    : registry.DataSources(false).ContainsKey(source.Name) ? "DataSourceOnly32" : "DataSourceMissing";
            }
            else
            {
                lack = Has(installed, source.Name) ? null : Has(registry.Drivers(false), source.Name) ? "DriverOnly32" : "DriverMissing";
            }
            // The 64-bit driver list is sorted case-insensitively so the finding reads the same
            // whatever order the registry returns.
            return lack is null ? null : new DevicePrerequisiteFinding(
                DriverPrerequisite.OdbcDriver64, lack, source.Name, [.. installed.Order(StringComparer.OrdinalIgnoreCase)], Finding(lack, source.Name), installed.Count == 0
                    ? "This computer has no 64-bit ODBC driver."
                    : "The 64-bit ODBC drivers this computer has: " + string.Join("; ", installed.Order(StringComparer.OrdinalIgnoreCase)) + "."
            );
        }

        private static string Finding(string lack, string name)
        {
            return lack switch
            {
                "DataSourceOnly32" => "The data source \"" + name + "\" exists only for 32-bit programs: it was made in ODBC Data Sources (32-bit), or its driver is installed only in its 32-bit version.",
                "DataSourceMissing" => "This computer has no data source named \"" + name + "\".",
                "DriverOnly32" => "The ODBC driver \"" + name + "\" is installed on this computer only in its 32-bit version.",
                _ => "This computer has no ODBC driver named \"" + name + "\".",
            };
        }

        /// <summary>The source or driver the text names and whether it is a source; null when
        /// the text does not name one at all.</summary>
        private static (bool IsSource, string Name)? Named(DatabaseEndpoint endpoint)
        {
            if (!endpoint.OdbcIsConnectionText)
            {
                // A bare name is always a data source name, trimmed of the spaces the driver
                // manager also ignores.
                return (true, endpoint.Odbc.Trim());
            }
            DbConnectionStringBuilder parts;
            try
            {
                // The ODBC flag makes the builder follow ODBC rules for braces and quoting; text
                // it cannot parse gives no finding.
                parts = new DbConnectionStringBuilder(true) { ConnectionString = endpoint.Odbc };
            }
            catch (ArgumentException)
            {
                return null;
            }
            foreach (string key in parts.Keys)
            {
                // Keywords are trimmed; the first DSN or DRIVER decides, and a file data
                // source is not checked.
                string word = key.Trim();
                if (word.Equals("FILEDSN", StringComparison.OrdinalIgnoreCase))
                {
                    // A file data source is not in the registry, so nothing can be said about it.
                    return null;
                }
                bool source = word.Equals("DSN", StringComparison.OrdinalIgnoreCase);
                if (source || word.Equals("DRIVER", StringComparison.OrdinalIgnoreCase))
                {
                    return (source, Unbraced(parts[key] as string ?? string.Empty));
                }
            }
            return null;
        }

        /// <summary>A braced value's characters, the braces removed and a doubled brace taken
        /// to be one of them.</summary>
        private static string Unbraced(string value)
        {
            string trimmed = value.Trim();
            // A lone "{" or "}" is left as it is; for example {My}}Driver} becomes My}Driver.
            return trimmed.Length >= 2 && trimmed[0] == '{' && trimmed[^1] == '}'
                ? trimmed[1..^1].Replace("}}", "}", StringComparison.Ordinal).Trim()
                : trimmed;
        }

        private static bool Has(IReadOnlyList<string> names, string name)
        {
            return names.Any(each => string.Equals(each, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
