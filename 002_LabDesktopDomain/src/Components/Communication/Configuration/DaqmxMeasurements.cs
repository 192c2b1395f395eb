using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static Lab.Desktop.Domain.Components.Communication.Primitives.DaqmxMeasurement;

namespace Lab.Desktop.Domain.Components.Communication.Configuration
{
    /// <summary>
    /// The rules behind the ways an NI-DAQmx tag reads or drives a line: which of them are analog
    /// and so take a range, which take a terminal configuration, which are digital lines or
    /// counters, and which types and access each may carry.
    /// </summary>
    public static class DaqmxMeasurements
    {
        // Each way's default span: a ±10 V voltage, a 0–20 mA current, and a thermocouple
        // spanning 0–100 degrees.
        public const double DefaultVoltageMinimum = -10d;
        /// <summary>
        /// The voltage span is also the fallback span for every way that is not a current or a
        /// thermocouple, including ways that carry no range.
        /// </summary>
        public const double DefaultVoltageMaximum = 10d;
        public const double DefaultCurrentMinimum = 0d;
        public const double DefaultCurrentMaximum = 20d;
        public const double DefaultTemperatureMinimum = 0d;
        public const double DefaultTemperatureMaximum = 100d;

        // A cold junction at room temperature, assumed when none is given.
        public const double DefaultCjcTemperature = 25d;

        // The resistance of a current channel's shunt when none is given.
        public const double DefaultShuntOhms = 249d;

        // The count register of a counter task is one 32-bit word, and a counter that starts past
        // its own ceiling overflows the moment the task runs.
        public const long MaximumInitialCount = uint.MaxValue;

        // A temperature below absolute zero has no reading to answer with, so a constant cold
        // junction must name a real one before the task is built on it.
        public const double AbsoluteZeroCelsius = -273.15;

