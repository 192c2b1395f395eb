using Lab.Desktop.Domain.Components.Communication.Primitives;
using System;

namespace Opc.Ua.Edge.Translator.Interfaces
{
    /// <summary>
    /// Describes the network into which a Matter device is commissioned.
    /// </summary>
    public sealed class MatterPairingNetwork
    {
        /// <summary>
        /// Private, so only the WiFi and Thread factories create instances. Kind therefore always
        /// matches the populated fields: Wi-Fi carries SSID and password, Thread carries the
        /// dataset, and the others are null.
        /// </summary>
        private MatterPairingNetwork(
            MatterNetworkKind kind,
            string? wiFiSsid,
            string? wiFiPassword,
            string? threadOperationalDataset)
        {
            Kind = kind;
            WiFiSsid = wiFiSsid;
            WiFiPassword = wiFiPassword;
            ThreadOperationalDataset = threadOperationalDataset;
        }

        /// <summary>
        /// Gets the selected network kind.
        /// </summary>
        public MatterNetworkKind Kind { get; }

        /// <summary>
        /// Gets the Wi-Fi network name, when the selected network is Wi-Fi.
        /// </summary>
        public string? WiFiSsid { get; }

        /// <summary>
        /// Gets the Wi-Fi password, when the selected network is Wi-Fi.
        /// </summary>
        public string? WiFiPassword { get; }

        /// <summary>
        /// Gets the Thread Operational Dataset, when the selected network is Thread.
        /// </summary>
        public string? ThreadOperationalDataset { get; }

        /// <summary>
        /// Creates Wi-Fi network credentials.
        /// </summary>
        /// <param name="ssid">The Wi-Fi network name.</param>
        /// <param name="password">The Wi-Fi password.</param>
        /// <returns>The Wi-Fi network selection.</returns>
        public static MatterPairingNetwork WiFi(string ssid, string password)
        {
            // Only null is rejected; an empty SSID or password passes, and any format check
            // happens elsewhere.
            ArgumentNullException.ThrowIfNull(ssid);
            ArgumentNullException.ThrowIfNull(password);

            return new MatterPairingNetwork(MatterNetworkKind.WiFi, ssid, password, null);
        }

        /// <summary>
        /// Creates Thread network credentials.
        /// </summary>
        /// <param name="operationalDataset">The Thread Operational Dataset.</param>
        /// <returns>The Thread network selection.</returns>
        public static MatterPairingNetwork Thread(string operationalDataset)
        {
            // Only null is rejected; the dataset is not parsed or checked for format here.
            ArgumentNullException.ThrowIfNull(operationalDataset);

            return new MatterPairingNetwork(
                MatterNetworkKind.Thread,
                null,
                null,
                operationalDataset);
        }
    }
}
