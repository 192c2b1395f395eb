using Opc.Ua;

using System;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

/// <summary>
/// One sample on its way from the producer that made it to the tag that publishes it.
///
/// <para>
/// <see cref="PresentationPreferred"/> marks a sample that carries the station's presented value
/// (scaled, substituted or held), which the presentation shows in preference to the raw reading.
/// </para>
/// </summary>
public readonly record struct PublishedTagSample(
    object? Value,
    StatusCode Status,
    DateTime Timestamp,
    PublishedSampleKind Kind,
    bool PresentationPreferred);
