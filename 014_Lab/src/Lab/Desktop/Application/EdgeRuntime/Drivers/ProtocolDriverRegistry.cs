using System.Diagnostics.CodeAnalysis;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Lab.Desktop.Application.EdgeRuntime.Drivers;

/// <summary>
/// The protocol drivers a Connector host serves, each under its URI scheme (compared without regard to case), with
/// where it came from. The first driver registered for a scheme keeps it.
/// </summary>
public sealed class ProtocolDriverRegistry
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (IProtocolDriver Driver, DriverOrigin Origin)> _byScheme =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every registered driver, in no particular order.</summary>
    public IEnumerable<IProtocolDriver> AllDrivers
    {
        get
        {
            lock (_gate)
            {
                return _byScheme.Values.Select(entry => entry.Driver).ToArray();
            }
        }
    }

    /// <summary>
    /// Registers <paramref name="driver"/> under its scheme; false when the scheme is blank or already served by
    /// another driver.
    /// </summary>
    public bool Register(IProtocolDriver driver, DriverOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(driver);
        if (string.IsNullOrWhiteSpace(driver.Scheme))
        {
            return false;
        }

        lock (_gate)
        {
            return _byScheme.TryAdd(driver.Scheme.Trim(), (driver, origin));
        }
    }

    public bool TryGetByScheme(string scheme, [NotNullWhen(true)] out IProtocolDriver? driver, out DriverOrigin origin)
    {
        lock (_gate)
        {
            if (!string.IsNullOrWhiteSpace(scheme) && _byScheme.TryGetValue(scheme.Trim(), out var entry))
            {
                driver = entry.Driver;
                origin = entry.Origin;
                return true;
            }
        }

        driver = null;
        origin = default;
        return false;
    }

    /// <summary>The driver serving the scheme of <paramref name="uri"/> (the part before "://", or the whole text when it has none).</summary>
    public bool TryGetByUri(string? uri, [NotNullWhen(true)] out IProtocolDriver? driver)
    {
        string text = uri ?? string.Empty;
        int separator = text.IndexOf("://", StringComparison.Ordinal);
        string scheme = separator >= 0 ? text[..separator] : text;
        return TryGetByScheme(scheme, out driver, out _);
    }

    /// <summary>
    /// Empties the registry and disposes the drivers it loaded itself; built-in drivers belong to whoever made them
    /// and are only dropped.
    /// </summary>
    public async Task DisposeDriversAsync()
    {
        (IProtocolDriver Driver, DriverOrigin Origin)[] entries;
        lock (_gate)
        {
            entries = _byScheme.Values.ToArray();
            _byScheme.Clear();
        }

        List<Exception>? failures = null;
        foreach (var (driver, origin) in entries)
        {
            if (origin == DriverOrigin.BuiltIn)
            {
                continue;
            }

            try
            {
                switch (driver)
                {
                    case IAsyncDisposable asyncDisposable:
                        await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                        break;
                    case IDisposable disposable:
                        disposable.Dispose();
                        break;
                }
            }
            catch (Exception failure)
            {
                (failures ??= []).Add(failure);
            }
        }

        if (failures is not null)
        {
            throw new AggregateException("One or more protocol drivers failed to stop.", failures);
        }
    }
}
