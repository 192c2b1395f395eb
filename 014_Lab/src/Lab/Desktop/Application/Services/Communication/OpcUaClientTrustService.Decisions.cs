using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;

using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

using Opc.Ua;
using Opc.Ua.Configuration;

using Serilog;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>
/// Owns OPC UA certificate-trust admission, decisions, and PKI publication lifecycle.
/// </summary>
public sealed partial class OpcUaClientTrustService : IOpcUaClientTrustService, IAsyncDisposable
{
    /// <summary>
    /// Waits until an observation is due and then queues it, unless the service has been disposed meanwhile.
    /// </summary>
    /// <param name="fingerprint">The observed certificate identity.</param>
    /// <param name="dueUtc">The UTC moment at which the observation is queued.</param>
    private async Task PersistObservationAsync(string fingerprint, DateTimeOffset dueUtc)
    {
        try
        {
            // The delay is measured against the injected time provider, so a due time already in
            // the past queues the observation at once.
            TimeSpan initialDelay = dueUtc - timeProvider.GetUtcNow();

            if (initialDelay > TimeSpan.Zero)
            {
                await Task.Delay(initialDelay, timeProvider, shutdownSource.Token).ConfigureAwait(false);
            }

            // Disposal may happen after the delay without cancelling it, so the flag is checked
            // again before queuing.
            if (!disposed)
            {
                EnqueueObservation(fingerprint);
            }
        }
        catch (OperationCanceledException) when (shutdownSource.IsCancellationRequested)
        {
            // Shutdown ends the pending delay without queuing the observation.
        }
    }

    /// <summary>
    /// Clears the validator cache and reloads the live validator from its configuration.
    /// </summary>
    /// <param name="cancellationToken">Propagated to the SDK's validator update.</param>
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        CertificateValidationContext? validation;
        // The reference is copied under the lock, and the SDK calls run outside it so the lock is
        // never held across an await.
        lock (stateLock)
        {
            validation = activeValidation;
        }

        // Without an active validation context there is nothing to refresh, so this returns
        // without doing anything.
        if (validation is null)
        {
            return;
        }

