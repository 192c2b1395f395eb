namespace App.Mqtt;

/// <summary>The local operation a serial port is reserved for (see <see cref="PortReservationService"/>).</summary>
internal enum ScanMode
{
    Discovery,
    Configuration
}
