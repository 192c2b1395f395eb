using Lab.Desktop.Domain.Components.Communication.Entities;

namespace App.Mqtt;

/// <summary>Event data for an observed client certificate.</summary>
/// <param name="certificate">The observed certificate.</param>
/// <param name="isFirstObservation">Whether this is the first observation.</param>
/// <param name="arrivedDuringAddClient">Whether the certificate arrived while a client was being added.</param>
internal sealed class ClientCertificateObservedEventArgs (
    OpcUaClientCertificateInfo certificate,
    bool isFirstObservation,
    bool arrivedDuringAddClient) : EventArgs
{
    /// <summary>The observed certificate.</summary>
    public OpcUaClientCertificateInfo Certificate => certificate;

    /// <summary>
    /// Whether this is the first observation of the certificate.
    /// </summary>
    public bool IsFirstObservation => isFirstObservation;

    /// <summary>
    /// Whether the certificate arrived while a client was being added.
    /// </summary>
    public bool ArrivedDuringAddClient => arrivedDuringAddClient;
}
