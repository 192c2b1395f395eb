using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// The address of a device that talks SCPI, the command language shared by many measuring instruments.
/// </summary>
/// <remarks>
/// <para>
/// A device is reached over TCP, over a serial line, or through a VISA resource string that names the transport
/// itself.
/// </para>
/// <para>
/// Setup commands are sent before the values are read, one per line. A written command may be confirmed through the
/// instrument's error queue.
/// </para>
/// </remarks>
public sealed class ScpiEndpoint
{
    /// <summary>The protocol scheme of an address.</summary>
    public const string Scheme = "scpi";

    /// <summary>The port SCPI instruments conventionally listen on.</summary>
    public const int DefaultPort = 5025;

    /// <summary>The shortest reply wait a device may ask for, in milliseconds.</summary>
    public const int MinimumTimeoutMs = 100;

    /// <summary>The longest reply wait a device may ask for, in milliseconds.</summary>
    public const int MaximumTimeoutMs = 60_000;

    /// <summary>The reply wait a device is given when its operator set none, in milliseconds.</summary>
    public const int DefaultTimeoutMs = 2_000;

    /// <summary>The most setup commands a device may carry.</summary>
    public const int MaximumSetupCommands = 32;

    /// <summary>The longest VISA resource string a device may carry.</summary>
    public const int MaximumVisaResourceLength = 255;

    private const string TcpToken = "tcp";
    private const string SerialToken = "serial";
    private const string VisaToken = "visa";

    /// <summary>The device's host - set for <see cref="ScpiTransport.Tcp"/>, else empty.</summary>
    public string Host { get; private init; } = string.Empty;

    /// <summary>The instrument's serial port in its normalized display name - set for <see cref="ScpiTransport.SerialLine"/>, else empty.</summary>
    public string SerialPort { get; private init; } = string.Empty;

    /// <summary>The VISA resource string - set for <see cref="ScpiTransport.Visa"/>, else empty.</summary>
    public string VisaResource { get; private init; } = string.Empty;

    /// <summary>How long a device may take to answer one command, in milliseconds.</summary>
    public int TimeoutMs { get; private init; } = DefaultTimeoutMs;

    /// <summary>Commands sent before reading; empty when the device needs none.</summary>
    public IReadOnlyList<string> SetupCommands { get; private init; } = Array.Empty<string>();

    private ScpiEndpoint()
    {
    }

    /// <summary>How the device is reached.</summary>
    public ScpiTransport Transport { get; private init; }

    /// <summary>The port - set for <see cref="ScpiTransport.Tcp"/>, else zero.</summary>
    public int Port { get; private init; }

    /// <summary>The serial line's id - set for <see cref="ScpiTransport.SerialLine"/>, else empty.</summary>
    public Guid LineId { get; private init; }

    /// <summary>The line's baud rate - set for <see cref="ScpiTransport.SerialLine"/>, else zero.</summary>
    public int BaudRate { get; private init; }

    /// <summary>The line's frame format - set for <see cref="ScpiTransport.SerialLine"/>, else none.</summary>
    public SerialLineFormat SerialFormat { get; private init; }

    /// <summary>The line ending a command is sent with.</summary>
    public ScpiTerminator Terminator { get; private init; }

    /// <summary>How a written command is confirmed.</summary>
    public ScpiWriteCheck WriteCheck { get; private init; }

    /// <summary>The line ending a command is sent with, as the transport writes it.</summary>
    public string TerminatorText => TextOf(Terminator);

    /// <summary>True when a written command is confirmed through the error queue.</summary>
    public bool ReadsErrorQueue => WriteCheck != ScpiWriteCheck.None;

    /// <summary>The first reason <paramref name="device"/> could not be given to the driver, or none at all.</summary>
    public static ScpiDeviceFault Check(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // TCP takes its port from the resolved host entry when it holds one, as in host:port, else
        // from the device's port field.
        var port = device.ScpiTransport != ScpiTransport.Tcp
            ? device.Port
            : DeviceHostAddress.Resolve(device.DriverKind, device.Host, device.Port).Port ?? device.Port;
        return Check(device.ScpiTransport, port, device.ScpiVisaResource, device.ScpiTimeoutMs, device.ScpiSetupCommands);
    }

