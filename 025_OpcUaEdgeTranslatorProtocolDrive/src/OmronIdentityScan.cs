/*
 * Finds controllers by sending one 24-byte request through a freshly created discovery socket to
 * each given broadcast address. It then collects replies until none arrives within the response
 * window. Replies that are not identity replies, or that carry another vendor ID, are skipped
 * silently. Vendor matches whose product name fails IsSysmacController are logged and skipped.
 * Each address is reported once, with its first qualifying product name, in arrival order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using System.Threading;
using System.Threading.Tasks;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The discovery scan for Omron's NJ, NX and NY controllers: a List Identity broadcast on the
/// EtherNet/IP discovery socket, keeping the answers from the Omron vendor whose product name
/// reads as one of those controllers.
/// </summary>
internal sealed class OmronIdentityScan
{
    private const ushort OmronVendorId = 47;

    private readonly Func<IRockwellDiscoverySocket> _socketFactory;
    private readonly TimeSpan _responseWindow;

    internal OmronIdentityScan(Func<IRockwellDiscoverySocket> socketFactory, TimeSpan responseWindow)
    {
        _socketFactory = socketFactory ?? throw new ArgumentNullException(nameof(socketFactory));
        if (responseWindow <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(responseWindow));
        }
        _responseWindow = responseWindow;
    }

    internal async Task<IReadOnlyList<(IPAddress Address, string ProductName)>> ScanAsync(
        IReadOnlyList<IPAddress> broadcasts,
        CancellationToken cancellationToken)
    {
        var found = new List<(IPAddress, string)>();
        var seen = new HashSet<IPAddress>();
        // The same request buffer is sent to every broadcast address.
        var listIdentity = new byte[24];
        listIdentity[0] = 0x63;
        var socket = _socketFactory();
        // Disposes the socket on every exit, including cancellation and exceptions.
        await using var socketLease = socket.ConfigureAwait(false);
        foreach (var broadcast in broadcasts)
        {
            await socket.SendAsync(broadcast, listIdentity, cancellationToken).ConfigureAwait(false);
        }
        while (true)
        {
            // The window restarts for each receive, so the scan ends only after one full window
            // with no reply; a steady stream of replies keeps it going.
            using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            window.CancelAfter(_responseWindow);
            RockwellDiscoveryResponse response;
            try
            {
                response = await socket.ReceiveAsync(window.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && window.IsCancellationRequested)
            {
                break;
            }
            // Catches a caller cancellation that arrived together with a reply.
            cancellationToken.ThrowIfCancellationRequested();
            if (!RockwellProtocolDriver.IsListIdentityReply(response.Payload)
                || RockwellControllerIdentity.VendorOf(response.Payload) != OmronVendorId)
            {
                continue;
            }
            var productName = RockwellControllerIdentity.ProductNameOf(response.Payload);
            if (!IsSysmacController(productName))
            {
                AppLog.For(LogSource.Connector).Information(
                    "The Omron scan passed over {Address} ({ProductName}): it is no NJ, NX or NY controller",
                    response.Address,
                    productName);
                continue;
            }
            // The first product name is kept for an address, and later replies from it are dropped
            // without logging.
            if (seen.Add(response.Address))
            {
                AppLog.For(LogSource.Connector).Information("The Omron scan found the controller {ProductName} at {Address}", productName, response.Address);
                found.Add((response.Address, productName));
            }
        }
        // Honours a caller cancellation that lands just as the window closes.
        cancellationToken.ThrowIfCancellationRequested();
        return found;
    }

    /// <summary>
    /// Whether <paramref name="productName"/> reads as an NJ, NY or NX controller: NJ or NY at its
    /// start, or NX followed by a digit, such as "NJ501-1300" and "NX102-9000".
    /// </summary>
    internal static bool IsSysmacController(string productName)
    {
        // Null becomes empty and padding is trimmed. Matching ignores case, so "nx1" passes while
        // "NXA" and a bare "NX" fail.
        var name = productName?.Trim() ?? string.Empty;
        return name.StartsWith("NJ", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("NY", StringComparison.OrdinalIgnoreCase)
            || (name.StartsWith("NX", StringComparison.OrdinalIgnoreCase) && name.Length > 2 && char.IsAsciiDigit(name[2]));
    }
}
