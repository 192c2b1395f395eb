/*
 * Holds a snapshot of how each connection type is drawn: every catalog definition paired with its
 * stored color and stroke width override, or with its defaults when none is stored.
 * InitializeAsync loads all overrides from the repository in a fresh DI scope. UpdateAsync and
 * ResetAsync go through the configuration mutation gate, save or delete one override, and then
 * rebuild the snapshot. Each rebuild goes through Compose and then Replace, which publishes the
 * lookup dictionary and the list with volatile writes and then raises Changed. Readers use Types
 * and Find without taking a lock.
 */
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Services.Dashboard;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

/// <summary>
/// Runtime-owned connection visual types. The built-in catalog is composed with
/// the stored per-type overrides.
/// </summary>
internal sealed class ConnectionTypeAppearanceStore : IConnectionTypeAppearanceService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ConfigurationMutationGate _configurationMutations;
    /// <summary>
    /// Begins as catalog defaults only, because composing an empty override set marks every
    /// definition as not overridden.
    /// </summary>
    private IReadOnlyList<ConnectionTypeAppearance> _types = Compose([]);
    private IReadOnlyDictionary<string, ConnectionTypeAppearance> _byKey =
        new Dictionary<string, ConnectionTypeAppearance>(StringComparer.Ordinal);

    public ConnectionTypeAppearanceStore(
        IServiceScopeFactory scopeFactory,
        ConfigurationMutationGate configurationMutations)
    {
        _scopeFactory = scopeFactory;
        _configurationMutations = configurationMutations;
        // Fills _byKey from the default list, so Find answers even before InitializeAsync has run.
        Replace(_types);
    }

    public IReadOnlyList<ConnectionTypeAppearance> Types => Volatile.Read(ref _types);
    public event EventHandler? Changed;
    /// <summary>
    /// Matching is ordinal and does not trim the key; a null or unknown key returns null rather
    /// than throwing.
    /// </summary>
    public ConnectionTypeAppearance? Find(string? typeKey) =>
        typeKey is not null && Volatile.Read(ref _byKey).TryGetValue(typeKey, out var type) ? type : null;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IConnectionTypeOverrideRepository>();
        var overrides = await repository.GetAllAsync(cancellationToken);
        // Overrides whose keys are not in the catalog are dropped by Compose.
        Replace(Compose(overrides));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public Task UpdateAsync(
        string typeKey,
        string? color = null,
        double? strokeWidth = null,
        CancellationToken cancellationToken = default) =>
        _configurationMutations.RunSerializedAsync(
            () => UpdateCoreAsync(typeKey, color, strokeWidth, cancellationToken),
            cancellationToken);

    public Task ResetAsync(string typeKey, CancellationToken cancellationToken = default)
    {
        // The key is checked before entering the gate, so an unknown key throws straight to the
        // caller, and the catalog's own key is passed on.
        var definition = GetDefinition(typeKey);
        return _configurationMutations.RunSerializedAsync(
            () => ResetCoreAsync(definition.Key, cancellationToken),
            cancellationToken);
    }

    private async Task UpdateCoreAsync(
        string typeKey,
        string? color,
        double? strokeWidth,
        CancellationToken cancellationToken)
    {
        // Unlike ResetAsync, the key is checked only once the serialized delegate runs.
        var definition = GetDefinition(typeKey);
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IConnectionTypeOverrideRepository>();
        // Every override is read, so the snapshot can be rebuilt from this list without reading
        // the repository again.
        var current = await repository.GetAllAsync(cancellationToken);
        var existing = current.FirstOrDefault(item =>
            string.Equals(item.TypeKey, definition.Key, StringComparison.Ordinal));

        // An omitted argument keeps the stored value, or else the default; for example, a color of
        // " #ff00aa" becomes "#FF00AA", while a null color keeps the stored one.
        var nextColor = color is not null ? NormalizeColor(color) : existing?.Color ?? definition.DefaultColor;
        var requestedWidth = strokeWidth ?? existing?.StrokeWidth ?? definition.DefaultStrokeWidth;
        // The range is checked on the unrounded value, and both ends, 0.5 and 32, are allowed.
        ValidateStrokeWidth(requestedWidth);

        var nextWidth = ConnectionTypeCatalog.RoundStrokeWidth(requestedWidth);
        // When the result equals the defaults, the stored row is deleted rather than saved, so the
        // type reads as not overridden.
        if (string.Equals(nextColor, definition.DefaultColor, StringComparison.Ordinal)
            && nextWidth.Equals(definition.DefaultStrokeWidth))
        {
            await repository.DeleteAsync(definition.Key, cancellationToken);
            current = current.Where(item => !string.Equals(
                item.TypeKey,
                definition.Key,
                StringComparison.Ordinal)).ToList();
        }
        else
        {
            var next = new ConnectionTypeOverride
            {
                TypeKey = definition.Key,
                Color = nextColor,
                StrokeWidth = nextWidth,
            };
            await repository.SaveAsync(next, cancellationToken);
            // The local list is patched rather than reread: any entry with this key is removed and
            // the new override is appended.
            current = current.Where(item => !string.Equals(
                item.TypeKey,
                definition.Key,
                StringComparison.Ordinal))
                .Append(next)
                .ToList();
        }

        Replace(Compose(current));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task ResetCoreAsync(string typeKey, CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IConnectionTypeOverrideRepository>();
        await repository.DeleteAsync(typeKey, cancellationToken);
        var current = await repository.GetAllAsync(cancellationToken);
        Replace(Compose(current));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Replace(IReadOnlyList<ConnectionTypeAppearance> types)
    {
        // The dictionary and the list are written separately, so a reader may briefly see the new
        // dictionary next to the old list.
        Volatile.Write(ref _byKey, types.ToDictionary(
            item => item.TypeKey,
            StringComparer.Ordinal));
        Volatile.Write(ref _types, types);
    }

    private static IReadOnlyList<ConnectionTypeAppearance> Compose(
        IEnumerable<ConnectionTypeOverride> overrides)
    {
        // Unknown type keys are discarded; when several overrides share a key, the last one in
        // input order wins.
        var byKey = overrides
            .Where(item => ConnectionTypeCatalog.Find(item.TypeKey) is not null)
            .GroupBy(item => item.TypeKey, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        return ConnectionTypeCatalog.All.Select(definition =>
        {
            if (byKey.TryGetValue(definition.Key, out var item))
            {
                // A stored color that is not in #RRGGBB form makes Compose throw, whereas a bad
                // stored width falls back to its default.
                var color = NormalizeColor(item.Color);
                // A stored width of 40 or NaN, for example, yields the definition's default width.
                var strokeWidth = ParseStrokeWidth(item.StrokeWidth, definition.DefaultStrokeWidth);
                return new ConnectionTypeAppearance(definition.Key, color, strokeWidth, IsOverridden: true);
            }

            return new ConnectionTypeAppearance(
                definition.Key,
                definition.DefaultColor,
                definition.DefaultStrokeWidth,
                IsOverridden: false);
        }).ToList();
    }

    /// <summary>
    /// The key is trimmed before lookup, but the refusal carries the untrimmed key, or an empty
    /// string for null.
    /// </summary>
    private static ConnectionTypeDefinition GetDefinition(string typeKey) =>
        ConnectionTypeCatalog.Find(typeKey?.Trim()) ?? throw new DashboardConfigurationException(
            DashboardRefusal.For(
                DashboardRefusalReason.AppearanceTypeUnknown,
                typeKey ?? string.Empty));

    private static string NormalizeColor(string? color)
    {
        // " #a1b2c3" becomes "#A1B2C3"; "#ABC" fails the length check, and null becomes empty and
        // is refused.
        var candidate = color?.Trim().ToUpperInvariant() ?? string.Empty;
        if (candidate.Length != 7 || candidate[0] != '#'
            || candidate.AsSpan(1).IndexOfAnyExcept("0123456789ABCDEF") >= 0)
        {
            throw new DashboardConfigurationException(
                DashboardRefusal.For(DashboardRefusalReason.ConnectionColorNotHex));
        }

        return candidate;
    }

    /// <summary>
    /// Uses the same bounds as ValidateStrokeWidth, but for stored values it returns the fallback
    /// instead of throwing.
    /// </summary>
    private static double ParseStrokeWidth(double parsed, double fallback) =>
        double.IsFinite(parsed) && parsed is >= 0.5 and <= 32
            ? ConnectionTypeCatalog.RoundStrokeWidth(parsed)
            : fallback;

    private static void ValidateStrokeWidth(double strokeWidth)
    {
        // NaN and the infinities are refused by IsFinite before the range test.
        if (!double.IsFinite(strokeWidth) || strokeWidth is < 0.5 or > 32)
        {
            throw new DashboardConfigurationException(
                DashboardRefusal.For(DashboardRefusalReason.ConnectionThicknessOutOfRange, 0.5, 32d));
        }
    }
}
