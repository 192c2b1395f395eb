using System.Net;
using System.Net.NetworkInformation;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Web.Net;

/// <summary>
/// Re-applies the web access settings when the computer's LAN addresses change while remote access
/// is on, so the web host comes to serve the addresses the station now has (a new DHCP lease, a
/// cable plugged in) instead of the ones it had at start.
/// </summary>
public sealed class LanAddressWatcher : IDisposable
{
    /// <summary>Address changes arrive in bursts; the comparison runs once they have settled.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);

    private readonly Func<bool> _remoteEnabled;
    private readonly Func<IReadOnlyList<IPAddress>> _served;
    private readonly Func<Task> _reapply;
    private readonly object _gate = new();
    private Timer? _timer;
    private bool _started;
    private bool _disposed;

    /// <param name="remoteEnabled">Whether remote access is switched on now.</param>
    /// <param name="served">The LAN addresses the web host serves now.</param>
    /// <param name="reapply">Applies the web access settings again (restarts the host on the current addresses).</param>
    public LanAddressWatcher(Func<bool> remoteEnabled, Func<IReadOnlyList<IPAddress>> served, Func<Task> reapply)
    {
        _remoteEnabled = remoteEnabled ?? throw new ArgumentNullException(nameof(remoteEnabled));
        _served = served ?? throw new ArgumentNullException(nameof(served));
        _reapply = reapply ?? throw new ArgumentNullException(nameof(reapply));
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
            _timer = new Timer(_ => _ = CheckAsync(), null, Timeout.Infinite, Timeout.Infinite);
        }

        NetworkChange.NetworkAddressChanged += OnAddressChanged;
    }

    private void OnAddressChanged(object? sender, EventArgs e)
    {
        lock (_gate)
        {
            // Each change pushes the check back, so a burst of changes leads to one comparison.
            _timer?.Change(Settle, Timeout.InfiniteTimeSpan);
        }
    }

    private async Task CheckAsync()
    {
        try
        {
            if (!_remoteEnabled())
            {
                return;
            }

            var now = LanAddresses.GetAllLanAddresses();
            var served = _served();
            if (now.Count == served.Count && now.All(served.Contains))
            {
                return;
            }

            await _reapply().ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            // The host keeps serving what it served; the next address change tries again.
            AppLog.For(LogSource.Web).Warning(failure, "Web host could not follow the changed LAN addresses");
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
            _timer?.Dispose();
            _timer = null;
        }

        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
    }
}
