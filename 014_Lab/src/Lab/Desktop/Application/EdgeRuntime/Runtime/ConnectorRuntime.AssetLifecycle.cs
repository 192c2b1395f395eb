/*
 * Opens one connection attempt for a device and decides whether the new asset becomes that
 * device's live session. ConnectAssetOnceAsync pushes a log scope that collects the driver's own
 * output, then TryCreateAndPublishAssetAsync asks the driver for a connected asset. The asset is
 * installed in _assets under the device's lifecycle gate, and only while the attempt's token is
 * uncancelled and its specification is still the current one. A candidate that loses is
 * disconnected, or, if disconnecting throws, parked in _retainedCandidates so removal or shutdown
 * can try again. The remaining helpers build failure sentences from driver accounts and TCP reach
 * findings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Validation;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    // Every driver call of the connect operation runs with diagnostic detail enabled,
    // and whatever the driver logs is collected in the account.
    private async Task<bool> ConnectAssetOnceAsync(
        IProtocolDriver driver,
        AssetConnectionSpecification specification,
        CancellationTokenSource cts)
    {
        // The account collects whatever the driver logs while this scope is pushed. It is handed
        // down so that a failure message can quote it through WithDriverAccount.
        var account = new DiagnosticDetailEnricher();
        using var driverAccount = LogContext.Push(
            new PropertyEnricher("DiagnosticDetail", true),
            account);
        // For the modbus+rtu scheme the whole attempt holds the device's lifecycle gate and is
        // completed on this thread. With completeFactoryOnThisThread true the inner method never
        // awaits, so the lock it takes again later re-enters the same Monitor on the same thread
        // instead of deadlocking.
        if (string.Equals(driver.Scheme, "modbus+rtu", StringComparison.OrdinalIgnoreCase))
        {
            lock (AssetLifecycleGate(specification.Description.Name))
            {
                return Complete(TryCreateAndPublishAssetAsync(driver, specification, cts, account, completeFactoryOnThisThread: true));
            }
        }

        // Every other scheme runs the attempt asynchronously and holds the gate only around the
        // final install.
        return await TryCreateAndPublishAssetAsync(driver, specification, cts, account, completeFactoryOnThisThread: false)
            .ConfigureAwait(false);
    }

    private async Task<bool> TryCreateAndPublishAssetAsync(
        IProtocolDriver driver,
        AssetConnectionSpecification specification,
        CancellationTokenSource cts,
        DiagnosticDetailEnricher account,
        bool completeFactoryOnThisThread)
    {
        var thingDescription = specification.Description;
        var token = cts.Token;

        // A loop that was cancelled, or whose specification was replaced by a newer import, leaves
        // before the driver is called. The false result makes ConnectAssetWithRetryAsync end its
        // loop.
        if (token.IsCancellationRequested || !IsCurrentSpecification(thingDescription.Name, specification))
        {
            return false;
        }

        IAsyncAsset? candidate = null;

        try
        {
            // Counted once per attempt, whether it succeeds or fails.
            _telemetry.AssetReconnects.Add(1);
            var created = driver.CreateAndConnectAssetAsync(thingDescription, specification.Credentials, token);
            // When the gate is held, Complete blocks until the factory finishes, so the candidate
            // exists before the lock is released.
            candidate = completeFactoryOnThisThread
                ? Complete(created)
                : await created.ConfigureAwait(false);
            // An attempt that was cancelled or superseded while connecting must not
            // stay open.
            if (token.IsCancellationRequested || !IsCurrentSpecification(thingDescription.Name, specification))
            {
                DisconnectCandidateOrRetain(thingDescription.Name, candidate, specification);
                return false;
            }

            // A driver that hands back an unconnected asset is treated as a failure. The throw
            // reaches the catch below, which closes the candidate and rethrows so the retry loop
            // logs the failure and backs off.
            if (!candidate.IsConnected)
            {
                throw new InvalidOperationException(
                    WithDriverAccount(specification, "The driver returned a disconnected asset.", account));
            }

            bool published;
            bool requiresDisconnect;
            // The currency check is repeated under the gate. A reconnect, removal or reimport that
            // takes the same gate cannot then slip in between the check and the install.
            lock (AssetLifecycleGate(thingDescription.Name))
            {
                if (!token.IsCancellationRequested && IsCurrentSpecification(thingDescription.Name, specification))
                {
                    // Removing the key/value pair drops this loop's own entry only, and a newer
                    // loop registered under the same name is left in place. Once the entry is
                    // removed, a later reconnect or removal no longer cancels a loop that has
                    // already done its job.
                    _connectionLoops.TryRemove(new KeyValuePair<string, CancellationTokenSource>(thingDescription.Name, cts));
                    // TryAdd fails when another asset is already installed under this name. That
                    // candidate is then closed below and never offered as a live connection.
                    published = _assets.TryAdd(thingDescription.Name, candidate);
                    requiresDisconnect = !published;
                    // Readings a previous connection delivered belong to the
                    // connection that produced them; this one answers afresh.
                    if (published)
                    {
                        BeginConnectionOf(thingDescription.Name);
                    }
                }
                else
                {
                    // The attempt lost only to cancellation or to a newer specification. Nothing
                    // is logged, but the candidate is still closed below.
                    published = false;
                    requiresDisconnect = false;
                }
            }

            if (!published)
            {
                if (requiresDisconnect)
                {
                    AppLog.For(LogSource.Connector, specification.Component)
                        .ForContext("Device", thingDescription.Name)
                        .ForContext("Operation", "Connect")
                        .Information(
                            "The connection opened for device {Device:l} was closed again: another " +
                            "connection of this device already holds the identity, so this attempt ended here.",
                            thingDescription.Name);
                }

                // The attempt ends with false either way, so the connect loop stops without
                // logging a failure.
                DisconnectCandidateOrRetain(thingDescription.Name, candidate, specification);
                return false;
            }

            return true;
        }
        catch
        {
            // A candidate that was created but cannot be disconnected is retained, and false is
            // returned instead of rethrowing, which ends the connect loop quietly. In every other
            // case the original exception propagates to the caller's retry handling.
            if (candidate is not null &&
                !DisconnectCandidateOrRetain(thingDescription.Name, candidate, specification))
            {
                return false;
            }

            throw;
        }
    }

    /// <summary>
    /// Returns the read scope for one tag, creating it on first use and caching it in the loop's
    /// own dictionary. Each scope pairs fixed log properties with its own DiagnosticDetailEnricher,
    /// so driver output during one tag's read is kept apart from other tags and can be cleared
    /// after a good read.
    /// </summary>
    private static ReadScope ReadLogScope(
        Dictionary<string, ReadScope> readScopes,
        AssetConnectionSpecification specification,
        string assetId,
        string tagName)
    {
        if (!readScopes.TryGetValue(tagName, out var scope))
        {
            var account = new DiagnosticDetailEnricher();
            scope = new ReadScope(
                new ILogEventEnricher[]
                {
                    new PropertyEnricher("Area", LogSource.Connector.ToString()),
                    new PropertyEnricher("Component", specification.Component),
                    new PropertyEnricher("Device", assetId),
                    new PropertyEnricher("Tag", tagName),
                    new PropertyEnricher("Operation", "Read"),
                    new PropertyEnricher("DiagnosticDetail", true),
                    account,
                },
                account);
            readScopes[tagName] = scope;
        }

        return scope;
    }

    /// <summary>
    /// Appends what the driver logged to a cause sentence, redacted with the specification's
    /// credentials. With no account the cause comes back unchanged. For example, the cause "The
    /// driver returned no value" with the account "timeout" gives "The driver returned no value.
    /// The driver said: timeout".
    /// </summary>
    private static string WithDriverAccount(
        AssetConnectionSpecification? specification,
        string cause,
        DiagnosticDetailEnricher account)
    {
        if (account.Account is not { } driverSaid)
        {
            return cause;
        }

        // The end is trimmed before the punctuation test. A cause made only of spaces becomes
        // empty and gets no full stop.
        var sentence = cause.TrimEnd();
        if (sentence.Length > 0 && sentence[^1] is not ('.' or '!' or '?'))
        {
            sentence += ".";
        }

        return sentence + " The driver said: " + RedactDiagnostic(specification, driverSaid);
    }

    /// <summary>
    /// Adds a second look at the device's TCP port to a connect failure line. A driver that names
    /// no dialed TCP endpoint leaves the cause as it is.
    /// </summary>
    private async Task<string> WithReachAsync(
        IProtocolDriver driver,
        ThingDescription thingDescription,
        string cause,
        CancellationToken token)
    {
        try
        {
            var endpoint = driver.DialedTcpEndpoint(thingDescription);
            if (endpoint is null)
            {
                return cause;
            }

            var reach = await ReachDiagnosis(endpoint, TcpReachPeer.Device, token).ConfigureAwait(false);
            // The finding is merged into the cause by TcpReachDiagnosis.Append, which is given 512
            // as its limit.
            return TcpReachDiagnosis.Append(cause, reach, 512);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation through the caller's token returns the plain cause and is not logged.
            return cause;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any other probe failure except OutOfMemoryException is logged at debug level only.
            // The connect failure line then goes out without the finding.
            AppLog.For(LogSource.Connector).Debug(
                "The second look at the TCP port of device {Device} was not taken: {Error}",
                thingDescription.Name,
                exception.Message);
            return cause;
        }
    }

    /// <summary>
    /// Compares by reference identity, not by value. A reimport of an identical Thing Description
    /// still creates a new specification object, and attempts made for the old object then count as
    /// stale.
    /// </summary>
    private bool IsCurrentSpecification(string assetId, AssetConnectionSpecification specification) =>
        _assetConnectionSpecifications.TryGetValue(assetId, out var current) &&
        ReferenceEquals(current, specification);

    /// <summary>
    /// Returns one lock object per asset name, created on first use and shared by every caller that
    /// names the same asset.
    /// </summary>
    private object AssetLifecycleGate(string assetId) =>
        _assetLifecycleGates.GetOrAdd(assetId, static _ => new object());

    /// <summary>
    /// Returns true when the candidate was disconnected. If disconnecting throws, the candidate is
    /// stored in _retainedCandidates and false is returned. That dictionary compares by instance,
    /// so each retained asset is its own entry even when several belong to one device.
    /// </summary>
    private bool DisconnectCandidateOrRetain(
        string assetId,
        IAsyncAsset candidate,
        AssetConnectionSpecification specification)
    {
        try
        {
            Complete(candidate.DisconnectAsync(CancellationToken.None));
            return true;
        }
        catch (Exception exception)
        {
            // The instance is retained and retried on the asset's normal teardown path.
            // It is never exposed as a live connection: only assets installed into
            // _assets are.
            _retainedCandidates[candidate] = assetId;
            AppLog.For(LogSource.Connector).Warning(
                "Could not disconnect an unpublished candidate for asset {AssetId}; the instance is held " +
                "for a teardown retry and is not offered as a live connection. {Error}",
                assetId,
                RedactDiagnostic(specification, exception.ToString()));
            return false;
        }
    }

    /// <summary>
    /// Tries once more to disconnect every retained candidate of the asset. A success removes that
    /// exact pair; a failure keeps it and, when a list is given, records the error there. Returns
    /// false if any candidate failed, and true when none were retained.
    /// </summary>
    private bool RetryRetainedCandidates(
        string assetId,
        AssetConnectionSpecification? specification,
        List<Exception>? failures)
    {
        var released = true;
        // A ConcurrentDictionary may be enumerated while its entries are being removed, so the
        // loop can drop each candidate as soon as it is released.
        foreach (var retained in _retainedCandidates)
        {
            if (!string.Equals(retained.Value, assetId, StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                Complete(retained.Key.DisconnectAsync(CancellationToken.None));
                _retainedCandidates.TryRemove(retained);
            }
            catch (Exception exception)
            {
                released = false;
                failures?.Add(new InvalidOperationException(
                    $"Could not disconnect a connection candidate retained for asset '{assetId}': " +
                    RedactDiagnostic(specification, exception.ToString())));
            }
        }

        return released;
    }

    /// <summary>
    /// A linear scan over the retained values. RemoveAssetCore uses it to count a retained instance
    /// as something that was removed.
    /// </summary>
    private bool HasRetainedCandidate(string assetId)
    {
        foreach (var retained in _retainedCandidates)
        {
            if (string.Equals(retained.Value, assetId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Cancels a connect loop. The loop disposes its CancellationTokenSource when it
    /// winds down, so a source that is already disposed is ignored.
    /// </summary>
    private static void CancelConnectionLoop(CancellationTokenSource cts)
    {
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
