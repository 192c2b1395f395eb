/*
 * Table-driven checks of the address readers the connectors use: device hosts, Modbus TCP and SCPI
 * endpoints, SCPI and database tag addresses, database servers and file device names. Each row
 * states an input and the expected reading or refusal, so a change in a parser shows up as a
 * failing row. Depending on the reader, a refusal is either a reason value or a FormatException.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Tests.Domain;

public class AddressParsingTests
{
    /// <summary>
    /// Trace of the first rows: spaces are trimmed, and https gives UsePlainHttp false, port 8443
    /// and the path api without its slashes. For http on [::1], the brackets are kept and plain
    /// HTTP is set. A Modbus host has no HTTP flag, so plain stays null.
    /// </summary>
    [Theory]
    [InlineData(DriverKind.Http, " https://plc.local:8443/api/ ", "plc.local", false, 8443, "api", DeviceHostRefusal.None)]
    [InlineData(DriverKind.Http, "http://[::1]", "[::1]", true, null, null, DeviceHostRefusal.None)]
    [InlineData(DriverKind.ModbusTcp, "10.0.0.5:502", "10.0.0.5", null, 502, null, DeviceHostRefusal.None)]
    [InlineData(DriverKind.ModbusTcp, "ftp://10.0.0.5", null, null, null, null, DeviceHostRefusal.ForeignScheme)]
    [InlineData(DriverKind.ModbusTcp, "10.0.0.5/x", null, null, null, null, DeviceHostRefusal.PathNotKept)]
    [InlineData(DriverKind.ModbusTcp, "modbus+tcp://fe80::1", null, null, null, null, DeviceHostRefusal.UnbracketedIpv6)]
    [InlineData(DriverKind.ModbusTcp, "plc..local", null, null, null, null, DeviceHostRefusal.NotAName)]
    public void Device_hosts_read_into_address_security_port_and_path(
        DriverKind kind, string text, string? host, bool? plain, int? port, string? path, DeviceHostRefusal refusal)
    {
        var reading = DeviceHostAddress.Read(kind, text);
        Assert.Equal(refusal, reading.Refusal);
        // Host, security, port and path are compared only for readings that were not refused.
        if (reading.IsRefused) return;
        Assert.Equal((host, plain, port, path), (reading.Host, reading.UsePlainHttp, reading.Port, reading.ResourcePath));
    }

    /// <summary>
    /// A remembered port other than 0 overrides the port in the text (90 beats 81), while 0 leaves
    /// the text's 81. The stored path joins the host's path with a slash (a/b), except a query,
    /// which is appended directly (a?x=1). With no host path, the stored path stands alone.
    /// </summary>
    [Theory]
    [InlineData("h:81/a", 0, "?x=1", 81, "a?x=1")]
    [InlineData("h:81/a", 90, "b", 90, "a/b")]
    [InlineData("h", 0, "b", null, "b")]
    public void A_remembered_port_leads_and_paths_join(string host, int port, string stored, int? expectedPort, string expectedPath)
    {
        var reading = DeviceHostAddress.Resolve(DriverKind.Http, host, port, stored);
        Assert.Equal((expectedPort, expectedPath), (reading.Port, reading.ResourcePath));
    }

    /// <summary>
    /// Parse followed by ToString must give back the exact text, query included.
    /// </summary>
    [Theory]
    [InlineData("modbus+tcp://10.0.0.5:502/7")]
    [InlineData("modbus+tcp://plc:1502/0?minimumTransactionIntervalMs=50&framing=rtu")]
    public void Modbus_tcp_addresses_round_trip(string address) =>
        Assert.Equal(address, ModbusTcpEndpoint.Parse(address).ToString());

    /// <summary>
    /// Refused: a missing port, a second path segment, unit 256 (where 0 and 7 pass), an unknown
    /// query key, a fragment and another scheme.
    /// </summary>
    [Theory]
    [InlineData("modbus+tcp://10.0.0.5/7")]
    [InlineData("modbus+tcp://10.0.0.5:502/7/8")]
    [InlineData("modbus+tcp://10.0.0.5:502/256")]
    [InlineData("modbus+tcp://10.0.0.5:502/7?other=1")]
    [InlineData("modbus+tcp://10.0.0.5:502/7#f")]
    [InlineData("opc.tcp://10.0.0.5:502/7")]
    public void Malformed_modbus_tcp_addresses_are_refused(string address) =>
        Assert.Throws<FormatException>(() => ModbusTcpEndpoint.Parse(address));

    /// <summary>
    /// The query is percent-decoded, so %3A, %3F and %26 become a colon, a question mark and an
    /// ampersand; the write command keeps its space and placeholder. An empty address gives an
    /// empty query and no field or command.
    /// </summary>
    [Theory]
    [InlineData("ask=MEAS%3AVOLT%3F%26X&field=2&write=VOLT {value}", "MEAS:VOLT?&X", 2, "VOLT {value}")]
    [InlineData("", "", null, null)]
    public void Scpi_tag_addresses_decode_query_field_and_command(string href, string query, int? field, string? command)
    {
        var address = ScpiTagAddress.Parse(href);
        Assert.Equal((query, field, command), (address.Query, address.Field, address.WriteCommand));
    }

    /// <summary>
    /// Field 0, an explicit plus sign and an empty key are all refused.
    /// </summary>
    [Theory]
    [InlineData("field=0")]
    [InlineData("field=+1")]
    [InlineData("=x")]
    public void Malformed_scpi_tag_addresses_are_refused(string href) =>
        Assert.Throws<FormatException>(() => ScpiTagAddress.Parse(href));

    /// <summary>
    /// A TCP endpoint gives a host and port with no resource; a VISA endpoint gives the
    /// percent-decoded resource, an empty host and port 0.
    /// </summary>
    [Theory]
    [InlineData("scpi://tcp/10.0.0.9:5025?term=lf&timeout=2000&check=none", ScpiTransport.Tcp, "10.0.0.9", 5025, "")]
    [InlineData("scpi://visa/TCPIP0%3A%3A10.0.0.9%3A%3AINSTR?term=lf&timeout=2000&check=none", ScpiTransport.Visa, "", 0, "TCPIP0::10.0.0.9::INSTR")]
    public void Scpi_endpoints_parse_their_transport(string address, ScpiTransport transport, string host, int port, string resource)
    {
        var endpoint = ScpiEndpoint.Parse(address);
        Assert.Equal((transport, host, port, resource), (endpoint.Transport, endpoint.Host, endpoint.Port, endpoint.VisaResource));
    }

    [Theory]
    [InlineData("http://10.0.0.9")]
    [InlineData("scpi://usb/1")]
    [InlineData("scpi://serial/00000000000000000000000000000000/COM1/9600/8-N-1")]
    public void Foreign_scpi_endpoints_are_refused(string address) =>
        Assert.Throws<FormatException>(() => ScpiEndpoint.Parse(address));

    /// <summary>
    /// The head before the question mark chooses the row selector: row with key and equals, or
    /// newest by a column. With no key, the key value is empty, and with no write part, the mode is
    /// null.
    /// </summary>
    [Theory]
    [InlineData("row?table=T&column=C&key=Id&equals=7&write=cell", DatabaseTagSource.Fields, DatabaseRowSelector.Key, "T", "7", DatabaseWriteMode.Cell)]
    [InlineData("newest?table=Log&column=V&by=At", DatabaseTagSource.Fields, DatabaseRowSelector.Newest, "Log", "", null)]
    public void Database_tag_addresses_read_their_head_and_parts(
        string href, DatabaseTagSource source, DatabaseRowSelector row, string table, string keyValue, DatabaseWriteMode? write)
    {
        var address = DatabaseTagAddress.Parse(href);
        Assert.Equal((source, row, table, keyValue, write), (address.Source, address.Row, address.Table, address.KeyValue, address.WriteMode));
    }

    /// <summary>
    /// Refused: an unknown head, an unknown write mode, and a key without a value.
    /// </summary>
    [Theory]
    [InlineData("rows?table=T")]
    [InlineData("row?write=delete")]
    [InlineData("row?table")]
    public void Malformed_database_tag_addresses_are_refused(string href) =>
        Assert.Throws<FormatException>(() => DatabaseTagAddress.Parse(href));

    /// <summary>
    /// SQL Server reads a host, a backslash instance and a comma port, while PostgreSQL reads a
    /// colon port. Port 70000 is out of range, an empty instance is refused, and SQLite has no
    /// server to read.
    /// </summary>
    [Theory]
    [InlineData(DatabaseKind.SqlServer, @"srv\LAB,1433", true, "srv", "LAB", 1433)]
    [InlineData(DatabaseKind.PostgreSql, "db.local:5433", true, "db.local", null, 5433)]
    [InlineData(DatabaseKind.PostgreSql, "db.local:70000", false, "", null, null)]
    [InlineData(DatabaseKind.SqlServer, @"srv\", false, "", null, null)]
    [InlineData(DatabaseKind.Sqlite, "file.db", false, "", null, null)]
    public void Database_servers_read_host_instance_and_port(DatabaseKind kind, string text, bool ok, string host, string? instance, int? port)
    {
        Assert.Equal(ok, DatabaseEndpoint.TryReadServer(kind, text, out var readHost, out var readInstance, out var readPort));
        if (ok) Assert.Equal((host, instance, port), (readHost, readInstance, readPort));
    }

    /// <summary>
    /// A single file may carry a date pattern or a subfolder but no wildcard, while an inbox takes
    /// a wildcard but no folder. Absolute, escaping, reserved, colon-bearing and unclosed-pattern
    /// names each give their own fault. The other Check arguments stay fixed, so only the name and
    /// the mode decide.
    /// </summary>
    [Theory]
    [InlineData("Log_{yyyy-MM-dd}.csv", FileDeviceMode.SingleFile, FileDeviceFault.None)]
    [InlineData(@"results\last.csv", FileDeviceMode.SingleFile, FileDeviceFault.None)]
    [InlineData("Test_*.csv", FileDeviceMode.Inbox, FileDeviceFault.None)]
    [InlineData("Test_*.csv", FileDeviceMode.SingleFile, FileDeviceFault.NameHasWildcard)]
    [InlineData(@"sub\*.csv", FileDeviceMode.Inbox, FileDeviceFault.InboxNameHasFolder)]
    [InlineData(@"C:\data\x.csv", FileDeviceMode.SingleFile, FileDeviceFault.NameNotRelative)]
    [InlineData(@"..\x.csv", FileDeviceMode.SingleFile, FileDeviceFault.NameEscapesFolder)]
    [InlineData("nul.csv", FileDeviceMode.SingleFile, FileDeviceFault.NameReserved)]
    [InlineData("Log_{HH:mm}.csv", FileDeviceMode.SingleFile, FileDeviceFault.NameInvalidCharacter)]
    [InlineData("Log_{yyyy.csv", FileDeviceMode.SingleFile, FileDeviceFault.NamePatternInvalid)]
    public void File_device_names_follow_their_mode(string name, FileDeviceMode mode, FileDeviceFault fault) =>
        Assert.Equal(fault, FileEndpoint.Check(null, name, mode, FileContentFormat.Delimited, 1, false, null));

    [Fact]
    public void Every_connector_refusal_renders_a_sentence()
    {
        // Each refusal reason is rendered with three filler arguments and must give non-empty
        // text.
        foreach (var reason in Enum.GetValues<ConnectorRefusalReason>())
            Assert.NotEmpty(ConnectorRefusal.For(reason, "a", "b", "c").ToString());
    }
}
