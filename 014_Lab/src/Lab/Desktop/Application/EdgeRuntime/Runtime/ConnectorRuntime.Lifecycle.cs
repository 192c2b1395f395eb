/*
 * Tears a device's session down and reconnects it, either on request or after a failed read.
 * ReconnectAssetAsync cancels the device's connect loop and disconnects its installed asset under
 * the lifecycle gate, then makes one attempt through ConnectAssetOnceAsync on a pool thread. After
 * a configuration refusal it stops; after any other failure, or an attempt that was superseded, it
 * restarts the automatic loop through BeginAssetConnection. TryReconnect does the same teardown
 * for the polling loop, but only for the exact asset instance that failed, and never for a
 * self-recovering driver.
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
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Opc.Ua;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Newtonsoft.Json;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;
using Lab.Desktop.Application.EdgeRuntime.Common;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    public async Task<DeviceReconnectResult> ReconnectAssetAsync(
        string assetId,
        CancellationToken cancellationToken = default)
    {
        // IsSafeAssetName rejects path parts and any characters other than letters, digits, '.',
        // '_' and '-'.
        if (string.IsNullOrEmpty(assetId) || !IsSafeAssetName(assetId))
        {
            return DeviceReconnectResult.Failed("The device has no runtime identity to reconnect.");
        }

        // The current session is brought down under the device's lifecycle gate, so
        // no reading or write meets a half-closed session.
        AssetConnectionSpecification? specification;
        lock (AssetLifecycleGate(assetId))
        {
            if (!_assetConnectionSpecifications.TryGetValue(assetId, out specification))
            {
                return DeviceReconnectResult.Failed(
                    "The device is not in the running configuration, so there is no session to reopen.");
            }

            // Cancelling the running loop makes its pending attempt fail its token check, so it
            // cannot publish over the session opened below.
            if (_connectionLoops.TryRemove(assetId, out var superseded))
            {
                CancelConnectionLoop(superseded);
            }

            // Disconnecting happens inside the gate, so polling passes and writes, which take the
            // same gate to look up the asset, see either the old session or none.
            if (_assets.TryGetValue(assetId, out var asset))
            {
                try
                {
                    Complete(asset.DisconnectAsync(CancellationToken.None));
                    // Removing the key/value pair drops this exact instance only.
                    _assets.TryRemove(new KeyValuePair<string, IAsyncAsset>(assetId, asset));
                }
                catch (Exception exception)
                {
                    // The session would not give way: leave it where it is rather
                    // than racing a second one over it.
                    return DeviceReconnectResult.Failed(
                        "The current session could not be closed: " + RedactDiagnostic(specification, exception.Message));
                }
            }
        }

        var thingDescription = specification.Description;
        if (!_drivers.TryGetByUri(thingDescription.Base, out var driver))
        {
            return DeviceReconnectResult.Failed("No driver is installed for " + thingDescription.Base + ".");
        }

        var failureOperation = new RepeatedFailureOperation(
            specification.Component,
            assetId,
            null,
            "Connect");

        // The source is linked to runtime shutdown and the caller's token, and it is not
        // registered in _connectionLoops. A removal or reimport therefore stops this attempt only
        // through the specification check, not by cancellation.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCts.Token, cancellationToken);

        try
        {
            // The blocking driver call is kept off the caller's own context.
            var connected = await Task.Run(
                    () => ConnectAssetOnceAsync(driver, specification, cts),
                    cts.Token)
                .ConfigureAwait(false);

            // True means the new asset was installed in _assets.
            if (connected)
            {
                // The notice that Recover returns is dropped, because the request logs its own
                // line.
                _repeatedFailures.Recover(failureOperation);
                AppLog.For(LogSource.Connector, specification.Component)
                    .ForContext("Device", assetId)
                    .ForContext("Operation", "Reconnect")
                    .Information("Asset {AssetId} was disconnected and connected again on request.", assetId);
                return DeviceReconnectResult.Connected();
            }

            // The device configuration changed while the session was being opened;
            // the automatic reconnection takes over.
            ResumeAutomaticConnection(specification);
            return DeviceReconnectResult.Failed("The device configuration changed while the connection was being opened.");
        }
        catch (ValidationException refused)
        {
            // After a configuration refusal no automatic loop is restarted, just as the retry loop
            // stops on a ValidationException.
            _telemetry.AssetReconnectFailures.Add(1);
            var refusal = ConfigurationRefusal(specification, refused);
            if (!cts.IsCancellationRequested && IsCurrentSpecification(assetId, specification))
            {
                JournalConfigurationRefusal(failureOperation, specification, refusal);
            }

            return DeviceReconnectResult.Failed(refusal);
        }
        catch (Exception failure)
        {
            _telemetry.AssetReconnectFailures.Add(1);
            // The reach probe also uses the request's token; if that token is cancelled, the plain
            // failure line is kept.
            var line = await WithReachAsync(
                    driver,
                    thingDescription,
                    ConnectorFailureLine.Thrown(failure, RedactDiagnostic(specification, failure.Message)),
                    cts.Token)
                .ConfigureAwait(false);
            // A null retry delay gives the summary wording, because this request schedules no
            // retry itself.
            WriteFailureNotices(
                failureOperation,
                _repeatedFailures.Observe(failureOperation, line),
                nextRetryMs: null);

            // The automatic reconnection keeps trying after a failed request.
            ResumeAutomaticConnection(specification);
            return DeviceReconnectResult.Failed(ConnectorFailureLine.CauseOf(line));
        }
        finally
        {
            cts?.Dispose();
        }
    }

    /// <summary>
    /// Without supersedeExisting, BeginAssetConnection does nothing while a loop is already
    /// registered for the device.
    /// </summary>
    private void ResumeAutomaticConnection(AssetConnectionSpecification specification)
    {
        BeginAssetConnection(specification);
    }

    /// <summary>
    /// Called from the polling loop after a failed read or a session fault.
    /// </summary>
    private void TryReconnect(string assetId, IAsyncAsset asset)
    {
        if (asset is ISelfRecoveringAsset)
        {
            // Recovery is the driver's own business: there is no local session
            // to tear down, and disconnecting would stop that recovery.
            return;
        }

        AssetConnectionSpecification? specification;
        lock (AssetLifecycleGate(assetId))
        {
            // Another path may already have replaced or removed the asset. Nothing is done then,
            // so one failed read cannot tear down a newer session.
            if (!_assets.TryGetValue(assetId, out var current) || !ReferenceEquals(current, asset))
            {
                return;
            }

            // The specification may be missing, for example after removal. The asset is then
            // disconnected, but no new loop starts.
            _assetConnectionSpecifications.TryGetValue(assetId, out specification);

            using var area = LogContext.PushProperty("Area", LogSource.Connector.ToString());
            using var component = LogContext.PushProperty("Component", specification?.Component ?? asset.GetType().Name);
            using var device = LogContext.PushProperty("Device", assetId);
            using var operation = LogContext.PushProperty("Operation", "Disconnect");
            try
            {
                Complete(asset.DisconnectAsync(CancellationToken.None));
                _assets.TryRemove(new KeyValuePair<string, IAsyncAsset>(assetId, asset));
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Connector, specification?.Component ?? asset.GetType().Name)
                    .Warning(
                        "Could not disconnect failed asset {AssetId}; reconnect is deferred: {Error}",
                        assetId,
                        RedactDiagnostic(specification, exception.ToString()));
                // On a failed disconnect the asset stays installed, and a later failed read calls
                // this method again.
                return;
            }
        }

        if (specification is null)
        {
            return;
        }

        AppLog.For(LogSource.Connector, specification.Component)
            .ForContext("Device", assetId)
            .ForContext("Operation", "Reconnect")
            .Information("Asset {AssetId} disconnected; reconnecting from its Thing Description.", assetId);
        // The loop is started without superseding, so a loop that is already registered is kept.
        BeginAssetConnection(specification);
    }
}
