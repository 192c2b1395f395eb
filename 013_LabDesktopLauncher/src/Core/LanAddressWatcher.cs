using System.Net;
using System.Net.NetworkInformation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Net;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// Follows the machine's LAN addresses while remote access is on: when they no longer match the addresses the web
/// host bound, the web access settings are applied again, so the dashboard listens on the addresses the machine
/// has now. Address changes come in bursts, so they are settled for a moment before being compared.
/// </summary>
internal sealed class LanAddressWatcher : IDisposable
{
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);

    private readonly Func<bool> _remoteEnabled;
    private readonly Func<IReadOnlyList<IPAddress>> _boundAddresses;
    private readonly Func<Task> _reapply;
    private readonly object _gate = new();
    private Timer? _settle;
    private bool _started;
    private bool _disposed;

    public LanAddressWatcher(
        Func<bool> remoteEnabled,
        Func<IReadOnlyList<IPAddress>> boundAddresses,
        Func<Task> reapply)
    {
        _remoteEnabled = remoteEnabled;
        _boundAddresses = boundAddresses;
        _reapply = reapply;
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_started || _disposed)
            {
                return;
            }

            _started = true;
            _settle = new Timer(_ => _ = CheckAsync(), null, Timeout.Infinite, Timeout.Infinite);
        }

        NetworkChange.NetworkAddressChanged += OnAddressChanged;
    }

    private void OnAddressChanged(object? sender, EventArgs e)
    {
        lock (_gate)
        {
            // Each change restarts the settle, so a burst yields one comparison.
            _settle?.Change(Settle, Timeout.InfiniteTimeSpan);
        }
    }

    private async Task CheckAsync()
    {
        try
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
            }

            if (!_remoteEnabled())
            {
                return;
            }

            var bound = _boundAddresses().Select(a => a.ToString()).ToHashSet(StringComparer.Ordinal);
            var current = LanAddresses.GetAllLanAddresses().Select(a => a.ToString()).ToHashSet(StringComparer.Ordinal);
            if (bound.SetEquals(current))
            {
                return;
            }

            AppLog.For(LogSource.Dashboard).Information(
                "The LAN addresses changed ({Bound} bound, {Current} now); the web dashboard rebinds",
                string.Join(", ", bound), string.Join(", ", current));
            await _reapply();
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Dashboard).Warning(exception, "Following a LAN address change failed.");
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _settle?.Dispose();
            _settle = null;
        }

        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
    }
}
