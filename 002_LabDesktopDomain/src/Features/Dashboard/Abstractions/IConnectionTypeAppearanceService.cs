/*
 * Keeps per-type appearance settings for dashboard connections. Types lists them and Find looks
 * one up by key, returning a non-nullable value. UpdateAsync and ResetAsync change a type's
 * settings, and Changed signals edits.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Domain.Features.Dashboard.Abstractions;

public interface IConnectionTypeAppearanceService
{
    IReadOnlyList<ConnectionTypeAppearance> Types { get; }

    event System.EventHandler? Changed;

    ConnectionTypeAppearance Find(string typeKey);

    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Both color and strokeWidth default to null, so a caller can pass just one of them.
    /// </summary>
    Task UpdateAsync(
        string typeKey, string? color = null, double? strokeWidth = null,
        CancellationToken cancellationToken = default);

    Task ResetAsync(string typeKey, CancellationToken cancellationToken = default);
}
