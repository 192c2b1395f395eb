using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Services.Dashboard;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Workers;

/// <summary>Drives the <see cref="LiveSeriesCollector"/> standing declaration from the saved dashboards.
/// Started at station startup next to the other workers, so chart values accumulate from the moment the
/// worker runs rather than only from when a chart starts drawing.
/// <para>
/// Two loops, on purpose, with different rules. The <b>sampling pass</b> (every
/// <see cref="Pass"/>) applies the latest declaration a read published and samples. The <b>reading
/// pass</b> reads the saved dashboards, but it does not simply happen every tick: a save arms it, and it
/// reads once <see cref="SaveDebounce"/> has passed with no further save, with
/// <see cref="SafetyRefresh"/> as a safety net underneath.
/// </para>
/// <para>
/// <see cref="IDashboardService.Changed"/> is raised on every save. The handler only marks that a save
/// happened; a rapid flurry of saves therefore still costs exactly one read.
/// </para>
/// <para>
/// A failure in either loop must not take the other, so each is contained and logged.
/// <see cref="DisposeAsync"/> makes both exit cleanly and waits for them.
/// </para></summary>
public sealed class LiveSeriesWorker : IAsyncDisposable
{
    private readonly LiveSeriesCollector _collector;
    private readonly IDashboardService _dashboards;

    /// <summary>The clock the read deadlines and both loop timers run on; a test can supply its own.</summary>
    private readonly TimeProvider _time;

    /// <summary>Stamps the save and arms the read; the reading loop decides when to read.</summary>
    private readonly EventHandler<DashboardDefinition> _screensChanged;

    /// <summary>Cadence of the sampling pass.</summary>
    internal static readonly TimeSpan Pass = TimeSpan.FromMilliseconds(100);

    /// <summary>Cadence at which the reading loop checks whether a read is due.</summary>
    internal static readonly TimeSpan ReadPass = TimeSpan.FromMilliseconds(250);

    /// <summary>How long after the latest save the read is held, so a rapid flurry of saves costs exactly
    /// one read rather than one per save.</summary>
    internal static readonly TimeSpan SaveDebounce = TimeSpan.FromSeconds(2);

    /// <summary>The longest the worker goes without re-reading, whether or not a save arrived.</summary>
    internal static readonly TimeSpan SafetyRefresh = TimeSpan.FromMinutes(5);

    private CancellationTokenSource? _cts;
    private Task? _sampling;
    private Task? _reading;
    private readonly SemaphoreSlim _lifecycle = new(1, 1);

    /// <summary>The set a read built, waiting for the sampling pass to take it. The read publishes here and
    /// the sampling pass applies it, so the collector is only declared from the sampling side. The slot
    /// holds the <b>latest</b> read, so several reads before a pass apply once.</summary>
    private IReadOnlyList<LiveSeriesRequest>? _published;

    /// <summary>Binds a collector to the saved-dashboard aggregate it declares from, on the system clock
    /// unless another provider is given.</summary>
    public LiveSeriesWorker(LiveSeriesCollector collector, IDashboardService dashboards, TimeProvider? timeProvider = null)
    {
        _collector = collector;
        _dashboards = dashboards;
        _time = timeProvider ?? TimeProvider.System;
        _screensChanged = (_, _) =>
        {
            // The stamp is written before the arm flag, so a reading loop that sees the read armed
            // also sees this save's time and never debounces against an older one.
            Volatile.Write(ref _savedAt, _time.GetTimestamp());
            // A save only arms the read here; the read itself runs on the reading loop, never on
            // the thread that saved.
            Volatile.Write(ref _saveArmed, 1);
        };
    }

    /// <summary>Reads the declaration and starts both loops. Idempotent.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Serialises start and stop, so a start cannot interleave with a stop that is still
        // waiting on the loops.
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The loops already exist: a second start returns without subscribing twice.
            if (_sampling is not null)
            {
                return;
            }

            // Subscribe first, so a save made while the first read runs still arms the next one. The
            // handler does not declare: it runs on whatever thread saved the dashboard.
            _dashboards.Changed += _screensChanged;

