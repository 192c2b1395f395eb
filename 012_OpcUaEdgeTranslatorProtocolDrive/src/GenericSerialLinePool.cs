namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Opc.Ua.Edge.Translator.Interfaces;

/// <summary>
/// Ref-counts serial lines by their physical-line identity. Several
/// assets may hold leases on one line while its port stays open. When the
/// last device leaves a line, the line is shut down.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="GenericSerialLinePool"/> class.
/// </remarks>
internal sealed class GenericSerialLinePool(IGenericSerialPortFactory factory, TimeProvider time) : ISharedTransportHealthProvider
{
    private readonly IGenericSerialPortFactory _factory = factory ?? throw new ArgumentNullException(nameof(factory));

    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));

    private readonly object _gate = new();

    private readonly Dictionary<Guid, GenericSerialLine> _lines = [];

    public GenericSerialLinePool()
        : this(SystemGenericSerialPort.Factory.Instance, TimeProvider.System)
    {
    }

    /// <summary>
    /// Count of lines with an active lease.
    /// </summary>
    internal int ActiveLineCount
    {
        get
        {
            lock (_gate)
            {
                return _lines.Count;
            }
        }
    }

    /// <summary>
    /// Borrow the line for the endpoint's own line identity and add the
    /// device session to it.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The chosen identity already has a port open with different
    /// physical settings.
    /// </exception>
    public GenericSerialLineLease Acquire(GenericEndpoint endpoint, GenericDeviceSession session)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(session);

        GenericSerialLineSettings settings = GenericSerialLineSettings.FromEndpoint(endpoint);
        GenericSerialLine? retired = null;
        GenericSerialLine line;
        int remaining;
        lock (_gate)
        {
            if (_lines.TryGetValue(settings.LineId, out GenericSerialLine? existing) &&
                !existing.Settings.HasSamePhysicalConfiguration(settings))
            {
                // A line still in use with other physical settings cannot be changed under its
                // users. An idle one is replaced.
                if (existing.SessionCount > 0)
                {
                    throw new InvalidOperationException(
                        $"Serial line {settings.LineId:N} is already open with different physical settings.");
                }

                _ = _lines.Remove(settings.LineId);
                retired = existing;
                existing = null;
            }

            line = existing ?? new GenericSerialLine(settings, _factory, _time);
            _lines[settings.LineId] = line;
            remaining = line.Add(session);
        }

        // The retired line is shut down outside the pool lock because Shutdown can block for up to
        // 2 seconds.
        retired?.Shutdown();
        // Only the first session opens the port. Later ones join a port that is already open or
        // faulted.
        if (remaining == 1)
        {
            try
            {
                line.EnsureOpen();
            }
            catch
            {
                // A failed open undoes the Add, so the pool keeps no line that nobody holds.
                Leave(line, session);
                throw;
            }
        }

        return new GenericSerialLineLease(this, line, session);
    }

    /// <summary>
    /// SharedTransportHealthSnapshot for each serial line, regardless of current
    /// asset usage count.
    /// </summary>
    public IReadOnlyList<SharedTransportHealthSnapshot> GetSharedTransportHealth()
    {
        lock (_gate)
        {
            return [.. _lines.Values
                .Select(line => new SharedTransportHealthSnapshot(
                    line.Settings.LineId,
                    line.Settings.SerialPort,
                    line.State,
                    line.Diagnostic))
                .OrderBy(snapshot => snapshot.Id)];
        }
    }

    internal void Release(GenericSerialLineLease lease)
    {
        Leave(lease.Line, lease.Session);
    }

    private void Leave(GenericSerialLine line, GenericDeviceSession session)
    {
        bool retired = false;

        lock (_gate)
        {
            if (line.Remove(session) == 0)
            {
                // The map entry is removed only if it still points at this line, so a replacement
                // under the same id survives.
                if (_lines.TryGetValue(line.Settings.LineId, out GenericSerialLine? current) && ReferenceEquals(current, line))
                {
                    _ = _lines.Remove(line.Settings.LineId);
                }

                retired = true;
            }
        }

        if (retired)
        {
            line.Shutdown();
        }
    }
}
