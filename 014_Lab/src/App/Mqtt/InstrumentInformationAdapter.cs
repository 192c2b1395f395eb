using System;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;

namespace App.Mqtt;

/// <summary>
/// <c>IInstrumentInformationService</c> over the OPC-UA protocol driver of a
/// connector worker.
/// </summary>
/// <remarks>
/// A driver that is not loaded, or that does not provide instrument information,
/// yields <c>null</c>.
/// </remarks>
internal sealed class InstrumentInformationAdapter : IInstrumentInformationService
{
    private readonly ConnectorWorker worker;

    /// <summary>
    /// Create the identity reader over the worker whose protocol driver is asked.
    /// </summary>
    /// <param name="worker">The worker whose driver may read instrument identities.</param>
    /// <exception cref="ArgumentNullException"><paramref name="worker"/> is null.</exception>
    public InstrumentInformationAdapter(ConnectorWorker worker)
    {
        // The worker is held, not its driver, so each lookup sees whichever driver is loaded at
        // that moment.
        this.worker = worker ?? throw new ArgumentNullException(nameof(worker));
    }

    /// <inheritdoc />
    /// <summary>
    /// Returns the identity of the named asset as its driver reports it; a blank
    /// name or a driver without instrument information yields <c>null</c>.
    /// </summary>
    public string? IdentityOf(string assetName)
    {
        // A blank name never reaches the driver.
        return string.IsNullOrWhiteSpace(assetName) ? null
            : Provider()?.IdentityOf(assetName);
    }

    private IInstrumentInformationProvider? Provider()
    {
        // Item1 of the found driver pair is cast with "as", so a driver lacking instrument
        // information yields null instead of throwing.
        return worker.FindProtocolDriver(Driver.For(DriverKind.OpcUa).Scheme)?.Item1
            as IInstrumentInformationProvider;
    }
}
