using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// It finds the measuring and sourcing instruments VISA names and the instrument a network
/// address answers as, for the Scan.
/// </summary>
internal sealed class ScpiDiscoveryScan (IVisaLibraryProvider visa, Func<string, int, CancellationToken, Task<IScpiChannel>> connectTcp)
{
    private readonly IVisaLibraryProvider _visa = visa ?? throw new ArgumentNullException (nameof (visa));

    private readonly Func<string, int, CancellationToken, Task<IScpiChannel>> _connectTcp = connectTcp ?? throw new ArgumentNullException (nameof (connectTcp));

    /// <summary>
    /// How long one instrument's answer to its identity query is waited for, over VISA and
    /// over the network alike.
    /// </summary>
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds (1500);

    /// <summary>
    /// Reports the instruments VISA names and then, where the target is a host and port,
    /// the instrument that answers there.
    /// </summary>
    public async IAsyncEnumerable<ProtocolDiscoveryResult> ScanAsync (string target, IProgress<DiscoveryProgress>? progress,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var found = 0;

        if (_visa.TryGet (out var library, out var unavailable))
        {
            // Listing runs off the caller's thread because the VISA calls block.
            var installed = await Task.Run (() => ListInstruments (library), cancellationToken).ConfigureAwait (false);

            using var enumerator = installed.GetEnumerator();

            while (enumerator.MoveNext())
            {
                // Cancellation is checked before each probe, so a cancelled scan stops between
                // instruments rather than after the whole list.
                cancellationToken.ThrowIfCancellationRequested();
                var resource = enumerator.Current;
                progress?.Report (new DiscoveryProgress (found, null, null, null, new DiscoveryStep (DiscoveryStepKind.ScpiIdentifying, resource, null, null, null)));
                // A resource that cannot be identified is skipped, and the count reported stays at
                // the number actually found.
                var identity = await Task.Run (() => IdentifyOverVisaAsync (library, resource, cancellationToken), cancellationToken).ConfigureAwait (false);

                if (identity is null)
                {
                    continue;
                }

                found++;
                progress?.Report (new DiscoveryProgress (found));

                yield return new ProtocolDiscoveryResult
                {
                    Endpoint = ScpiEndpoint.Visa (resource),
                    SuggestedName = identity.SuggestedName,
                    BrowseChannels = false,
                };
            }
        }
        else
        {
            AppLog.For (LogSource.Connector).Information ("The SCPI scan did not ask VISA for instruments: {Reason}", unavailable);
            progress?.Report (new DiscoveryProgress (found, null, null, null, new DiscoveryStep (DiscoveryStepKind.ScpiVisaAbsent, null, null, null, null)));
        }

        // Cancellation is checked again before the network probe, which runs even when VISA was
        // unavailable.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace (target))
        {
            yield break;
        }

        var host = DeviceHostAddress.Read (DriverKind.Scpi, target.Trim());

        // A target that reads as a refused or hostless address is logged and skipped rather than
        // failing the scan.
        if (host.Refusal != DeviceHostRefusal.None || host.Host.Length == 0)
        {
            AppLog.For (LogSource.Connector).Information ("The SCPI scan did not probe {Target}: it is not a host and port", target);
            yield break;
        }

        // Brackets come off an IPv6 literal so the connect call gets the bare address, while the
        // progress step below still shows the host as it was written.
        var probeHost = host.Host.Trim ('[', ']');
        var port = host.Port is > 0 ? host.Port.Value : 5025;
        progress?.Report (new DiscoveryProgress (found, null, null, null, new DiscoveryStep (DiscoveryStepKind.ScpiIdentifying, $"{host.Host}:{port}", null, null, null)));
        var answered = await IdentifyOverTcpAsync (probeHost, port, cancellationToken).ConfigureAwait (false);

        if (answered is null)
        {
            yield break;
        }

        found++;
        progress?.Report (new DiscoveryProgress (found));

        yield return new ProtocolDiscoveryResult
        {
            Endpoint = ScpiEndpoint.Tcp (probeHost, port),
            SuggestedName = answered.SuggestedName,
            BrowseChannels = false,
        };
    }