        // Clearing before the update keeps earlier results from being reused once the new trust
        // lists load.
        validation.Validator.ResetValidatedCertificates();
        await validation.Validator.UpdateAsync(validation.Configuration, cancellationToken).ConfigureAwait(false);
        // The cache is cleared a second time because validations that ran while the update was
        // awaited may have cached results under the old configuration.
        validation.Validator.ResetValidatedCertificates();
    }

    /// <summary>
    /// Moves one certificate to the store of the requested trust state and records the operator decision.
    /// </summary>
    /// <param name="fingerprint">The certificate to trust, block, or return to review.</param>
    /// <param name="expectedState">The state the certificate must currently have.</param>
    /// <param name="targetState">The desired operator decision.</param>
    /// <param name="decisionBy">The operator identity recorded with the decision.</param>
    /// <param name="revoked">Whether live sessions of this certificate are closed after the decision.</param>
    /// <param name="cancellationToken">Propagated to the store operations that precede the commit.</param>
    /// <exception cref="InvalidOperationException">The certificate is not in the expected state.</exception>
    /// <remarks>
    /// Cleanup after the decision is committed is best-effort and only logged when it fails.
    /// </remarks>
    private async Task ApplyDecisionAsync(
        string fingerprint,
        OpcUaClientTrustState expectedState,
        OpcUaClientTrustState targetState,
        string? decisionBy,
        bool revoked,
        CancellationToken cancellationToken)
    {
        // Decisions are serialized: only one runs at a time, so the state check below and the
        // store moves cannot interleave with another decision.
        await asyncGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            ClientRecord candidate = RequireRecord(fingerprint);
            // The expected state is checked under the gate, so two operators who both see a
            // pending client cannot both apply a decision.
            if (candidate.Info.State != expectedState)
            {
                throw new InvalidOperationException(
                    expectedState switch
                    {
                        OpcUaClientTrustState.Pending => "Only a client pending approval can be trusted or blocked.",
                        OpcUaClientTrustState.Trusted => "Only a trusted OPC UA client can be revoked.",
                        OpcUaClientTrustState.Blocked => "Only a blocked OPC UA client can be returned to review.",
                        _ => "The OPC UA client state changed before this decision was applied.",
                    });
            }

            X509Certificate2 rawCertificate = ParseCertificate(candidate.RawCertificate);
            try
            {
                string targetStorePath = GetStorePath(targetState);
                DateTimeOffset decisionUtc = timeProvider.GetUtcNow();
                // The decision time and operator are stamped only when the decision is applied,
                // not when it was requested.
                ClientRecord projectedCertificate = candidate with
                {
                    Info = candidate.Info with
                    {
                        State = targetState,
                        DecisionUtc = decisionUtc,
                        DecisionBy = NormalizeStatusText(decisionBy),
                    },
                };

                // The certificate is written to the target store before the in-memory record
                // changes, so a failure leaves the previous state in place and the operator can
                // retry.
                await TrustCertificateAsync(targetStorePath, rawCertificate, cancellationToken)
                    .ConfigureAwait(false);

                // Returning a certificate to review must leave it only in the pending store, so
                // the copies in the other stores are moved before the record is committed. A
                // failure here throws before the in-memory state changes.
                if (targetState == OpcUaClientTrustState.Pending)
                {
                    IEnumerable<string> legacyRejectedCopies = AllStorePaths.Where(
                        storePath => !IsSamePath(storePath, targetStorePath));

                    foreach (string legacyRejectedCopy in legacyRejectedCopies)
                    {
                        await MoveRecordAsync(legacyRejectedCopy, candidate.Info.Fingerprint, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }

                // From this point the decision is committed: later steps log their failures
                // instead of throwing, so the caller never sees an error for a decision that has
                // already taken effect.
                lock (stateLock)
                {
                    // The record may have been updated by connection attempts observed while the
                    // store work was awaited, so the higher attempt count and the later last-seen
                    // time are kept rather than overwritten.
                    if (clientRecords.TryGetValue(projectedCertificate.Info.Fingerprint, out ClientRecord? current))
                    {
                        projectedCertificate = projectedCertificate with
                        {
                            Info = projectedCertificate.Info with
                            {
                                AttemptCount = Math.Max(projectedCertificate.Info.AttemptCount, current.Info.AttemptCount),
                                LastSeenUtc = LaterOf(projectedCertificate.Info.LastSeenUtc, current.Info.LastSeenUtc),
                            },
                        };
                    }

                    clientRecords[projectedCertificate.Info.Fingerprint] = projectedCertificate;
                    // Only a pending certificate stays in the pending-add and identified sets; any
                    // final decision removes it from both.
                    if (targetState != OpcUaClientTrustState.Pending)
                    {
                        pendingAddClientFingerprints.Remove(projectedCertificate.Info.Fingerprint);
                        identifiedFingerprints.Remove(projectedCertificate.Info.Fingerprint);
                    }
                }

                ResetIdleAttempts();
                int disconnectedSessionCount = 0;
                int disconnectFailureCount = 0;

                if (revoked)
                {
                    try
                    {
                        // The validator cache is reset before sessions are closed, so that a
                        // cached acceptance cannot let the revoked certificate start a new
                        // session.
                        ResetValidation();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(
                            ex,
                            "OPC UA client {Fingerprint} was revoked, but the validation cache could not be reset.",
                            projectedCertificate.Info.Fingerprint);
                    }

                    try
                    {
                        (disconnectedSessionCount, disconnectFailureCount) =
                            ServerLogs.DisconnectClientCertificate(projectedCertificate.Info.Fingerprint);
                        if (disconnectFailureCount != 0)
                        {
                            Log.Warning(
                                "OPC UA client {Fingerprint} was revoked, but {DisconnectFailures} live-session close operation(s) could not be confirmed. New session activations remain blocked.",
                                projectedCertificate.Info.Fingerprint,
                                disconnectFailureCount);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A thrown disconnect counts as one failure, so the summary log never
                        // reports zero failures when cleanup was incomplete.
                        disconnectFailureCount = 1;
                        Log.Warning(
                            ex,
                            "OPC UA client {Fingerprint} was revoked, but live-session cleanup degraded.",
                            projectedCertificate.Info.Fingerprint);
                    }
                }

                // The obsolete copies are removed here with no cancellation token, so a caller who
                // cancels cannot leave a committed decision with copies in several stores.
                try
                {
                    IEnumerable<string> obsoleteCopies = AllStorePaths.Where(
                        storePath => !IsSamePath(storePath, targetStorePath));

                    foreach (string obsoleteCopy in obsoleteCopies)
                    {
                        await QueueDecisionAsync(
                                projectedCertificate.Info.Fingerprint,
                                "remove the obsolete " + Path.GetFileName(obsoleteCopy) + " store copy",
                                () => MoveRecordAsync(obsoleteCopy, projectedCertificate.Info.Fingerprint, CancellationToken.None))
                            .ConfigureAwait(false);
                    }

                    // Each cleanup step runs through QueueDecisionAsync, so one failed step does
                    // not stop the steps that follow.
                    await QueueDecisionAsync(
                            projectedCertificate.Info.Fingerprint,
                            "remove the SDK rejected-store copy",
                            () => RemovePendingAsync(projectedCertificate.Info.Fingerprint, CancellationToken.None))
                        .ConfigureAwait(false);
                    await QueueDecisionAsync(
                            projectedCertificate.Info.Fingerprint,
                            "persist client-access metadata",
                            PersistNowAsync)
                        .ConfigureAwait(false);
                    // The validator is refreshed last, after the stores and metadata reflect the
                    // decision.
                    await QueueDecisionAsync(
                            projectedCertificate.Info.Fingerprint,
                            "refresh the live certificate validator",
                            RefreshNowAsync)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // The view is always notified, even when a cleanup step throws, because the
                    // in-memory state has already changed.
                    RaiseViewChanged();
                }

                Log.Information(
                    "OPC UA client certificate {Fingerprint} changed to {TrustState} by {Operator}; {DisconnectedSessions} session(s) disconnected, {DisconnectFailures} close failure(s).",
                    projectedCertificate.Info.Fingerprint,
                    targetState,
                    projectedCertificate.Info.DecisionBy,
                    disconnectedSessionCount,
                    disconnectFailureCount);
            }
            finally
            {
                // The parsed certificate is disposed on every path, whether the store writes
                // succeed or fail.
                rawCertificate.Dispose();
            }
        }
        finally
        {
            // The gate is released in the outer finally so that a state-mismatch exception or a
            // parse failure still frees it for the next decision.
            asyncGate.Release();
        }
    }

    /// <summary>Enumerates the closed store vocabulary without constructing intermediate storage.</summary>
    /// <returns>The pending, trusted, and blocked store paths, in that order.</returns>
    private IEnumerable<string> AllStorePaths
    {
        get
        {
            // The order here matches the order of the documented return value; the SDK's rejected
            // store is not among them, and callers filter out the target store themselves.
            yield return pendingDirectory;
            yield return trustedDirectory;
            yield return blockedDirectory;
        }
    }

    /// <summary>
    /// Runs an observation maintenance step and logs, instead of throwing, when it fails.
    /// </summary>
    /// <param name="fingerprint">The certificate identity the step belongs to.</param>
    /// <param name="reason">The operation that failed.</param>
    /// <param name="operation">The asynchronous maintenance step.</param>
    private static async Task RunDecisionAsync(
        string fingerprint,
        string reason,
        Func<Task> operation)
    {
        try
        {
            // Any exception is logged rather than rethrown, so an observation that fails stays
            // fail-closed and does not fault the caller.
            await operation().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "OPC UA client observation for {Fingerprint} remains fail-closed, but the service could not {Maintenance}. The PKI stores will be reconciled on startup.",
                fingerprint,
                reason);
        }
    }


    /// <summary>
    /// Runs a maintenance step after a committed decision and logs, instead of throwing, when it fails.
    /// </summary>
    /// <param name="fingerprint">The identity being reconciled.</param>
    /// <param name="maintenance">The present-tense cleanup that failed, such as removing an obsolete store record.</param>
    /// <param name="operation">The store or metadata operation to run.</param>
    private static async Task QueueDecisionAsync(
        string fingerprint,
        string maintenance,
        Func<Task> operation)
    {
        try
        {
            // Exceptions are logged rather than rethrown, so a failed cleanup step cannot undo the
            // decision that was already recorded.
            await operation().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "OPC UA client decision for {Fingerprint} is already committed, but the service could not {Maintenance}. The PKI stores remain authoritative and will be reconciled on startup.",
                fingerprint,
                maintenance);
        }
    }
}
