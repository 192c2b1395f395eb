using System.Net;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Builds the real client, which broadcasts on whichever interface can actually reach the scanned network: without one that list
    /// is every interface the scanning computer has (<see cref="BacnetLocalInterface.ForScan"/>). This is the only place the choice
    /// is made, and it is the driver's own policy: pinning one interface would have the scan miss every network it is not connected
    /// to, silently.
    /// </summary>
    internal sealed class BacnetDiscoveryClientFactory : IBacnetDiscoveryClientFactory
    {
        /// <summary>
        /// A null scope asks for every candidate interface; ForScan throws on a multi-homed
        /// computer when no interface routes to the scope, so that failure surfaces here, before
        /// any client is built.
        /// </summary>
        public IBacnetDiscoveryClient Create(IPAddress? scope) => new BacnetDiscoveryClient(
            BacnetLocalInterface.ForScan(BacnetLocalInterface.Candidates(), scope, BacnetLocalInterface.SourceToward));
    }
}
