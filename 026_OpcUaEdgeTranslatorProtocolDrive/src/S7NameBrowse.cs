using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using global::Lab.Desktop.Domain.Components.Communication.Configuration;
using global::Lab.Desktop.Domain.Components.Communication.Discovery;
using global::S7CommPlusDriver;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The protocol-driver test's description of a Siemens CPU opened by name: the TLS connection, the
    /// variable list, the description.
    /// </summary>
    internal static class S7NameBrowse
    {
        /// <summary>
        /// Connects to the CPU by name, lists the variables it holds and writes its description, and then
        /// closes the connection.
        /// </summary>
        public static async Task<(ThingDescription Description, IReadOnlyList<DiscoveryRefusal> Refusals)> DescribeAsync(
            Func<IS7CommPlusClient> clientFactory,
            string assetName,
            string endpoint,
            AssetCredentials? credentials,
            CancellationToken cancellationToken)
        {
            // A null parse result means the endpoint is not a Siemens address.
            var address = SiemensEndpoint.Parse(endpoint)
                ?? throw new ProtocolDiscoveryException("'" + endpoint + "' is not the address of a Siemens CPU.");
            string host = address.DialedHost;

            var client = clientFactory();

            // The checks run cheapest first: library files, then TCP reach, then the connect. Each
            // one stops the scan with a ProtocolDiscoveryException, and a null list counts as
            // nothing missing.
            var missing = client.MissingTlsLibraries();
            if (missing is not null && missing.Count > 0)
            {
                throw new ProtocolDiscoveryException("The CPU at " + host + " cannot be scanned by name: "
                    + SiemensNameAsset.MissingTlsCause(missing));
            }

            // A null result means the port answered. Any SocketError is the refusal.
            if (await client.ReachAsync(host, cancellationToken).ConfigureAwait(false) is { } refused)
            {
                throw new ProtocolDiscoveryException($"The CPU at {host} does not answer on TCP port {S7CommPlusClient.IsoOnTcpPort} (ISO-on-TCP): {refused}.");
            }

            // Connect and Browse block, and the probe waits on its answer. Cancellation is checked
            // only at the start and before Browse, so a Connect or Browse already running is not
            // interrupted.
            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                var outcome = client.Connect(host, credentials?.Password, credentials?.Username);
                // Only an opened outcome falls through to the try, so the disconnect below runs
                // only after a session opened.
                switch (outcome.Result)
                {
                    case S7NameConnectResult.NoNameAccess:
                        throw new ProtocolDiscoveryException("The CPU at " + host + " cannot be scanned by name: "
                            + SiemensNameAsset.NoNameAccessCause(outcome.Cause));
                    case S7NameConnectResult.PasswordRefused:
                        throw new ProtocolDiscoveryException($"The CPU at {host} cannot be scanned by name: {outcome.Cause}. " +
                            "A CPU protected by a password is scanned through a Siemens device that reads it by name and holds its password.");
                    case S7NameConnectResult.Failed:
                        throw new ProtocolDiscoveryException("The CPU at " + host + " cannot be scanned by name: " + outcome.Cause);
                }

                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int browseCode = client.Browse(out var variables);
                    if (browseCode != 0)
                    {
                        throw new ProtocolDiscoveryException($"The CPU at {host} did not list its variables: {S7Client.ErrorText(browseCode).Trim()}.");
                    }

                    // A null variable list counts as empty.
                    return (S7NameDescription.Build(assetName, endpoint, S7NameCatalog.From(variables ?? new List<VarInfo>()), out var refusals), refusals);
                }
                finally
                {
                    // Off the caller's path: a CPU that has gone quiet holds the disconnect for its whole
                    // timeout, and the description must not wait on that.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            client.Disconnect();
                        }
                        catch (Exception)
                        {
                            // The connection is gone already; there is nothing left to close on it.
                        }
                    });
                }
            }, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
