using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Services.Dashboard;

/// <summary>
/// The station-wide collector: the sole writer of every
/// <see cref="LiveSeries"/>, and the station's declared, budgeted live load
/// on the logic address space — one fixed-rate task that samples every
/// granted series, whether or not anything currently draws it.
/// </summary>
public sealed class LiveSeriesCollector : ILiveSeriesSource
{
    /// <summary>
    /// The series an unaddressable declaration receives: an empty ring that
    /// is never written.
    /// </summary>
    private static readonly LiveSeries Unaddressed = new(0, 100);

    private readonly ILogicAddressSpace addressSpace;

    private readonly IStationMutationBoundary? stationMutations;

    private readonly TimeProvider timeProvider;

    private readonly object gate = new();

    private readonly Dictionary<string, SeriesEntry> entries = new(StringComparer.Ordinal);

    private int grantedSamples;

    private bool readFailureLogged;

    public LiveSeriesCollector(
        ILogicAddressSpace addressSpace,
        IStationMutationBoundary? stationMutations = null,
        TimeProvider? timeProvider = null)
    {
        this.addressSpace = addressSpace;
        this.stationMutations = stationMutations;
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>The collector's current time.</summary>
    public DateTimeOffset Now => timeProvider.GetUtcNow();

    /// <summary>Distinct series currently granted samples.</summary>
    public int SeriesCount
    {
        get
        {
            lock (gate)
            {
                // Entries granted zero are declared but waiting for room and are not counted.
                return entries.Values.Count(static series => series.Granted > 0);
            }
        }
    }

    /// <summary>The samples currently granted across all components.</summary>
    public int GrantedSamples
    {
        get
        {
            lock (gate)
            {
                return grantedSamples;
            }
        }
    }

    /// <summary>The memory the grants commit (16 bytes a sample).</summary>
    public long RetainedBytes => GrantedSamples * (long)LiveSeriesBudget.BytesPerSample;

    /// <summary>
    /// One (re-)declaration: adopts the series (or re-budgets it), records
    /// this component's claim on it, and answers with the grant.
    /// </summary>
    public LiveSeriesGrant Declare(LiveSeriesRequest request)
    {
        return Declare(request, false);
    }

    /// <summary>
    /// The whole standing live load, declared at once: every series declared
    /// again keeps its history and is granted the largest demand declared for
    /// it; every standing series not declared again loses its standing and is
    /// released once the transient grace has passed.
    /// </summary>
    public void DeclareStanding(IReadOnlyList<LiveSeriesRequest> requests)
    {
        var wanted = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var request in requests)
        {
            if (KeyOf(request) is not { } key)
            {
                continue;
            }

            var demand = DemandOf(request);
            // Duplicate requests for one key, from one or several components, collapse to the
            // largest demand.
            wanted[key] = wanted.TryGetValue(key, out var earlier)
                ? Math.Max(earlier, demand)
                : demand;
        }

        lock (gate)
        {
            var now = timeProvider.GetUtcNow();
            // Expired transient series are dropped first so they are not revived below.
            ReleaseExpired(now);
            foreach (var (key, series) in entries)
            {
                // Owners are rebuilt from this call's requests, so a component that no longer
                // declares a series stops counting toward its component budget.
                series.Owners.Clear();
                if (wanted.ContainsKey(key))
                {
                    // Declared again below: its demand is recomputed from
                    // this call's requests.
                    series.Demand = 0;
                }
                else if (series.Standing)
                {
                    // No longer declared: it waits out the transient grace
                    // from now.
                    series.Standing = false;
                    series.TouchedAt = now;
                }
            }
        }

        foreach (var request in requests)
        {
            // The merged maximum is passed as the floor, so each component's request asks for the
            // shared series' largest demand. Declare re-locks, so another caller may interleave
            // between requests.
            Declare(request, true, KeyOf(request) is { } key ? wanted[key] : 0);
        }
    }

    /// <summary>
    /// One fixed-rate collector cycle: appends one sample per <i>due</i>
    /// series, each at its own cadence. A read-only station reads nothing
    /// and every granted series records a gap instead.
    /// </summary>
    public void Sample()
    {
        var now = timeProvider.GetUtcNow();
        List<SeriesEntry>? due;
        // In read-only mode the address space is never read, and due times are not advanced.
        if (stationMutations?.IsReadOnly ?? false)
        {
            // Every granted series records a gap, so history never freezes
            // at the last live reading.
            foreach (var series in GrantedSeries())
            {
                series.Append(now, null);
            }

            return;
        }

        lock (gate)
        {
            due = null;
            foreach (var series in entries.Values)
            {
                // DueAt starts at MinValue, so a newly granted series samples on the first cycle.
                if (series.Granted > 0 && now >= series.DueAt)
                {
                    // The next due time counts from this cycle's time, not the old due time, so a
                    // late cycle shifts the schedule instead of causing catch-up reads.
                    series.DueAt = now.AddMilliseconds(series.CadenceMs);
                    (due ??= new List<SeriesEntry>()).Add(series);
                }
            }
        }

        if (due is null)
        {
            return;
        }

        // Reads happen outside the collector lock, so a slow address does not block declarations.
        foreach (var series in due)
        {
            // One read per series.
            series.Series.Append(now, Read(series.Address));
        }
    }