    /// <summary>
    /// The first reason a SCPI endpoint could not be given to the driver, or <see cref="ScpiDeviceFault.None"/>.
    /// </summary>
    public static ScpiDeviceFault Check(
        ScpiTransport transport,
        int port,
        string? visaResource,
        int timeoutMs,
        string? setupCommands)
    {
        switch (transport)
        {
            // Port zero passes here; it stands for the default port when the endpoint is built.
            case ScpiTransport.Tcp when port is < 0 or > 65535:
                return ScpiDeviceFault.PortOutOfRange;
            case ScpiTransport.Visa:
            {
                var resource = visaResource?.Trim() ?? string.Empty;
                if (resource.Length == 0) return ScpiDeviceFault.VisaResourceRequired;
                if (resource.Length > MaximumVisaResourceLength
                    || !ScpiText.IsInstrumentText(resource)
                    || resource.Contains(' ', StringComparison.Ordinal))
                    return ScpiDeviceFault.VisaResourceInvalid;
                break;
            }
        }
        // The timeout is checked for every transport, not only the ones with a case above.
        if (timeoutMs is < MinimumTimeoutMs or > MaximumTimeoutMs) return ScpiDeviceFault.TimeoutOutOfRange;
        var lines = SetupCommandsOf(setupCommands);
        // An invalid command is reported before a too-long list, so this fault wins when both
        // apply.
        if (lines.Any(line => !ScpiText.IsInstrumentText(line))) return ScpiDeviceFault.SetupCommandInvalid;
        // 512 characters is the longest one setup command may be.
        if (lines.Count > MaximumSetupCommands || lines.Any(line => line.Length > 512)) return ScpiDeviceFault.SetupTooLong;
        return ScpiDeviceFault.None;
    }

    /// <summary>The setup commands a device stores, in the order they are sent.</summary>
    public static IReadOnlyList<string> SetupCommandsOf(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>The stored form of a setup-command list - one command a line, or null when there is none.</summary>
    public static string? NormalizeSetupCommands(string? text)
    {
        var lines = SetupCommandsOf(text);
        // Storing null for no commands keeps an empty list and an unset one alike.
        return lines.Count == 0 ? null : string.Join('\n', lines);
    }

    /// <summary>The terminator's text.</summary>
    public static string TextOf(ScpiTerminator terminator) => terminator switch
    {
        ScpiTerminator.CrLf => "\r\n",
        ScpiTerminator.Cr => "\r",
        _ => "\n",
    };

    /// <summary>The endpoint a device stores, resolved into the values its protocol needs.</summary>
    public static ScpiEndpoint For(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Every device goes through the same checks as Check, so a built endpoint never holds an
        // out-of-range timeout or port.
        if (Check(device) is not ScpiDeviceFault.None)
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.ScpiDeviceInvalid, device.Name));