        private static readonly Regex AnalogInputChannel = new( "^ai[0-9]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );
        private static readonly Regex AnalogOutputChannel = new( "^ao[0-9]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );
        private static readonly Regex DigitalLineChannel = new( "^port[0-9]+/line[0-9]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );
        /// <summary>
        /// The optional underscore lets a chassis counter such as "_ctr0" fit an edge count as well
        /// as a plain "ctr0" does.
        /// </summary>
        private static readonly Regex CounterChannel = new( "^_?ctr[0-9]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );

        // The chassis's own counter, named with a leading underscore ("_ctr0").
        private static readonly Regex ChassisCounterChannel = new( "^_ctr[0-9]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );

        // A leading segment that is a port belongs to the device's own lines; any other segment
        // names another device.
        private static readonly Regex PortSegment = new( "^port[0-9]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant );

        // An analog reading or drive is a floating-point value, double first.
        private static readonly OpcUaDataType[] AnalogTypes = [ OpcUaDataType.Double, OpcUaDataType.Float ];

        // A digital line is a boolean.
        private static readonly OpcUaDataType[] LineTypes = [ OpcUaDataType.Boolean ];

        // An edge count is whole, or floating point.
        private static readonly OpcUaDataType[] CountTypes = [ OpcUaDataType.Int64, OpcUaDataType.Double ];

        // An input is only read, an analog output only written; a digital output line may be
        // read, written or both.
        private static readonly TagAccessType[] ReadOnlyAccess = [ TagAccessType.ReadOnly ];
        private static readonly TagAccessType[] WriteOnlyAccess = [ TagAccessType.WriteOnly ];
        private static readonly TagAccessType[] OutputLineAccess = [ TagAccessType.ReadOnly, TagAccessType.WriteOnly, TagAccessType.ReadAndWrite ];

        /// <summary>How a channel is measured, in the editor's table order.</summary>
        public static IReadOnlyList<DaqmxMeasurement> All { get; } = [ VoltageInput, CurrentInput, Thermocouple, DigitalInput, DigitalOutput, VoltageOutput, EdgeCount ];

        /// <summary>How a terminal supplies its signal to the device.</summary>
        public static IReadOnlyList<DaqmxTerminalConfiguration> TerminalConfigurations { get; } = [ DaqmxTerminalConfiguration.Default, DaqmxTerminalConfiguration.Differential, DaqmxTerminalConfiguration.ReferencedSingleEnded, DaqmxTerminalConfiguration.NonReferencedSingleEnded, DaqmxTerminalConfiguration.PseudoDifferential ];

        /// <summary>The thermocouple types offered, by their letters.</summary>
        public static IReadOnlyList<DaqmxThermocoupleType> ThermocoupleTypes { get; } = [ DaqmxThermocoupleType.J, DaqmxThermocoupleType.K, DaqmxThermocoupleType.N, DaqmxThermocoupleType.R, DaqmxThermocoupleType.S, DaqmxThermocoupleType.T, DaqmxThermocoupleType.B, DaqmxThermocoupleType.E ];

        /// <summary>Where a thermocouple's cold junction reading comes from.</summary>
        public static IReadOnlyList<DaqmxCjcSource> CjcSources { get; } = [ DaqmxCjcSource.BuiltIn, DaqmxCjcSource.ConstantValue ];

        /// <summary>Where a current channel's resistor sits.</summary>
        public static IReadOnlyList<DaqmxShuntLocation> ShuntLocations { get; } = [ DaqmxShuntLocation.Default, DaqmxShuntLocation.Internal, DaqmxShuntLocation.External ];

        /// <summary>The edge a count is taken on.</summary>
        public static IReadOnlyList<DaqmxEdge> Edges { get; } = [ DaqmxEdge.Rising, DaqmxEdge.Falling ];

        /// <summary>The directions a counter counts in.</summary>
        public static IReadOnlyList<DaqmxCountDirection> CountDirections { get; } = [ DaqmxCountDirection.Up, DaqmxCountDirection.Down ];

        /// <summary>Every type a tag of this driver can carry, in offer order.</summary>
        public static IReadOnlyList<OpcUaDataType> AllValueTypes { get; } = [ OpcUaDataType.Boolean, OpcUaDataType.Int64, OpcUaDataType.Float, OpcUaDataType.Double ];

        /// <summary>Whether a way samples an analog input: a voltage, a current or a thermocouple.</summary>
        public static bool ReadsAnalogInput( DaqmxMeasurement measurement )
        {
            return measurement is VoltageInput or CurrentInput or Thermocouple;
        }

        /// <summary>Whether a way reads or drives a digital line.</summary>
        public static bool UsesDigitalLine( DaqmxMeasurement measurement )
        {
            return measurement is DigitalInput or DigitalOutput;
        }

        /// <summary>Whether a way carries a range: every analog input, and the analog output.</summary>
        public static bool HasRange( DaqmxMeasurement measurement )
        {
            return ReadsAnalogInput( measurement ) || measurement is VoltageOutput;
        }

        /// <summary>Whether a way carries a terminal configuration.</summary>
        public static bool HasTerminalConfiguration( DaqmxMeasurement measurement )
        {
            return measurement is VoltageInput or CurrentInput;
        }

        /// <summary>The types a tag of the way may carry, the first being the offered default.</summary>
        public static IReadOnlyList<OpcUaDataType> ValueTypesOf( DaqmxMeasurement measurement )
        {
            if( measurement is DigitalInput or DigitalOutput )
            {
                return LineTypes;
            }

            // Every way that is not digital and not a count gets the analog types, including any
            // way this method does not name.
            return measurement is not EdgeCount
                // An analog input or output.
                ? AnalogTypes
                // A count.
                : CountTypes;
        }

        /// <summary>The type the editor offers when a way is given and the user has chosen none.</summary>
        public static OpcUaDataType DefaultTypeOf( DaqmxMeasurement measurement )
        {
            // The first entry of each list is the default, so reordering AnalogTypes, LineTypes or
            // CountTypes changes what the editor offers.
            return ValueTypesOf( measurement )[ 0 ];
        }

        /// <summary>The access types a tag of the way may have.</summary>
        public static IReadOnlyList<TagAccessType> AccessTypesOf( DaqmxMeasurement measurement )
        {
            return measurement switch
            {
                // The only line that may be both read and driven.
                DigitalOutput => OutputLineAccess,

                // Driven and never read back.
                VoltageOutput => WriteOnlyAccess,

                // Every input is only read.
                _ => ReadOnlyAccess
            };
        }

        /// <summary>The access the editor offers when a way is given and the user has chosen none.</summary>
        public static TagAccessType DefaultAccessOf( DaqmxMeasurement measurement )
        {
            // Each default here must appear in the list AccessTypesOf returns for the same way, or
            // a tag left on its defaults would fail Check.
            return measurement switch
            {
                DigitalOutput => TagAccessType.ReadAndWrite,

                VoltageOutput => TagAccessType.WriteOnly,

                _ => TagAccessType.ReadOnly
            };
        }

        /// <summary>The span the editor offers when the way is given and the user typed none.</summary>
        public static (double Minimum, double Maximum) DefaultRangeOf( DaqmxMeasurement measurement )
        {
            return measurement switch
            {
                CurrentInput => ( DefaultCurrentMinimum, DefaultCurrentMaximum ),

                Thermocouple => ( DefaultTemperatureMinimum, DefaultTemperatureMaximum ),

                _ => ( DefaultVoltageMinimum, DefaultVoltageMaximum )
            };
        }

        /// <summary>
        /// The way a channel's own name suggests, null for a blank name or one that matches no
        /// channel pattern.
        /// </summary>
        public static DaqmxMeasurement? NaturalMeasurementOf( string? channel )
        {
            // A digital line is suggested as an input, never an output. A name such as "ctr0"
            // suggests an edge count.
            var typed = ( channel ?? string.Empty ).Trim();

            if( AnalogInputChannel.IsMatch( typed ) )
            {
                return VoltageInput;
            }

            if( AnalogOutputChannel.IsMatch( typed ) )
            {
                return VoltageOutput;
            }

            if( DigitalLineChannel.IsMatch( typed ) )
            {
                return DigitalInput;
            }

            return CounterChannel.IsMatch( typed ) ? EdgeCount : null;
        }

        /// <summary>Whether a channel is the chassis's own counter (<c>_ctr0</c>).</summary>
        public static bool IsChassisCounter( string? channel )
        {
            return ChassisCounterChannel.IsMatch( ( channel ?? string.Empty ).Trim() );
        }

        /// <summary>Whether a channel names a line of the way.</summary>
        public static bool ChannelFits( DaqmxMeasurement measurement, string? channel )
        {
            var typed = ( channel ?? string.Empty ).Trim();

            return measurement switch
            {
                VoltageOutput => AnalogOutputChannel.IsMatch( typed ),
                DigitalInput or DigitalOutput => DigitalLineChannel.IsMatch( typed ),
                EdgeCount => CounterChannel.IsMatch( typed ),
                _ => AnalogInputChannel.IsMatch( typed )
            };
        }

        /// <summary>
        /// The device-relative form of a channel, with the device's own name stripped when the
        /// operator typed it (<c>Dev1/ai0</c> becomes <c>ai0</c>). When the text begins with a
        /// segment that is neither this device's name nor a port, that segment is returned in
        /// <paramref name="otherDevice"/> and the text is left unstripped; otherwise it is null.
        /// </summary>
        public static string RelativeChannel( string? deviceName, string? typed, out string? otherDevice )
        {
            otherDevice = null;

            // Leading slashes are dropped, so "/Dev1/ai0" is stripped the same way "Dev1/ai0" is.
            var text = ( typed ?? string.Empty ).Trim().TrimStart( '/' );
            var name = DaqmxEndpoint.Name( deviceName );

            // The device prefix is matched without regard to case, the same way SameDevice
            // compares names.
            if( name.Length is not 0 && text.StartsWith( name + '/', StringComparison.OrdinalIgnoreCase ) )
            {
                return text[ ( name.Length + 1 ).. ];
            }

            var separator = text.IndexOf( '/', StringComparison.Ordinal );

            // A leading segment that is not itself a port names another device's lines.
            if( separator > 0 && !PortSegment.IsMatch( text[ ..separator ] ) )
            {
                otherDevice = text[ ..separator ];
            }

            return text;
        }

        /// <inheritdoc cref="RelativeChannel(string?, string?, out string?)" />
        public static string RelativeChannel( string? deviceName, string? typed )
        {
            return RelativeChannel( deviceName, typed, out _ );
        }

        /// <summary>
        /// The full terminal a counter takes its counts from, or null when none is typed. A terminal
        /// starting with '/' is taken as it stands; a bare terminal name is placed under the tag's
        /// device; anything else only gains a leading '/'.
        /// </summary>
        public static string? CounterTerminal( string? deviceName, string? typed )
        {
            var text = ( typed ?? string.Empty ).Trim();

            if( text.Length is 0 )
            {
                return null;
            }

            // A terminal already rooted at '/' is left as typed, even when it names a different
            // device.
            if( text.StartsWith( '/' ) )
            {
                return text;
            }

            var name = DaqmxEndpoint.Name( deviceName );

            // Examples: "PFI0" on "Dev1" becomes "/Dev1/PFI0"; "Dev2/PFI0" becomes "/Dev2/PFI0";
            // "PFI0" with no device name becomes "/PFI0".
            return !text.Contains( '/', StringComparison.Ordinal ) && name.Length is not 0 ? $"/{ name }/{ text }" : $"/{ text }";
        }

        /// <summary>
        /// The reason a tag cannot become this DAQmx device's values, or <see cref="DaqmxTagFault.None"/>
        /// when it can. Settings the tag leaves unset take their defaults.
        /// </summary>
        public static DaqmxTagFault Check( Device device, Tag tag )
        {
            ArgumentNullException.ThrowIfNull( device );
            ArgumentNullException.ThrowIfNull( tag );

            // An unset setting falls back to the zero member of its enum, and an unset number to
            // the constant this class declares for it.
            var measurement = tag.DaqmxMeasurement ?? default;
            // The default range follows the tag's way, so a current tag without a range is checked
            // against 0 to 20.
            var (minimum, maximum) = DefaultRangeOf( measurement );

            return Check(
                device.DaqmxDeviceName, measurement, tag.Address, tag.OpcUaType, tag.AccessType,
                tag.DaqmxMinimum ?? minimum, tag.DaqmxMaximum ?? maximum,
                tag.DaqmxCjcSource ?? default, tag.DaqmxCjcTemperature ?? DefaultCjcTemperature,
                tag.DaqmxShunt ?? default, tag.DaqmxShuntOhms ?? DefaultShuntOhms,
                tag.DaqmxInitialCount ?? default, tag.DaqmxCounterTerminal);
        }

        /// <summary>
        /// The reason a prospective tag of a DAQmx device cannot be acquired, or
        /// <see cref="DaqmxTagFault.None"/> when it can: the channel must be the device's own and fit
        /// the way, the type and access must be the way's, and the range, shunt, cold junction,
        /// initial count and counter terminal must be valid where the way uses them.
        /// </summary>
        public static DaqmxTagFault Check(
            string? deviceName, DaqmxMeasurement measurement, string? channel, OpcUaDataType type, TagAccessType access,
            double minimum, double maximum, DaqmxCjcSource cjcSource, double cjcTemperature, DaqmxShuntLocation shunt, double shuntOhms,
            long initialCount, string? counterTerminal)
        {
            // The channel is made device-relative before any other test, so "Dev1/ai0" on the
            // device "Dev1" is checked as "ai0".
            var text = RelativeChannel( deviceName, channel, out var otherDevice );

            if( text.Length is 0 )
            {
                return DaqmxTagFault.ChannelRequired;
            }

            // A channel naming another device is refused before the pattern test, so that this
            // fault is reported instead of a channel mismatch.
            if( otherDevice is not null )
            {
                return DaqmxTagFault.ChannelOfAnotherDevice;
            }

            if( !ChannelFits( measurement, text ) )
            {
                return measurement switch
                {
                    VoltageOutput => DaqmxTagFault.AnalogOutputChannelRequired,

                    DigitalInput or DigitalOutput => DaqmxTagFault.DigitalLineChannelRequired,

                    EdgeCount => DaqmxTagFault.CounterChannelRequired,

                    _ => DaqmxTagFault.AnalogInputChannelRequired
                };
            }

            if( !ValueTypesOf( measurement ).Contains( type ) )
            {
                return DaqmxTagFault.TypeNotOfMeasurement;
            }

            if( !AccessTypesOf( measurement ).Contains( access ) )
            {
                return DaqmxTagFault.AccessNotOfMeasurement;
            }

            // Infinity and NaN are both refused, and so is an empty span where the minimum equals
            // the maximum.
            if( HasRange( measurement ) && ( !double.IsFinite( minimum ) || !double.IsFinite( maximum ) || minimum >= maximum ) )
            {
                return DaqmxTagFault.RangeInvalid;
            }

            // Only an external shunt's resistance is the tag's to state.
            if( measurement is CurrentInput && shunt is DaqmxShuntLocation.External && ( !double.IsFinite( shuntOhms ) || shuntOhms <= 0d ) )
            {
                return DaqmxTagFault.ShuntResistanceInvalid;
            }

            // A constant junction must name a real temperature; a built-in sensor answers on its own.
            if( measurement is Thermocouple && cjcSource is DaqmxCjcSource.ConstantValue && ( !double.IsFinite( cjcTemperature ) || cjcTemperature <= AbsoluteZeroCelsius ) )
            {
                return DaqmxTagFault.CjcTemperatureInvalid;
            }

            if( measurement is EdgeCount )
            {
                // A count starting past the 32-bit word overflows on the first count.
                if( initialCount is < 0 or > MaximumInitialCount )
                {
                    return DaqmxTagFault.InitialCountOutOfRange;
                }

                // An empty or missing terminal is allowed for a counter that is not a chassis
                // counter.
                var terminal = counterTerminal?.Trim() ?? string.Empty;

                // A terminal holding whitespace, the list separator ',' or a control character
                // names no single terminal.
                if( terminal.Any( char.IsWhiteSpace ) || terminal.Contains( ',', StringComparison.Ordinal ) || terminal.Any( char.IsControl ) )
                {
                    return DaqmxTagFault.CounterTerminalInvalid;
                }

                // A chassis counter cannot count without a terminal to take its counts from.
                if( terminal.Length is 0 && IsChassisCounter( text ) )
                {
                    return DaqmxTagFault.CounterTerminalRequired;
                }
            }

            return DaqmxTagFault.None;
        }
    }
}