            // Read once synchronously-ish: the first sampling pass must see the declaration, otherwise a
            // fresh worker collects nothing until the first refresh ticks.
            await ReadDeclarationsAsync(cancellationToken).ConfigureAwait(false);

            ApplyDeclarations();

            // The token source is created only after the first read, so that read runs on the
            // caller's token rather than the worker's.
            _cts = new CancellationTokenSource();
            _sampling = SamplingLoopAsync(_cts.Token);
            _reading = ReadingLoopAsync(_cts.Token);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>Stops both loops and waits for them to exit. Safe to call without having started.</summary>
    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_cts is null)
            {
                return;
            }

            // Unsubscribe before cancelling, so no save arrives after stop and arms a read that no
            // loop will take.
            _dashboards.Changed -= _screensChanged;
            await _cts.CancelAsync().ConfigureAwait(false);

            // Both loops check the token between waits, so each exits promptly — but a read still in
            // flight must finish before the lifecycle is released.
            await EndAsync(_sampling).ConfigureAwait(false);
            await EndAsync(_reading).ConfigureAwait(false);

            // Disposed only after both loops have ended, so neither loop still holds a token whose
            // source is disposed.
            _cts.Dispose();
            _cts = null;
            _sampling = null;
            _reading = null;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Awaits a loop that may be absent and absorbs the cancellation that stop itself caused.
    /// </summary>
    private static async Task EndAsync(Task? loop)
    {
        if (loop is null)
        {
            return;
        }

        try
        {
            await loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // StopAsync triggered the exit.
        }
    }

    /// <summary>One reading pass: reads the saved dashboards and publishes what they ask for for the
    /// sampling pass to declare, but only when a read is due.
    /// <para>
    /// It declares nothing itself. Internal so tests drive it directly rather than waiting out the cadence.
    /// </para></summary>
    internal async Task ReadPassAsync(CancellationToken cancellationToken = default)
    {
        // Most passes return here, which keeps a 250 ms cadence from turning into a read every
        // tick.
        if (!ReadIsDue())
        {
            return;
        }

        await ReadDeclarationsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>One sampling pass. Internal so tests drive it directly rather than waiting out the
    /// cadence.</summary>
    internal void SamplePass()
    {
        // Apply what a previous read published before sampling, so the sample sees the latest declaration.
        ApplyDeclarations();
        // Sampling runs even when nothing new was published; the collector keeps the last
        // declaration it was given.
        _collector.Sample();
    }

    /// <summary>Whether the reading loop should re-read this pass.
    /// <para>
    /// Due once <see cref="SafetyRefresh"/> has passed since the last read, or once a save has armed the
    /// read and <see cref="SaveDebounce"/> has passed since the latest save. The change handler runs on
    /// whatever thread saved the dashboard, so it only stamps <see cref="_savedAt"/> and arms the read;
    /// this loop does the reading.
    /// </para></summary>
    private bool ReadIsDue()
    {
        // The deadline reads the recorded time rather than the last tick's. Against the real clock they
        // agree; against a fake one it advances only when told to, and a read deciding to run at a moment
        // no test asked for is exactly what those tests exist to rule out.
        if (_time.GetElapsedTime(_readAt) >= SafetyRefresh)
        {
            // The safety net fires regardless of saves; StartAsync's first read stamps _readAt, so
            // this counts from that read.
            return true;
        }

        // An armed read runs once the save's debounce has passed — every pass in between finds the debounce
        // unmet rather than firing, which is what holds a flurry to a single read.
        if (Volatile.Read(in _saveArmed) == 0)
        {
            return false;
        }

        // A save keeps pushing the deadline back. With saves at t0, t1 and t1.5 s, the read runs
        // on the first pass at or after t3.5 s.
        if (_time.GetElapsedTime(Volatile.Read(in _savedAt)) < SaveDebounce)
        {
            return false;
        }

        // Disarmed only when the read is about to run. A save that lands after this point arms it
        // again with a fresh stamp.
        Volatile.Write(ref _saveArmed, 0);

        return true;
    }

    /// <summary>When the last read started, as a timestamp of the worker's clock.</summary>
    private long _readAt;

    /// <summary>The latest save, as a timestamp of the worker's clock. Zero until one arrives.</summary>
    private long _savedAt;

    /// <summary>One when a save has arrived since the last read acted on it.</summary>
    private int _saveArmed;

    /// <summary>Reads the declaration. Any failure is logged and swallowed — see the class remarks.</summary>
    private async Task ReadDeclarationsAsync(CancellationToken cancellationToken)
    {
        // Stamped before the attempt, so a failed read also waits out SafetyRefresh, or the next
        // save, before it is tried again.
        _readAt = _time.GetTimestamp();

        try
        {
            IEnumerable<DashboardDefinition> dashboards = await _dashboards.GetDashboardsAsync(cancellationToken).ConfigureAwait(false);

            IReadOnlyList<LiveSeriesRequest> request = LiveSeriesDeclarations.From(dashboards);

            // Publish rather than declare: the next sampling pass applies it.
            Interlocked.Exchange(ref _published, request);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not a read failure. It propagates so the reading loop exits rather
            // than logging a warning.
            throw;
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Dashboard, "Live series").Warning(exception,
                "Could not read the saved dashboards; the live-series collector keeps its current declarations.");
        }
    }

    /// <summary>Applies the set a read published, if there is one.
    /// <para>
    /// Called from <see cref="StartAsync"/> before the loops start and from every sampling pass.
    /// </para></summary>
    private void ApplyDeclarations()
    {
        // Taking the set and clearing the slot in one step means each published set is applied at
        // most once.
        IReadOnlyList<LiveSeriesRequest>? request = Interlocked.Exchange(ref _published, null);

        if (request is null)
        {
            return;
        }

        try
        {
            _collector.DeclareStanding(request);

            // The cost is read back from the collector after declaring, so it reports what was
            // granted rather than what was asked for.
            ReportCost();
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Dashboard, "Live series").Warning(exception,
                "Could not declare what the saved dashboards ask for; the live-series "
                + "collector keeps its current declarations.");
        }
    }

    /// <summary>The granted sample count last logged, so the cost is reported only when it changes.</summary>
    private int _reportedSamples = -1;

    /// <summary>Logs the collector's standing cost — but only when its granted sample count has changed
    /// since the last log, read from the collector itself rather than from what was declared.</summary>
    private void ReportCost()
    {
        int samples = _collector.GrantedSamples;

        // The initial -1 never equals a real count, so the first declaration always logs.
        if (samples == _reportedSamples)
        {
            return;
        }

        _reportedSamples = samples;

        AppLog.For(LogSource.Dashboard, "Live series").Information(
            "Collecting {Series} live series, keeping {Samples} samples ({Kilobytes} KB) of the {Ceiling} the station allows.",
            _collector.SeriesCount,
            samples,
            _collector.RetainedBytes / 1024,
            200000);
    }

    private async Task SamplingLoopAsync(CancellationToken cancellationToken)
    {
        // A periodic timer rather than a sleep in a loop, so a pass that takes longer than the interval
        // does not let the next start drift.
        using PeriodicTimer timer = new(Pass, _time);

        try
        {
            // Cancellation surfaces as an exception here, which the catch below treats as a normal
            // exit.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                SamplePass();
            }
        }
        catch (OperationCanceledException)
        {
            // StopAsync triggered the exit.
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Dashboard, "Live series").Error(exception,
                "The live-series collector loop stopped; charts keep only what was already collected.");
        }
    }

    private async Task ReadingLoopAsync(CancellationToken cancellationToken)
    {
        using PeriodicTimer timer = new(ReadPass, _time);

        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                // The pass is awaited inside the loop, so a slow read delays the next check rather
                // than overlapping it.
                await ReadPassAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // StopAsync triggered the exit.
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.Dashboard, "Live series").Error(exception,
                "The live-series re-read loop stopped; the collector keeps the declarations it has.");
        }
    }

    /// <summary>Stops the loops and disposes the lifecycle semaphore.</summary>
    public async ValueTask DisposeAsync()
    {
        // Stop must finish before the semaphore is disposed, because stop itself waits on that
        // semaphore.
        await StopAsync().ConfigureAwait(false);
        _lifecycle.Dispose();
    }
}