        // Shared settings are set once here; Copy carries them into the transport-specific
        // endpoint.
        var settings = new ScpiEndpoint
        {
            Terminator = device.ScpiTerminator,
            TimeoutMs = device.ScpiTimeoutMs,
            WriteCheck = device.ScpiWriteCheck,
            SetupCommands = SetupCommandsOf(device.ScpiSetupCommands),
        };
        switch (device.ScpiTransport)
        {
            case ScpiTransport.Tcp:
            {
                var resolved = DeviceHostAddress.Resolve(device.DriverKind, device.Host, device.Port);
                var port = resolved.Port ?? device.Port;
                return settings.Copy(
                    ScpiTransport.Tcp,
                    resolved.Host.Trim('[', ']'),
                    port > 0 ? port : DefaultPort,
                    Guid.Empty,
                    string.Empty,
                    0,
                    default,
                    string.Empty);
            }
            case ScpiTransport.SerialLine:
            {
                // The line's own port, baud rate and format are used, not fields on the device.
                var line = device.SerialLine ?? throw new InvalidOperationException("A SCPI device on a serial line must reference a loaded serial line.");
                return settings.Copy(
                    ScpiTransport.SerialLine,
                    string.Empty,
                    0,
                    line.Id,
                    line.NormalizedSerialPort,
                    line.BaudRate,
                    line.SerialFormat,
                    string.Empty);
            }
            case ScpiTransport.Visa:
                return settings.Copy(
                    ScpiTransport.Visa,
                    string.Empty,
                    0,
                    Guid.Empty,
                    string.Empty,
                    0,
                    default,
                    device.ScpiVisaResource.Trim());
            default:
                throw new ArgumentOutOfRangeException(nameof(device), device.ScpiTransport, "Unknown SCPI transport.");
        }
    }

    /// <summary>The address of an instrument reached over TCP - host and port, no overrides.</summary>
    public static string Tcp(string host, int port) => new ScpiEndpoint()
        .Copy(ScpiTransport.Tcp, host, port, Guid.Empty, string.Empty, 0, default, string.Empty)
        .ToString();

    /// <summary>The address of an instrument reached through a VISA resource - the resource string, no overrides.</summary>
    public static string Visa(string resource) => new ScpiEndpoint()
        .Copy(ScpiTransport.Visa, string.Empty, 0, Guid.Empty, string.Empty, 0, default, resource.Trim())
        .ToString();

    /// <summary>
    /// Reads <c>scpi://tcp/host:5025?term=cr&amp;timeout=2000&amp;check=none</c>,
    /// <c>scpi://serial/lineId/COM6/9600/8-N-1?term=crlf&amp;setup=...</c>
    /// or <c>scpi://visa/ASRL6::INSTR?check=completion</c>.
    /// </summary>
    public static ScpiEndpoint Parse(string address)
    {
        var rest = address?.Trim() ?? string.Empty;
        const string prefix = Scheme + "://";
        // The scheme matches without regard to case; the transport token is lowered below, but
        // option names and values are not.
        if (!rest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new FormatException($"Expected a {Scheme} endpoint.");
        rest = rest[prefix.Length..];
        var queryIndex = rest.IndexOf('?', StringComparison.Ordinal);
        var location = queryIndex < 0 ? rest : rest[..queryIndex];
        // Options are read first into a bare endpoint, then Copy adds the location to them.
        var settings = ReadOptions(queryIndex < 0 ? string.Empty : rest[(queryIndex + 1)..]);
        var slash = location.IndexOf('/', StringComparison.Ordinal);
        var transport = slash < 0 ? location : location[..slash];
        var value = slash < 0 ? string.Empty : location[(slash + 1)..];
        switch (transport.ToLowerInvariant())
        {
            case TcpToken:
            {
                if (!TrySplitAuthority(value, out var tcpHost, out var tcpPort) || tcpHost.Length == 0)
                    throw new FormatException("Expected scpi://tcp/host:port.");
                return settings.Copy(ScpiTransport.Tcp, tcpHost, tcpPort, Guid.Empty, string.Empty, 0, default, string.Empty);
            }
            case SerialToken:
            {
                // The port field is escaped on write, so a '/' inside a port name does not add a
                // field.
                var fields = value.Split('/');
                // A zero line id is refused, so a parsed serial address always names a line.
                if (fields.Length != 4
                    || !Guid.TryParseExact(fields[0], "N", out var lineId)
                    || lineId == Guid.Empty
                    || fields[1].Length == 0
                    || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var baud)
                    || baud <= 0
                    || !SerialLineFormat.TryParse(fields[3], out var format))
                    throw new FormatException("Expected scpi://serial/lineId/port/baudRate/serialFormat.");
                return settings.Copy(
                    ScpiTransport.SerialLine, string.Empty, 0, lineId, ScpiText.FromAddressPart(fields[1]), baud, format, string.Empty);
            }
            case VisaToken:
            {
                // The resource is unescaped before the empty test, so an escaped blank still
                // counts as missing.
                var resource = ScpiText.FromAddressPart(value).Trim();
                if (resource.Length == 0) throw new FormatException("Expected scpi://visa/resource.");
                return settings.Copy(ScpiTransport.Visa, string.Empty, 0, Guid.Empty, string.Empty, 0, default, resource);
            }
            default:
                throw new FormatException($"'{transport}' is not a transport of the {Scheme} driver; expected {TcpToken}, {SerialToken} or {VisaToken}.");
        }
    }

    /// <summary>The address, scheme and transport included - the form a device stores.</summary>
    public override string ToString()
    {
        var text = new StringBuilder(Scheme + "://");
        switch (Transport)
        {
            case ScpiTransport.Tcp:
                // An IPv6 host holds ':' and is bracketed so the last ':' still divides host and
                // port.
                text.Append(TcpToken).Append('/').Append(Authority(Host, Port));
                break;
            case ScpiTransport.SerialLine:
                text.Append(SerialToken).Append('/')
                    .Append(LineId.ToString("N", CultureInfo.InvariantCulture)).Append('/')
                    .Append(ScpiText.ToAddressPart(SerialPort, inPath: true)).Append('/')
                    .Append(BaudRate.ToString(CultureInfo.InvariantCulture)).Append('/')
                    .Append(SerialFormat.Code);
                break;
            // Any transport other than TCP and serial is written as VISA.
            default:
                text.Append(VisaToken).Append('/').Append(ScpiText.ToAddressPart(VisaResource, inPath: true));
                break;
        }
        // Terminator, timeout and check are always written, even at their defaults, so an address
        // reads back the same.
        text.Append("?term=").Append(TerminatorToken(Terminator))
            .Append("&timeout=").Append(TimeoutMs.ToString(CultureInfo.InvariantCulture))
            .Append("&check=").Append(WriteCheckToken(WriteCheck));
        if (SetupCommands.Count > 0)
            text.Append("&setup=").Append(string.Join("%0A", SetupCommands.Select(command => ScpiText.ToAddressPart(command, inPath: false))));
        return text.ToString();
    }

    /// <summary>Writes the connection onto a device, with its host and port, serial line or VISA resource.</summary>
    public void ApplyTo(Device candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        candidate.ScpiTransport = Transport;
        candidate.ScpiTerminator = Terminator;
        candidate.ScpiTimeoutMs = TimeoutMs;
        candidate.ScpiWriteCheck = WriteCheck;
        // The commands are stored one a line, as NormalizeSetupCommands stores them.
        candidate.ScpiSetupCommands = SetupCommands.Count == 0 ? null : string.Join('\n', SetupCommands);
        switch (Transport)
        {
            case ScpiTransport.Tcp:
                candidate.Host = Host;
                candidate.Port = Port;
                break;
            case ScpiTransport.SerialLine:
                // Only the line id is written; the port, baud rate and format belong to the line
                // it names.
                candidate.SerialLineId = LineId;
                break;
            default:
                candidate.ScpiVisaResource = VisaResource;
                break;
        }
    }

    /// <summary>
    /// True when both devices are SCPI devices reached through the same VISA resource string, compared without
    /// regard to case.
    /// </summary>
    public static bool SameVisaInstrument(Device first, Device second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        return first.DriverKind == DriverKind.Scpi
            && second.DriverKind == DriverKind.Scpi
            && first.ScpiTransport == ScpiTransport.Visa
            && second.ScpiTransport == ScpiTransport.Visa
            && !string.IsNullOrWhiteSpace(first.ScpiVisaResource)
            && string.Equals(first.ScpiVisaResource.Trim(), second.ScpiVisaResource?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The terminator's address token.</summary>
    public static string TerminatorToken(ScpiTerminator terminator) => terminator switch
    {
        ScpiTerminator.CrLf => "crlf",
        ScpiTerminator.Cr => "cr",
        _ => "lf",
    };

    /// <summary>The write check's address token.</summary>
    public static string WriteCheckToken(ScpiWriteCheck check) => check switch
    {
        ScpiWriteCheck.CompletionAndErrorQueue => "completion",
        ScpiWriteCheck.None => "none",
        _ => "errorqueue",
    };

    private static ScpiEndpoint ReadOptions(string query)
    {
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=', StringComparison.Ordinal);
            // A pair with no name or no '=' is refused rather than ignored.
            if (separator <= 0) throw new FormatException($"'{pair}' is not a part of a {Scheme} address.");
            // A name repeated keeps its last value; names and values match exactly in case.
            pairs[pair[..separator]] = pair[(separator + 1)..];
        }

        var terminator = pairs.TryGetValue("term", out var term)
            ? term switch
            {
                "lf" => ScpiTerminator.Lf,
                "crlf" => ScpiTerminator.CrLf,
                "cr" => ScpiTerminator.Cr,
                _ => throw new FormatException($"'{term}' is not a terminator; expected lf, crlf or cr."),
            }
            : ScpiTerminator.Lf;

        var writeCheck = pairs.TryGetValue("check", out var check)
            ? check switch
            {
                "errorqueue" => ScpiWriteCheck.ErrorQueue,
                "completion" => ScpiWriteCheck.CompletionAndErrorQueue,
                "none" => ScpiWriteCheck.None,
                _ => throw new FormatException($"'{check}' is not a write check; expected errorqueue, completion or none."),
            }
            : ScpiWriteCheck.ErrorQueue;

        var timeout = DefaultTimeoutMs;
        // The timeout is read as digits only and not range-checked here; Check does that when a
        // device is checked.
        if (pairs.TryGetValue("timeout", out var waited) && !int.TryParse(waited, NumberStyles.None, CultureInfo.InvariantCulture, out timeout))
            throw new FormatException($"'{waited}' is not a number for timeout.");

        var setup = pairs.TryGetValue("setup", out var preamble)
            ? preamble.Split("%0A", StringSplitOptions.RemoveEmptyEntries).Select(ScpiText.FromAddressPart).ToArray()
            : Array.Empty<string>();

        return new ScpiEndpoint
        {
            Terminator = terminator,
            TimeoutMs = timeout,
            WriteCheck = writeCheck,
            SetupCommands = setup,
        };
    }

    private static string Authority(string host, int port)
        => host.Contains(':', StringComparison.Ordinal)
            ? $"[{host}]:{port.ToString(CultureInfo.InvariantCulture)}"
            : $"{host}:{port.ToString(CultureInfo.InvariantCulture)}";

    private static bool TrySplitAuthority(string authority, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        // The last ':' is taken, so a bracketed IPv6 host keeps its own colons.
        var separator = authority.LastIndexOf(':');
        if (separator <= 0
            || !int.TryParse(authority.AsSpan(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)
            || port is < 1 or > 65535)
            return false;
        host = authority[..separator].Trim('[', ']');
        return true;
    }

    /// <summary>
    /// The new endpoint keeps this one's terminator, timeout, check and setup commands, which is
    /// how parsed options and device settings reach it.
    /// </summary>
    private ScpiEndpoint Copy(
        ScpiTransport transport,
        string host,
        int port,
        Guid lineId,
        string serialPort,
        int baudRate,
        SerialLineFormat format,
        string visaResource) => new()
        {
            Transport = transport,
            Host = host,
            Port = port,
            LineId = lineId,
            SerialPort = serialPort,
            BaudRate = baudRate,
            SerialFormat = format,
            VisaResource = visaResource,
            Terminator = Terminator,
            TimeoutMs = TimeoutMs,
            WriteCheck = WriteCheck,
            SetupCommands = SetupCommands,
        };
}
