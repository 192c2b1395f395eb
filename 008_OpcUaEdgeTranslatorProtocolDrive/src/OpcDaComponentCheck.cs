using System;
using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Checks, from the machine's COM registration alone, whether the classic
    /// OPC DA core components are in place: the server enumerator (OpcEnum)
    /// and the proxy/stub libraries for the Data Access interfaces. No server
    /// is created or called; only the registry and the files it names are
    /// looked at.
    /// </summary>
    internal static class OpcDaComponentCheck
    {
        internal static readonly string[] DataAccessInterfaces =
        {
            "{39C13A4D-011E-11D0-9675-0020AFD8ADB3}",
            "{39C13A50-011E-11D0-9675-0020AFD8ADB3}",
            "{39C13A52-011E-11D0-9675-0020AFD8ADB3}",
            "{39C13A54-011E-11D0-9675-0020AFD8ADB3}",
        };

        /// <summary>The server enumerator (OpcEnum).</summary>
        internal const string ServerListClass = "{13486D51-4821-11D2-A494-3CB306C10000}";

        /// <summary>The server enumerator's interface.</summary>
        internal const string ServerListInterface = "{13486D50-4821-11D2-A494-3CB306C10000}";

        /// <summary>
        /// Returns the components that are missing, or null when the registry
        /// could not be read.
        /// </summary>
        public static OpcDaComponents? Missing(IComRegistry registry)
        {
            ArgumentNullException.ThrowIfNull(registry);

            try
            {
                var missing = OpcDaComponents.None;

                if (!HasServerEnumerator(registry))
                {
                    missing |= OpcDaComponents.ServerEnumerator;
                }

                foreach (var iid in DataAccessInterfaces)
                {
                    if (!HasProxy(registry, iid))
                    {
                        missing |= OpcDaComponents.ProxyStub;
                        // One missing interface is enough to set ProxyStub, so the remaining IIDs
                        // are not checked.
                        break;
                    }
                }

                return missing;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return null;
            }
        }

        public static string Describe(OpcDaComponents missing)
        {
            // Anything other than exactly one flag, including None, gets the combined message, so
            // callers should pass a non-empty result.
            return missing switch
            {
                OpcDaComponents.ServerEnumerator =>
                    "the OPC server enumerator (OpcEnum) is not registered on this computer",

                OpcDaComponents.ProxyStub =>
                    "the OPC DA proxy and stub libraries are not registered on this computer",

                _ => "neither the OPC server enumerator (OpcEnum) nor the OPC DA proxy and stub libraries are registered on this computer",
            };
        }

        public static string ScanRefusal(OpcDaComponents missing) =>
            $"The scan cannot list the OPC DA servers: {Describe(missing)}. " +
            DriverPrerequisite.OpcDaCoreComponents.Instructions;

        public static string ConnectionFailure(
            string progId,
            string host,
            OpcDaComponents missing,
            string windowsSaid) =>
            $"Connecting to the OPC DA server {progId} on {host} failed: {Describe(missing)}. " +
            $"{DriverPrerequisite.OpcDaCoreComponents.Instructions} (Windows said: {windowsSaid})";

        private static bool HasServerEnumerator(IComRegistry registry)
        {
            var clsid = "CLSID\\" + ServerListClass;
            if (!registry.HasKey(clsid))
            {
                return false;
            }

            // The enumerator is registered either as a local server executable
            // or, through its AppID, as a Windows service; its interface must
            // also have a proxy registered.
            var command = registry.Value(clsid + "\\LocalServer32", string.Empty);
            bool launched;
            // Any LocalServer32 default value, even an empty one, takes this branch, so AppID is
            // consulted only when that value is absent.
            if (command != null)
            {
                launched = Present(registry, command);
            }
            else
            {
                var appId = registry.Value(clsid, "AppID");
                if (appId is not null && appId.Length > 0)
                {
                    var service = registry.Value("AppID\\" + appId, "LocalService");
                    launched = service is not null && service.Length > 0;
                }
                else
                {
                    launched = false;
                }
            }

            // A launchable enumerator still counts as missing if its own interface has no usable
            // proxy.
            return launched && HasProxy(registry, ServerListInterface);
        }

        private static bool HasProxy(IComRegistry registry, string iid)
        {
            var proxy = registry.Value("Interface\\" + iid + "\\ProxyStubClsid32", string.Empty);
            if (proxy is not null && proxy.Length > 0)
            {
                // The proxy CLSID is trimmed before it is used as a key name.
                var proxyModule = registry.Value("CLSID\\" + proxy.Trim() + "\\InprocServer32", string.Empty);
                if (proxyModule is not null)
                {
                    return Present(registry, proxyModule);
                }
            }

            return false;
        }

        /// <summary>
        /// True when the command names a file, and, if that file is given with
        /// a rooted path, the file exists.
        /// </summary>
        private static bool Present(IComRegistry registry, string? command)
        {
            var file = NamedFile(command);
            // A file name without a rooted path counts as present without any file check.
            return file is { Length: > 0 } && (!System.IO.Path.IsPathRooted(file) || registry.FileExists(file));
        }

        private static readonly string[] ProgramExtensions = { ".exe", ".dll" };

        internal static string? NamedFile(string? command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return null;
            }

            var text = command.Trim();

            if (text[0] == '"')
            {
                var close = text.IndexOf('"', 1);
                // Text inside the first pair of quotes is the file: "\"C:\\OPC\\a.exe\" -s" gives
                // C:\OPC\a.exe. An empty pair or an unmatched quote falls back to stripping the
                // quotes.
                return (close > 1 ? text.Substring(1, close - 1) : text.Trim('"')).Trim();
            }

            foreach (var extension in ProgramExtensions)
            {
                var end = text.IndexOf(extension, StringComparison.OrdinalIgnoreCase);
                if (end > 0)
                {
                    // Unquoted commands are cut after the first ".exe", tried before ".dll", so
                    // trailing arguments are dropped: "C:\\x\\a.exe /s" gives C:\x\a.exe. A match
                    // at position 0 is ignored.
                    return text.Substring(0, end + extension.Length);
                }
            }

            return text;
        }
    }
}
