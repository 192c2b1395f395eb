namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using Lab.Desktop.Domain.Components.Communication.Configuration;
    using Lab.Desktop.Domain.Components.Communication.Primitives;

    /// <summary>
    /// Recognizes the failures of reaching an OPC DA server on another computer over DCOM and phrases the way out of them.
    /// </summary>
    internal static class OpcDaRemoteAccess
    {
        /// <summary>The HRESULT for access denied, <c>0x80070005</c>.</summary>
        internal const int AccessDenied = unchecked((int)0x80070005);

        /// <summary>The HRESULT for an unavailable RPC server, <c>0x800706BA</c>.</summary>
        internal const int RpcServerUnavailable = unchecked((int)0x800706BA);

        /// <summary>The setting named for an access refusal.</summary>
        internal const string DcomAccessSetting = "DcomAccess";

        /// <summary>The setting named for an unreachable server.</summary>
        internal const string DcomUnavailableSetting = "DcomUnavailable";

        /// <summary>What the error amounts to when the OPC DA server is somewhere else than this computer: a setting to put right, or <see langword="null" /> when the failure is not
        /// one of the recognized DCOM failures.</summary>
        internal static EquipmentSettingFinding FindingFor(Exception failure, string host, Func<string, bool> isThisComputer, string account)
        {
            ArgumentNullException.ThrowIfNull(failure);
            ArgumentNullException.ThrowIfNull(isThisComputer);
            // A failure against this computer is not a remote DCOM setting, so no finding is made
            // even for a matching HRESULT.
            if (isThisComputer(host))
            {
                return null;
            }
            string setting = null;
            // The chain is walked from the outermost exception inward, stopping at the first
            // recognized HRESULT, so an outer match wins over an inner one.
            for (Exception errorHandling = failure; errorHandling is not null && setting is null; errorHandling = errorHandling.InnerException)
            {
                setting = errorHandling.HResult switch
                {
                    AccessDenied => DcomAccessSetting,
                    RpcServerUnavailable => DcomUnavailableSetting,
                    _ => null,
                };
            }

            // Cause reads these values back by the exact keys "Host" and "Account".
            return setting is null ? null : new EquipmentSettingFinding(
                DriverKind.OpcDa,
                setting,
                Array.Empty<EquipmentSettingSubject>())
            {
                Values = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["Host"] = host,
                    ["Account"] = account,
                },
            };
        }

        /// <summary>Phrases what to do about the failure, from <see cref="FindingFor" />'s values — which are the computer and the account, so the server's name is passed in.</summary>
        internal static string Cause(EquipmentSettingFinding finding, string progId)
        {
            // A missing key yields empty text in the message rather than failing.
            var host = finding.Values.GetValueOrDefault("Host") ?? string.Empty;
            var account = finding.Values.GetValueOrDefault("Account") ?? string.Empty;
            // Any setting other than the access refusal is phrased as an unreachable server.
            return finding.Setting == DcomAccessSetting
                ? $"Connecting to the OPC DA server {progId} on {host} failed: Windows on {host} refused this station's account {account} over DCOM (access denied, 0x80070005). Use the same " +
                    "account and password on both computers, or a " +
                    $"domain account; on {host}, in dcomcnfg, allow it remote access, launch and activation under COM Security (Edit " +
                    $"Limits and Edit Default) and on the Security tab of the OPC server and of OpcEnum in DCOM Config. A wrapper serving OPC UA on {host} avoids DCOM."
                : $"Connecting to the OPC DA server {progId} on {host} failed: nothing on {host} answered DCOM (the RPC server is " +
                    $"unavailable, 0x800706BA). Check that it is on and reachable; on {host}, allow inbound TCP 135, the OPC server's " +
                    $"program and OpcEnum.exe in Windows Defender Firewall, and check that the OpcEnum service runs. A wrapper serving OPC UA on {host} avoids " +
                    "DCOM.";
        }

        /// <summary>This station's account, the way Windows writes it.</summary>
        internal static string StationAccount() => !string.IsNullOrEmpty(Environment.UserDomainName)
            ? Environment.UserDomainName + "\\" + Environment.UserName
            : Environment.UserName;

        /// <summary>Whether the host names this computer: a blank host, <c>.</c> and <c>localhost</c> count as this computer. Compared by name or through the addresses this computer
        /// answers at — its loopback and the interfaces' unicast addresses.</summary>
        internal static bool IsThisComputer(string host) => IsThisComputer(host, Environment.MachineName, LocalAddresses);

        internal static bool IsThisComputer(string host, string machineName, Func<IEnumerable<IPAddress>> localAddresses)
        {
            // Brackets are removed so a bracketed IPv6 literal such as "[::1]" can parse as an
            // address.
            var target = (host ?? string.Empty).Trim().Trim('[', ']');
            if (target.Length == 0 || target == "." ||
                target.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                target.Equals(machineName, StringComparison.OrdinalIgnoreCase) ||
                target.StartsWith(machineName + ".", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Only literal addresses are compared, and other names are not resolved, so they count
            // as remote. The local addresses are queried only when the target parses and is not
            // loopback.
            return IPAddress.TryParse(target, out var address) &&
                (IPAddress.IsLoopback(address) || localAddresses().Any(local => local.Equals(address)));
        }

        private static IEnumerable<IPAddress> LocalAddresses()
        {
            try
            {
                // ToList runs the enumeration inside the try, so a failure while reading the
                // interfaces is caught here.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                    .Select(unicast => unicast.Address)
                    .ToList();
            }
            catch (NetworkInformationException)
            {
                // Without interface data, only names and loopback count as this computer.
                return Array.Empty<IPAddress>();
            }
        }
    }
}