    /// <summary>
    /// The instruments VISA names, as resource strings, leaving out the serial ports.
    /// </summary>
    internal static IReadOnlyList<string> ListInstruments (IVisaLibrary visa)
    {
        ArgumentNullException.ThrowIfNull (visa);

        // Without a resource manager the scan reports no VISA instruments, but it still goes on to
        // probe the network target.
        if (VisaConstants.IsError (visa.OpenDefaultResourceManager (out var manager)))
        {
            return Array.Empty<string>();
        }

        try
        {
            // The "?*INSTR" pattern asks only for instrument resources; the count includes the
            // first match, so the loop below fetches count minus one more.
            if (VisaConstants.IsError (visa.FindResources (manager, "?*INSTR", out var finder, out var count, out var first)))
            {
                // "No resource matches what you asked" is the answer a PC with nothing
                // attached gives, and taking it for a failure would throw away the
                // TCP instruments the scan finds after it.
                return Array.Empty<string>();
            }

            var all = new List<string> { first };

            for (var index = 1; index < count; index++)
            {
                if (VisaConstants.IsError (visa.FindNext (finder, out var resource)))
                {
                    // A failing FindNext ends the list early, and the resources already gathered
                    // are still reported.
                    break;
                }

                all.Add (resource);
            }

            // The finder is closed only on this path; the manager is closed in the finally
            // whatever happens.
            visa.Close (finder);

            var found = new List<string>();
            // Serial ports are left out, and names differing only in case count as one, so the
            // same instrument is not asked twice.
            found.AddRange (all.Select (resource => resource.Trim())
                .Where (resource => resource.Length > 0 && !resource.StartsWith ("ASRL", StringComparison.OrdinalIgnoreCase))
                .Distinct (StringComparer.OrdinalIgnoreCase));
            return found;
        }
        finally
        {
            visa.Close (manager);
        }
    }

    /// <summary>
    /// Opens the resource on its own VISA session, asks it what it is, and closes.
    /// </summary>
    private static async Task<ScpiIdentity?> IdentifyOverVisaAsync (IVisaLibrary visa, string resource, CancellationToken cancellationToken)
    {
        try
        {
            using var channel = ScpiVisaChannel.Open (visa, resource, ScpiTerminator.Lf, (int) ProbeTimeout.TotalMilliseconds);
            return await IdentifyAsync (channel, cancellationToken).ConfigureAwait (false);
        }
        catch (Exception error) when (error is IOException or TimeoutException)
        {
            AppLog.For (LogSource.Connector).Information ("The SCPI scan could not identify {Resource}: {Reason}", resource, error.Message);
            return null;
        }
    }

    /// <summary>
    /// Connects to the host and port and asks what is there.
    /// </summary>
    private async Task<ScpiIdentity?> IdentifyOverTcpAsync (string host, int port, CancellationToken cancellationToken)
    {
        try
        {
            using var channel = await _connectTcp (host, port, cancellationToken).ConfigureAwait (false);
            return await IdentifyAsync (channel, cancellationToken).ConfigureAwait (false);
        }
        catch (Exception error) when (error is IOException or TimeoutException)
        {
            AppLog.For (LogSource.Connector).Information ("The SCPI scan could not identify {Host}:{Port}: {Reason}", host, port, error.Message);
            return null;
        }
    }

    /// <summary>
    /// Asks what an instrument is, over any channel, taking a turn of it while the
    /// transaction goes out.
    /// </summary>
    private static async Task<ScpiIdentity?> IdentifyAsync (IScpiChannel channel, CancellationToken cancellationToken)
    {
        using (await channel.TakeTurnAsync (cancellationToken).ConfigureAwait (false))
        {
            // Stale input is discarded first so an earlier reply left in the buffer is not read as
            // this instrument's identity.
            channel.Discard();
            await channel.SendAsync ("*IDN?", cancellationToken).ConfigureAwait (false);
            var answer = await channel.ReceiveAsync (ProbeTimeout, cancellationToken).ConfigureAwait (false);
            // An empty or blank reply counts as no instrument rather than being parsed.
            return string.IsNullOrWhiteSpace (answer) ? null : ScpiIdentity.Parse (answer);
        }
    }
}