    private double? Read(LogicAddress address)
    {
        try
        {
            var handle = addressSpace.Resolve(address);
            if (handle is null)
            {
                return null;
            }

            handle.Refresh();
            // A handle that is not good reads as a gap, not as its last value.
            return handle.Good() ? ValueConversion.ToReal(handle.ReadValue()) : null;
        }
        catch (Exception exception)
        {
            // Never fatal for the cycle: the sample is a gap.
            // One warning per collector is the diagnostic trail.
            var first = false;
            // The flag is never reset, so only the first failure over the collector's life is
            // logged.
            lock (gate)
            {
                if (!readFailureLogged)
                {
                    readFailureLogged = true;
                    first = true;
                }
            }

            if (first)
            {
                Diagnostics.AppLog.For(LogSource.App, "Live series").Warning(
                    exception,
                    "Reading '{Address}' for the live-series collector failed; the series takes a gap.",
                    address.ToExpressionText());
            }

            return null;
        }
    }

    private LiveSeriesGrant Declare(
        LiveSeriesRequest request,
        bool standing,
        int requests = 0)
    {
        var cadenceMs = LiveSeriesBudget.Cadence(request.CadenceMs);
        var logicAddress = LogicAddress.TryParse(request.Address);
        if (logicAddress is null)
        {
            return new LiveSeriesGrant(Unaddressed, 0, 0, cadenceMs, LiveSeriesLimit.Unaddressed);
        }

        // The key is built as in KeyOf, so both the standing and the single declaration paths
        // address one entry.
        var key = logicAddress.ToExpressionText()
            + '@'
            + cadenceMs.ToString(CultureInfo.InvariantCulture);
        var demand = DemandOf(request);
        var now = timeProvider.GetUtcNow();
        lock (gate)
        {
            if (!entries.TryGetValue(key, out var series))
            {
                series = new SeriesEntry(logicAddress, cadenceMs);
                entries[key] = series;
            }

            series.TouchedAt = now;
            series.Standing |= standing;
            series.Owners.Add(request.Component);

            // Component headroom by the settled totals, before this one grows.
            var componentHeadroom = LiveSeriesBudget.MaxSamplesPerComponent
                - (ComponentSamples(request.Component) - series.Granted);
            var wantSamples = Math.Max(demand, requests);
            // Regrant when demand rises, when nothing is held yet, or when a standing declaration
            // wants more than it holds, for example after its demand was zeroed.
            if (wantSamples > series.Demand
                || series.Granted == 0
                || (standing && demand > series.Granted))
            {
                series.Demand = Math.Max(series.Demand, wantSamples);
                Grant(series, now, componentHeadroom);
            }

            return new LiveSeriesGrant(
                series.Series,
                series.Granted,
                demand,
                cadenceMs,
                LimitOf(series, demand, componentHeadroom));
        }
    }

    /// <summary>
    /// Computes one grant: the per-series cap, then the component line, then
    /// the station line, which first reclaims series past their transient
    /// grace. An existing grant is never taken back while still wanted.
    /// </summary>
    private void Grant(SeriesEntry series, DateTimeOffset now, int componentHeadroom)
    {
        var wanted = Math.Min(series.Demand, LiveSeriesBudget.MaxSamplesPerSeries);
        var granted = Math.Min(wanted, componentHeadroom);
        var stationHeadroom = LiveSeriesBudget.MaxSamplesPerStation
            - (grantedSamples - series.Granted);
        if (granted > stationHeadroom)
        {
            // The station line: reclaim expired transient series first.
            stationHeadroom += ReleaseExpired(now);
            granted = Math.Min(granted, stationHeadroom);
        }

        // A grant already held is kept as far as it is still wanted.
        granted = Math.Max(granted, Math.Min(wanted, series.Granted));
        // A grant of one would store a single point, which draws no trend.
        if (granted < LiveSeriesBudget.MinSamplesPerSeries)
        {
            granted = 0;
        }

        grantedSamples += granted - series.Granted;
        series.Granted = granted;
        // The ring is resized under the collector lock; the ring's own lock makes it safe against
        // concurrent snapshots.
        series.Series.Resize(granted);
    }

