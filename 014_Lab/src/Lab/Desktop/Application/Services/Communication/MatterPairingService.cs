/*
 * Pairs a Matter device through the connector's Matter driver. It translates the domain request
 * and network into the driver's types and runs the driver's pairing inside the station mutation
 * boundary. Driver progress passes through a wrapper that records the last announced stage and
 * forwards converted progress to the caller. When the driver throws its pairing exception, the
 * failure is logged with that stage and rethrown as the domain exception with the commissioned
 * node id.
 */
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Drivers;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Pairing;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Serilog;

namespace Lab.Desktop.Application.Services.Communication;

public sealed class MatterPairingService (ConnectorWorker worker, IStationMutationBoundary stationMutations) : IMatterPairingService
{
    private readonly ConnectorWorker worker = worker;
    private readonly IStationMutationBoundary stationMutations = stationMutations;

    public async Task<MatterPairingResult> PairAsync (
        MatterPairingRequest request,
        IProgress<MatterPairingProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (request);
        string scheme = Driver.For (DriverKind.Matter).Scheme;
        (Opc.Ua.Edge.Translator.Interfaces.IProtocolDriver, DriverOrigin)? found = worker.FindProtocolDriver (scheme);
        // When no driver is found under the Matter scheme, or the one found cannot pair, the call
        // fails as Unexpected with no node id and no cause.
        if (found?.Item1 is not Opc.Ua.Edge.Translator.Interfaces.IMatterPairingDriver driver) {
            throw new MatterPairingException (MatterPairingFailure.Unexpected, null, null);
        }
        Opc.Ua.Edge.Translator.Interfaces.MatterPairingRequest translated = new (request.SetupPayload, ToTranslatorNetwork (request.Network));
        // The reporter is created outside the try so the catch can still read the last stage it
        // saw.
        StageReportingProgress reporter = new (progress);
        Opc.Ua.Edge.Translator.Interfaces.MatterPairingResult result;
        try {
            // The pairing delegate and the boundary receive the same token, so one cancellation
            // reaches both.
            result = await stationMutations.RunStationMutationAsync (
                () => driver.PairAsync (translated, reporter, cancellationToken),
                cancellationToken).ConfigureAwait (false);
        } catch (Opc.Ua.Edge.Translator.Interfaces.MatterPairingException failure) {
            // Only the driver's pairing exception is logged and translated here; any other
            // exception propagates unchanged.
            LogPairingFailure (failure, reporter.LastStage);
            throw ToDomainException (failure);
        }
        return new MatterPairingResult (result.NodeId);
    }

    /// <summary>Logs a failed commissioning attempt with the last stage it reached.</summary>
    /// <param name="failure">The driver's typed outcome.</param>
    /// <param name="stage">The last stage the commissioning announced, when it did.</param>
    internal static void LogPairingFailure (Opc.Ua.Edge.Translator.Interfaces.MatterPairingException failure, MatterPairingStage? stage)
    {
        ArgumentNullException.ThrowIfNull (failure);
        ILogger log = AppLog.For (LogSource.Connector, "Matter").ForContext ("Operation", "Commissioning");
        // The inner exception is preferred so the log carries the underlying error, falling back
        // to the failure itself.
        Exception? cause = failure.InnerException ?? failure;
        // A null stage means none was announced and is logged as Validating; a node id of 255 is
        // written as 00000000000000FF.
        log.Warning (
            cause,
            "Matter pairing failed ({Failure}) at the {Stage:l} stage{NodeId:l}.",
            failure.Failure,
            stage?.ToString () ?? "Validating",
            failure.CommissionedNodeId is { } node
                ? $"; the device is node {node:X16} in the Fabric"
                : "; nothing was kept");
    }

    internal static Opc.Ua.Edge.Translator.Interfaces.MatterPairingNetwork ToTranslatorNetwork (MatterNetwork network)
    {
        ArgumentNullException.ThrowIfNull (network);
        // A missing Wi-Fi password or Thread dataset is passed as an empty string, and any other
        // network kind throws.
        return network.Kind switch {
            MatterNetworkKind.WiFi => Opc.Ua.Edge.Translator.Interfaces.MatterPairingNetwork.WiFi (network.Name, network.WiFiPassword ?? string.Empty),
            MatterNetworkKind.Thread => Opc.Ua.Edge.Translator.Interfaces.MatterPairingNetwork.Thread (network.ThreadOperationalDataset ?? string.Empty),
            _ => throw new ArgumentOutOfRangeException (nameof (network), network.Kind, null),
        };
    }

    /// <summary>The driver port reports on the domain's own stage and failure enums, so these copy them across.</summary>
    internal static MatterPairingProgress ToDomainProgress (Opc.Ua.Edge.Translator.Interfaces.MatterPairingProgress progress) =>
        new (progress.Stage, progress.CanCancel);

    internal static MatterPairingException ToDomainException (Opc.Ua.Edge.Translator.Interfaces.MatterPairingException failure)
    {
        // The driver's exception is kept as the inner exception, so its details reach whoever
        // catches the domain one.
        return new MatterPairingException (failure.Failure, failure.CommissionedNodeId, failure);
    }

    /// <summary>Remembers the last stage the driver announced, without widening the driver port's own progress type.</summary>
    private sealed class StageReportingProgress (IProgress<MatterPairingProgress>? target) : IProgress<Opc.Ua.Edge.Translator.Interfaces.MatterPairingProgress>
    {
        /// <summary>
        /// Holds the stage as an int so Volatile can read and write it; -1 means no stage has been
        /// reported yet.
        /// </summary>
        private int lastStage = -1;

        /// <summary>
        /// Any negative stored value yields null, and any other value is cast back to the stage
        /// enum.
        /// </summary>
        internal MatterPairingStage? LastStage =>
            Volatile.Read (ref lastStage) is var value and >= 0
                ? (MatterPairingStage)value
                : null;

        public void Report (Opc.Ua.Edge.Translator.Interfaces.MatterPairingProgress value)
        {
            // The stage is recorded before forwarding, so it stays recorded even if the caller's
            // progress handler throws.
            Volatile.Write (ref lastStage, (int)value.Stage);
            target?.Report (ToDomainProgress (value));
        }
    }
}
