/*
 * Tracks which dashboards have at least one widget-bound tag that fails to read, merged with
 * dashboards the display layer reports as having a failing live pump. StartAsync runs a background
 * loop that sweeps every two seconds. Each sweep rebuilds the per-dashboard address index only
 * after the service raised Changed, then resolves every address. Publish unions the swept and
 * reported ids under a lock and raises a notification only when Marked actually differs. StopAsync
 * cancels the loop and awaits it, and StartAsync does nothing while a loop exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard;

/// <summary>
/// Какие дашборды не могут прочитать хотя бы один тег из своих виджетов.
/// Проверка идёт в фоне раз в две секунды; наружу — только уже вычисленный
/// набор идентификаторов.
/// </summary>
public sealed class DashboardReadingHealthState : ObservableState
{
    private static readonly TimeSpan Cadence = TimeSpan.FromSeconds(2);

    private readonly IDashboardService _service;
    private readonly ILogicAddressSpace _addressSpace;
    /// <summary>
    /// This dictionary is used as a concurrent set of reported dashboards, and the byte value is
    /// ignored. ReportLivePump may write to it from any thread.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _frozen = new();
    private readonly Lock _publishGate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private IReadOnlySet<Guid> _swept = new HashSet<Guid>();
    private IReadOnlyList<(Guid DashboardId, IReadOnlyList<LogicAddress> Addresses)> _index =
        Array.Empty<(Guid, IReadOnlyList<LogicAddress>)>();
    /// <summary>
    /// Set by the Changed handler and read by the loop thread. It starts as true so the first sweep
    /// builds the index.
    /// </summary>
    private volatile bool _stale = true;
    /// <summary>
    /// The warning is logged once per instance, so a sweep that keeps failing every two seconds
    /// does not flood the log.
    /// </summary>
    private bool _sweepFaultJournaled;

    public IReadOnlySet<Guid> Marked { get; private set; } = new HashSet<Guid>();

    public DashboardReadingHealthState(IDashboardService service, ILogicAddressSpace addressSpace)
    {
        _service = service;
        _addressSpace = addressSpace;
        service.Changed += (_, _) => _stale = true;
    }

    /// <summary>
    /// Слой показа сообщает, что живая подкачка дашборда сбоит или снова
    /// работает; сбойный дашборд помечается, пока сбой не снят.
    /// </summary>
    public void ReportLivePump(Guid dashboardId, bool failing)
    {
        if (dashboardId == Guid.Empty) return;
        // TryAdd or TryRemove returns false when the state is unchanged, for example a second
        // failing report for the same id. That case returns without publishing.
        if (failing ? !_frozen.TryAdd(dashboardId, 0) : !_frozen.TryRemove(dashboardId, out _)) return;
        Publish();
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_loop is not null) return Task.CompletedTask;
        // The loop stops when either the caller's token or StopAsync cancels.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Passing None makes sure the task always starts. Cancellation is observed inside RunAsync
        // instead.
        _loop = Task.Run(() => RunAsync(_cts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_cts is null) return;
        await _cts.CancelAsync();
        var loop = _loop;
        _loop = null;
        if (loop is not null)
        {
            try
            {
                await loop;
            }
            catch (OperationCanceledException)
            {
            }
        }
        _cts.Dispose();
        _cts = null;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(Cadence);
        try
        {
            // The first sweep runs after the first tick, two seconds after start. When the loop is
            // cancelled, the wait throws OperationCanceledException, which the outer catch
            // absorbs.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                try
                {
                    await SweepAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it ends the loop instead of being logged as a
                    // failed sweep.
                    throw;
                }
                catch (Exception ex)
                {
                    if (!_sweepFaultJournaled)
                    {
                        _sweepFaultJournaled = true;
                        AppLog.For(Domain.Components.Communication.Primitives.LogSource.App,
                            "Reading health").Warning(ex, "A reading-health sweep failed; the sweep keeps running.");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    internal async Task SweepAsync(CancellationToken cancellationToken = default)
    {
        if (_stale)
        {
            // The flag is cleared before the build so that a Changed arriving during the build
            // sets it again and forces another rebuild. On failure it is restored so the next
            // sweep retries.
            _stale = false;
            try
            {
                _index = await BuildIndexAsync(cancellationToken);
            }
            catch
            {
                _stale = true;
                throw;
            }
        }

        var swept = new HashSet<Guid>();
        foreach (var (id, addresses) in _index)
        {
            if (addresses.Any(FailsToRead)) swept.Add(id);
        }

        // When the failing set equals the previous one, the sweep skips publishing.
        if (_swept.SetEquals(swept)) return;
        _swept = swept;
        Publish();
    }

    private void Publish()
    {
        using (_publishGate.EnterScope())
        {
            var union = new HashSet<Guid>(_swept);
            union.UnionWith(_frozen.Keys);
            if (Marked.SetEquals(union)) return;
            Marked = union;
        }

        // The notification is raised outside the lock, so handlers never run while it is held.
        Raise();
    }

    private bool FailsToRead(LogicAddress address)
    {
        var handle = _addressSpace.Resolve(address);
        // An address that does not resolve counts as failing.
        return handle is null || !handle.Good();
    }

    private async Task<IReadOnlyList<(Guid DashboardId, IReadOnlyList<LogicAddress> Addresses)>> BuildIndexAsync(
        CancellationToken cancellationToken)
    {
        var index = new List<(Guid DashboardId, IReadOnlyList<LogicAddress> Addresses)>();
        foreach (var dashboard in await _service.GetDashboardsAsync(cancellationToken))
        {
            if (dashboard.IsModelScreen) continue;

            var addresses = new List<LogicAddress>();
            // References are deduplicated per dashboard after trimming, so a tag bound in several
            // widgets is checked once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var component in dashboard.Components)
            {
                foreach (var (_, value) in JsonFlattener.Flatten(component.PropertiesJson, null))
                {
                    var reference = value.Trim();
                    if (!ComponentViewModel.IsBound(reference) || !seen.Add(reference)) continue;
                    var parsed = LogicAddress.TryParse(reference);
                    if (parsed is not null && parsed.Segments is { Count: > 0 }) addresses.Add(parsed);
                }
            }

            // Dashboards with no parsable bound address are left out of the index, so a sweep
            // never marks them.
            if (addresses.Count > 0) index.Add((dashboard.Id, addresses));
        }

        return index;
    }
}
