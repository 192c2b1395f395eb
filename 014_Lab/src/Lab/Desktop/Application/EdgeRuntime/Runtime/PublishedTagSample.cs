using Opc.Ua;

using System;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

/// <summary>
/// One sample on its way from the producer that made it to the tag that publishes it.
///
/// <para>
/// <see cref="Deferred"/> marks a read that will answer later.
/// </para>
/// </summary>
public readonly record struct PublishedTagSample(
    object? Value,
    StatusCode Status,
    DateTime Timestamp,
    PublishedSampleKind Kind,
    bool Deferred);
