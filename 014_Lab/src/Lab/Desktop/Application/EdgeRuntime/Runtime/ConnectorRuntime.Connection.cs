/*
 * Keeps trying to connect one device until an attempt ends the loop, with exponential backoff
 * between failures. Each attempt goes through ConnectAssetOnceAsync inside a log scope that names
 * the device. Success logs a connect or recovery line, a ValidationException ends the loop with a
 * configuration-refusal line, and any other failure is logged together with a TCP reach finding
 * and retried. The loop owns its CancellationTokenSource: whatever ends the loop, the source is
 * removed from _connectionLoops and disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Validation;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Serilog.Context;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    private static string Scheme(string? baseUri)
    {
        var text = baseUri ?? string.Empty;
        var separator = text.IndexOf(':', StringComparison.Ordinal);
        return separator <= 0 ? "unknown" : text[..separator];
    }

    private async Task ConnectAssetWithRetryAsync(
        AssetConnectionSpecification specification,
        CancellationTokenSource cts)
    {
        var thingDescription = specification.Description;
        var token = cts.Token;

        try
        {
            // Without a driver the loop ends after a single error line. It is not retried until
            // the device is configured again.
            if (!_drivers.TryGetByUri(thingDescription.Base, out var driver))
            {
                AppLog.For(LogSource.Connector, "Driver catalog").ForContext("Device", thingDescription.Name)
                    .ForContext("Operation", "Connect")
                    .Error("No driver is installed for the {AddressScheme} address scheme.", Scheme(thingDescription.Base));
                return;
            }

            var failureOperation = new RepeatedFailureOperation(
                specification.Component,
                thingDescription.Name,
                null,
                "Connect");

            // The first retry waits this long, and every further failed attempt
            // waits twice as long, up to the maximum.
            var backoffMs = _reconnectInitialBackoffMs;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (LogContext.PushProperty("Area", LogSource.Connector.ToString()))
                    using (LogContext.PushProperty("Component", specification.Component))
                    using (LogContext.PushProperty("Device", thingDescription.Name))
                    using (LogContext.PushProperty("Operation", "Connect"))
                    {
                        // False means the attempt was cancelled, superseded, or its candidate
                        // could not be published. The loop ends in each case without a line here.
                        if (!await ConnectAssetOnceAsync(driver, specification, cts).ConfigureAwait(false))
                        {
                            return;
                        }

                        var recoveryLog = OperationLog(failureOperation);
                        // Recover returns null when no failure run was open, and that selects the
                        // plain "Connected" line.
                        var notice = _repeatedFailures.Recover(failureOperation);
                        if (notice is null)
                        {
                            recoveryLog.Information("Connected to device {Device}.", thingDescription.Name);
                        }
                        else
                        {
                            recoveryLog.Information(
                                "Device {Device} connection recovered after {FailureCount} failed " +
                                "attempt(s) over {DurationSeconds:F1}s. Last cause: {Cause}",
                                thingDescription.Name,
                                notice.TotalFailures,
                                notice.Duration.TotalSeconds,
                                notice.Cause);
                        }

                        return;
                    }
                }
                catch (ValidationException refused)
                {
                    // The configuration itself was refused: retrying would get the same
                    // verdict, so the loop ends until the configuration changes.
                    _telemetry.AssetReconnectFailures.Add(1);
                    if (!token.IsCancellationRequested && IsCurrentSpecification(thingDescription.Name, specification))
                    {
                        JournalConfigurationRefusal(failureOperation, specification, ConfigurationRefusal(specification, refused));
                    }

                    return;
                }
                catch (Exception failure)
                {
                    _telemetry.AssetReconnectFailures.Add(1);

                    // At teardown, or once the specification was replaced, no further
                    // attempt is made and nothing propagates.
                    if (token.IsCancellationRequested || !IsCurrentSpecification(thingDescription.Name, specification))
                    {
                        return;
                    }

                    // The reach probe is awaited with the loop's token. The currency check is then
                    // repeated, because the specification may have been replaced while the probe
                    // ran.
                    var line = await WithReachAsync(
                            driver,
                            thingDescription,
                            ConnectorFailureLine.Thrown(
                                failure,
                                specification.Credentials?.Redact(failure.Message) ?? failure.Message),
                            token)
                        .ConfigureAwait(false);

                    if (token.IsCancellationRequested || !IsCurrentSpecification(thingDescription.Name, specification))
                    {
                        return;
                    }

                    // Passing backoffMs lets the first warning of a run say when the next attempt
                    // comes.
                    WriteFailureNotices(
                        failureOperation,
                        _repeatedFailures.Observe(failureOperation, line),
                        backoffMs);
                }

                try
                {
                    // With the 1000 and 60000 constants, the waits run 1 s, 2 s, 4 s, 8 s, 16 s
                    // and 32 s. The next doubling, 64 s, is capped at 60 s, which then holds for
                    // every further failure. Cancellation during a wait ends the loop.
                    await Task.Delay(backoffMs, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                backoffMs = Math.Min(
                    _reconnectMaxBackoffMs,
                    backoffMs * 2);
            }
        }
        finally
        {
            // Removing the key/value pair drops only this loop's own entry, leaving any newer loop
            // for the device registered. CancelConnectionLoop tolerates a source that has already
            // been disposed here.
            _connectionLoops.TryRemove(new KeyValuePair<string, CancellationTokenSource>(thingDescription.Name, cts));
            cts.Dispose();
        }
    }
}
