/*
 * Keeps one ScpiSerialLine per line id and shares it among leases. Leases are counted so the port
 * opens with the first lease and shuts down with the last. Acquire rejects a request whose
 * physical settings differ from a line still in use, and replaces an idle one. Line shutdown runs
 * after the pool lock is released. The pool also reports a health snapshot for each line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed class ScpiSerialLinePool : ISharedTransportHealthProvider
{
    private readonly IScpiSerialPortFactory _factory;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, ScpiSerialLine> _lines = [];

    public ScpiSerialLinePool()
        : this(SystemScpiSerialPort.Factory.Instance, TimeProvider.System)
    {
    }

    internal ScpiSerialLinePool(IScpiSerialPortFactory factory, TimeProvider time)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    internal int ActiveLineCount { get { lock (_gate) return _lines.Count; } }

    public ScpiSerialLineLease Acquire(ScpiEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        var settings = ScpiSerialLineSettings.FromEndpoint(endpoint);
        ScpiSerialLine? replaced = null;
        ScpiSerialLine line;
        int leaseCount;
        lock (_gate)
        {
            if (_lines.TryGetValue(settings.LineId, out var existing)
                && !existing.Settings.HasSamePhysicalConfiguration(settings))
            {
                // Example: line A is open on COM3 at 9600 baud with one lease, and a request for A
                // at 19200 throws. With zero leases, the old line is dropped and a new one is
                // created.
                if (existing.LeaseCount > 0)
                {
                    throw new InvalidOperationException(
                        $"Serial line {settings.LineId:N} is already open with different physical settings.");
                }
                _lines.Remove(settings.LineId);
                replaced = existing;
                existing = null;
            }
            line = existing ?? new ScpiSerialLine(settings, _factory, _time);
            _lines[settings.LineId] = line;
            leaseCount = line.AddLease();
        }
        // Shutdown takes the line's own lock and closes the port, so it runs outside the pool lock
        // to avoid blocking other Acquire calls.
        replaced?.Shutdown();
        var lease = new ScpiSerialLineLease(this, line, endpoint.Terminator);
        // Only the first lease opens the port; later leases share the line in whatever state it
        // has.
        if (leaseCount == 1)
        {
            try
            {
                line.EnsureOpen();
            }
            catch
            {
                // Disposing brings the count back to zero, which removes and shuts down the line
                // before the open error propagates.
                lease.Dispose();
                throw;
            }
        }
        return lease;
    }

    public IReadOnlyList<SharedTransportHealthSnapshot> GetSharedTransportHealth()
    {
        lock (_gate)
        {
            // Snapshots are sorted by id so repeated calls list the lines in a stable order.
            return
            [
                .. _lines.Values
                    .Select(line => new SharedTransportHealthSnapshot(
                        line.Settings.LineId,
                        line.Settings.SerialPort,
                        line.State,
                        line.Diagnostic))
                    .OrderBy(snapshot => snapshot.Id)
            ];
        }
    }

    internal void Release(ScpiSerialLineLease lease)
    {
        var line = lease.Line;
        var shutdown = false;
        lock (_gate)
        {
            if (line.RemoveLease() == 0)
            {
                // The id may by now map to a replacement line, which must stay registered.
                if (_lines.TryGetValue(line.Settings.LineId, out var current) && ReferenceEquals(current, line))
                {
                    _lines.Remove(line.Settings.LineId);
                }
                shutdown = true;
            }
        }
        if (shutdown)
        {
            line.Shutdown();
        }
    }
}
