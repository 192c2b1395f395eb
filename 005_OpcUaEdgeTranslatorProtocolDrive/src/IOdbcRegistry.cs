using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>The ODBC drivers and data sources this computer has registered, in its 64-bit or its 32-bit view.</summary>
    internal interface IOdbcRegistry
    {
        /// <summary>The names of the installed ODBC drivers.</summary>
        IReadOnlyList<string> Drivers(bool is64Bit);

        /// <summary>The data source names, each with the name of the driver it uses.</summary>
        IReadOnlyDictionary<string, string> DataSources(bool is64Bit);
    }

    /// <summary>
    /// The ODBC registrations as Windows keeps them in its registry (machine-wide and the current user's data
    /// sources). A computer without a Windows registry has none.
    /// </summary>
    internal sealed class WindowsOdbcRegistry : IOdbcRegistry
    {
        private const string DriversKey = @"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers";
        private const string SourcesKey = @"SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources";

        public IReadOnlyList<string> Drivers(bool is64Bit)
        {
            if (!OperatingSystem.IsWindows())
            {
                return [];
            }

            using RegistryKey? drivers = Open(RegistryHive.LocalMachine, is64Bit, DriversKey);
            // A driver is listed with the value "Installed".
            return drivers is null
                ? []
                : drivers.GetValueNames()
                    .Where(name => string.Equals(drivers.GetValue(name) as string, "Installed", StringComparison.OrdinalIgnoreCase))
                    .ToList();
        }

        public IReadOnlyDictionary<string, string> DataSources(bool is64Bit)
        {
            var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!OperatingSystem.IsWindows())
            {
                return sources;
            }

            // The user's sources are read after the machine's, so a user source of the same name is the one used.
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                using RegistryKey? key = Open(hive, is64Bit, SourcesKey);
                foreach (string name in key?.GetValueNames() ?? [])
                {
                    sources[name] = key!.GetValue(name) as string ?? string.Empty;
                }
            }

            return sources;
        }

        [SupportedOSPlatform("windows")]
        private static RegistryKey? Open(RegistryHive hive, bool is64Bit, string path)
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, is64Bit ? RegistryView.Registry64 : RegistryView.Registry32);
            return root.OpenSubKey(path);
        }
    }
}
