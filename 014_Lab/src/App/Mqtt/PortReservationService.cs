using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

using Lab.Desktop.Application.Services.Communication;

namespace App.Mqtt;

/// <summary>Coordinates exclusive serial-port ownership across connector lifecycle, discovery, and editing.</summary>
internal sealed class PortReservationService
{
	private readonly Lock reservationLock = new();
	private readonly Dictionary<string, Reservation> reservations = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Attempts to reserve one or more serial ports for a single coherent operation.</summary>
	public IDisposable Reserve(IEnumerable<string> serialPorts, ScanMode purpose)
	{
		ArgumentNullException.ThrowIfNull(serialPorts);
		// Port names are trimmed, deduplicated ignoring case and sorted, so " COM3" and "com3"
		// claim one entry and one request never conflicts with itself.
		var ports = serialPorts.Select(NormalizePortName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
		// An empty request reserves nothing and returns a shared lease whose disposal does
		// nothing.
		if (ports.Length == 0)
			return NoOpLease.Instance;
		var ownerId = Guid.NewGuid();
		using (this.reservationLock.EnterScope()) {
			// Every port is checked before any is claimed, so a refused request leaves no partial
			// reservation behind.
			foreach (var port in ports)
				if (this.reservations.TryGetValue(port, out var competing))
					throw new PortInUseException(port, competing.Purpose);
			// All ports share one owner id, which lets the lease release exactly this set and
			// nothing a later owner took.
			foreach (var port in ports)
				this.reservations[port] = new(ownerId, purpose);
		}
		return new ReservationLease(this, ownerId, ports);
	}

	internal static string NormalizePortName(string serialPort)
		=> string.IsNullOrWhiteSpace(serialPort) ? throw new ArgumentException("A serial port name is required.", nameof(serialPort)) : serialPort.Trim();

	private void Release(Guid ownerId, IReadOnlyList<string> ports)
	{
		using var _ = this.reservationLock.EnterScope();
		foreach (var port in ports)
			if (this.reservations.TryGetValue(port, out var current) && current.OwnerId == ownerId)
				this.reservations.Remove(port);
	}

	private sealed record Reservation(Guid OwnerId, ScanMode Purpose);

	private sealed class ReservationLease(PortReservationService owner, Guid ownerId, IReadOnlyList<string> ports) : IDisposable
	{
		/// <summary>
		/// The exchange clears the owner reference, so disposing twice or from two threads releases
		/// once.
		/// </summary>
		public void Dispose() => Interlocked.Exchange(ref owner, null)?.Release(ownerId, ports);
	}

	private sealed class NoOpLease : IDisposable
	{
		public static readonly NoOpLease Instance = new();

		private NoOpLease()
		{
		}

		public void Dispose()
		{
		}
	}
}

/// <summary>Raised when a requested serial port is already reserved by an exclusive local operation.</summary>
/// <summary>Initializes a new instance of the <see cref="PortInUseException"/> class.</summary>
internal sealed class PortInUseException(string serialPort, ScanMode purpose) : InvalidOperationException(
	purpose switch
	{
		ScanMode.Discovery => $"Serial port {serialPort} is being used by device discovery. Wait for discovery to finish or cancel it, then retry.",
		ScanMode.Configuration => $"Serial port {serialPort} is being used by a device configuration change. Wait for the change to finish, then retry.",
		_ => $"Serial port {serialPort} is being used by another operation. Wait for it to finish, then retry.",
	}), IConnectorRefusal
{
	/// <summary>Gets the serial port that is already reserved.</summary>
	public string SerialPort { get; } = serialPort;

	/// <summary>Gets the local purpose currently reserving the serial port.</summary>
	public ScanMode Purpose { get; } = purpose;

	/// <summary>Gets the connector refusal represented by this exception.</summary>
	public ConnectorRefusal Refusal => ConnectorRefusal.For(this.Purpose switch
	{
		ScanMode.Discovery => ConnectorRefusalReason.PortBusyForDiscovery,
		ScanMode.Configuration => ConnectorRefusalReason.PortBusyForConfiguration,
		_ => ConnectorRefusalReason.PortBusyForOtherOperation,
	}, this.SerialPort);
}