    private static LiveSeriesLimit LimitOf(SeriesEntry series, int requested, int componentHeadroom)
    {
        if (series.Granted >= requested)
        {
            return LiveSeriesLimit.None;
        }

        if (requested > LiveSeriesBudget.MaxSamplesPerSeries)
        {
            return LiveSeriesLimit.Series;
        }

        // The per-series cap did not bind, so if the component had room the station line was what
        // stopped it.
        return requested <= componentHeadroom
            ? LiveSeriesLimit.Station
            : LiveSeriesLimit.Component;
    }

    /// <summary>The samples one component's series currently hold together.</summary>
    private int ComponentSamples(Guid component)
    {
        var total = 0;
        foreach (var series in entries.Values)
        {
            if (series.Owners.Contains(component))
            {
                total += series.Granted;
            }
        }

        return total;
    }

    /// <summary>
    /// Releases non-standing series last declared longer ago than the
    /// transient grace, returning the samples released.
    /// </summary>
    private int ReleaseExpired(DateTimeOffset now)
    {
        List<string>? released = null;
        foreach (var (key, series) in entries)
        {
            // Standing series are never released here; a transient one needs more than two minutes
            // without a declaration.
            if (!series.Standing && now - series.TouchedAt > LiveSeriesBudget.TransientGrace)
            {
                (released ??= new List<string>()).Add(key);
            }
        }

        if (released is null)
        {
            return 0;
        }

        var freed = 0;
        foreach (var key in released)
        {
            // The released series' rings are only unlinked; components still holding them see no
            // more appends.
            freed += entries[key].Granted;
            entries.Remove(key);
        }

        grantedSamples -= freed;
        return freed;
    }

    /// <summary>
    /// The samples one request demands.
    /// </summary>
    private static int DemandOf(LiveSeriesRequest request)
    {
        return LiveSeriesBudget.Demand(
            request.Retention,
            request.WindowSeconds,
            LiveSeriesBudget.Cadence(request.CadenceMs));
    }

    /// <summary>One series' identity: one ring per (address, cadence) of the
    /// station, regardless of which component asks.</summary>
    private static string? KeyOf(LiveSeriesRequest request)
    {
        return LogicAddress.TryParse(request.Address) is not { } address
            ? null
            : address.ToExpressionText()
            + '@'
            + LiveSeriesBudget.Cadence(request.CadenceMs).ToString(CultureInfo.InvariantCulture);
    }

    private LiveSeries[] GrantedSeries()
    {
        lock (gate)
        {
            return entries.Values.Where(static series => series.Granted > 0)
                .Select(static series => series.Series)
                .ToArray();
        }
    }

    /// <summary>One owned series and its single logic-address delivery.</summary>
    private sealed class SeriesEntry
    {
        private readonly HashSet<Guid> owners = [];

        private DateTimeOffset dueAt = DateTimeOffset.MinValue;

        public SeriesEntry(LogicAddress address, int cadenceMs)
        {
            this.address = address;
            this.cadenceMs = cadenceMs;
            series = new LiveSeries(0, cadenceMs);
        }

        /// <summary>The address this series samples.</summary>
        public LogicAddress Address => address;

        /// <summary>Its fixed-rate delivery, clamped at adoption.</summary>
        public int CadenceMs => cadenceMs;

        /// <summary>Its ring.</summary>
        public LiveSeries Series => series;

        /// <summary>Every component declaring it.</summary>
        public HashSet<Guid> Owners => owners;

        /// <summary>Its latest declared sample budget.</summary>
        public int Demand
        {
            get => demand;
            set => demand = value;
        }

        /// <summary>Its currently granted sample count — <b>zero means
        /// declared and waiting for room</b>.</summary>
        public int Granted
        {
            get => granted;
            set => granted = value;
        }

        /// <summary>Kept across re-declaration (the standing load).</summary>
        public bool Standing
        {
            get => standing;
            set => standing = value;
        }

        /// <summary>When it was last declared — the transient grace's clock.</summary>
        public DateTimeOffset TouchedAt
        {
            get => touchedAt;
            set => touchedAt = value;
        }

        /// <summary>The next time this series' fixed-rate clock samples.</summary>
        public DateTimeOffset DueAt
        {
            get => dueAt;
            set => dueAt = value;
        }

        private readonly LogicAddress address;

        private readonly int cadenceMs;

        /// <summary>The series, also handed to every declaring component.</summary>
        private readonly LiveSeries series;

        private int demand;

        private int granted;

        private bool standing;

        private DateTimeOffset touchedAt;
    }
}
