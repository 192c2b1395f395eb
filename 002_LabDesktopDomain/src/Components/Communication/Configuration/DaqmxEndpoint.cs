using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using System;
using System.Linq;

namespace Lab.Desktop.Domain.Components.Communication.Configuration
{
    /// <summary>
    /// An NI-DAQmx device reached on the computer it is installed in. It has no network address
    /// (the driver finds the board). Its address slot instead holds its name in MAX, written as
    /// <c>nidaqmx://&lt;name&gt;</c>.
    /// </summary>
    public sealed class DaqmxEndpoint
    {
        public const string Scheme = "nidaqmx";

        // The longest device name accepted.
        public const int MaximumNameLength = 255;

        // '/' separates a device from a line or port, ',' and ':' separate the names of a
        // multi-line span; a device name carrying one is not a device name at all.
        private static readonly char[] ListSeparators = [ '/', ',', ':' ];

        /// <summary>
        /// Only Parse builds an instance, and only after the name has passed Check, so DeviceName
        /// always holds a trimmed, non-empty, fit name.
        /// </summary>
        private DaqmxEndpoint( string deviceName ) => DeviceName = deviceName;

        public string DeviceName { get; }

        /// <summary>The name as the operator typed it: trimmed, its case untouched.</summary>
        public static string Name( string? typed ) => ( typed ?? string.Empty ).Trim();

        /// <summary>True while the device awaits its DAQmx name.</summary>
        public static bool AwaitsDevice( string? name ) => Name( name ).Length is 0;

        /// <summary>
        /// The way a typed device name fails the rules of an NI-DAQmx device name
        /// (<see cref="DaqmxDeviceFault.None"/> is fit). The typed text is trimmed as <see cref="Name"/>
        /// takes it.
        /// </summary>
        public static DaqmxDeviceFault Check( string? name )
        {
            var typed = Name( name );

            // An empty name passes here; whether a device has been named at all is a separate
            // question for AwaitsDevice.
            return typed.Length <= MaximumNameLength
                && typed.IndexOfAny( ListSeparators ) < 0
                && !typed.Any( char.IsControl )
                ? DaqmxDeviceFault.None
                : DaqmxDeviceFault.NameInvalid;
        }

        /// <inheritdoc cref="Check(string?)" />
        public static DaqmxDeviceFault Check( Device device )
        {
            ArgumentNullException.ThrowIfNull( device );

            return Check( device.DaqmxDeviceName );
        }

        /// <summary>
        /// True when the two devices name one installed device: both NI-DAQmx, and one name,
        /// compared without regard to case.
        /// </summary>
        public static bool SameDevice( Device first, Device second )
        {
            ArgumentNullException.ThrowIfNull( first );
            ArgumentNullException.ThrowIfNull( second );

            // Two devices that both await a name are never the same device. Checking the first
            // name alone is enough, because an empty first name can only equal an empty second
            // one.
            return first.DriverKind is DriverKind.NiDaqmx
                && second.DriverKind is DriverKind.NiDaqmx
                && !AwaitsDevice( first.DaqmxDeviceName )
                && string.Equals( Name( first.DaqmxDeviceName ), Name( second.DaqmxDeviceName ), StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>The endpoint of an NI-DAQmx device, written from its <c>DaqmxDeviceName</c>.</summary>
        public static string For( Device device )
        {
            ArgumentNullException.ThrowIfNull( device );

            return Build( device.DaqmxDeviceName );
        }

        /// <summary>The endpoint that names <paramref name="deviceName"/> (escaped, so a name never breaks the URI).</summary>
        public static string Build( string? deviceName ) => Scheme + "://" + Uri.EscapeDataString( Name( deviceName ) );

        /// <summary>
        /// Reads an endpoint back into its device name; null on anything that is not an NI-DAQmx
        /// endpoint: another scheme, no scheme at all, a path, query or fragment, an escape that
        /// cannot be read, or a name that fails <see cref="Check(string?)"/>.
        /// </summary>
        public static DaqmxEndpoint? Parse( string? address )
        {
            var typed = ( address ?? string.Empty ).Trim();
            var prefix = Scheme + "://";

            if( !typed.StartsWith( prefix, StringComparison.OrdinalIgnoreCase ) )
                return null;

            // The scheme and "://" are cut off together, so "nidaqmx:Dev1" fails the prefix test
            // instead of reading as a name.
            var rest = typed[ prefix.Length.. ];

            // A path, a query or a fragment belongs to no NI-DAQmx address.
            if( rest.IndexOfAny( [ '/', '?', '#' ] ) >= 0 )
                return null;

            string name;

            try
            {
                // The name is trimmed again after unescaping, so an escaped space at either end is
                // dropped rather than kept as part of the name.
                name = Name( Uri.UnescapeDataString( rest ) );
            }
            catch( UriFormatException )
            {
                return null;
            }

            return name.Length is not 0 && Check( name ) is DaqmxDeviceFault.None
                ? new DaqmxEndpoint( name )
                : null;
        }

        /// <summary>
        /// This prints the same form Build writes, so Parse of this text gives back an equal
        /// DeviceName.
        /// </summary>
        public override string ToString() => Build( DeviceName );
    }
}
