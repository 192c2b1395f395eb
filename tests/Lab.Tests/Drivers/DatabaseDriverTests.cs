/*
 * Drives the database protocol driver over a temporary SQLite file that holds two timestamped
 * readings and one pump setpoint. It works both through the runtime and through an asset connected
 * directly. Point addresses are query strings: Level takes the level column from the readings row
 * that is newest by its at column, and Setpoint addresses the value cell of the setpoints row
 * whose name is pump. Tests cover reading and writing over SQLite and ODBC, a write cancelled
 * while another connection holds the file's write lock, refused addresses and writes to read-only
 * points, discovery of matching tables, and servers whose port has no listener.
 */
using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class DatabaseDriverTests
{
    /// <summary>
    /// The newest row by at is the second seeded row, so reads of this point give 2.5.
    /// </summary>
    private const string Level = "newest?table=readings&column=level&by=at";
    /// <summary>
    /// Unlike Level, this address carries write=cell. Writes to it are accepted, while writes to
    /// Level are refused as read-only.
    /// </summary>
    private const string Setpoint = "row?table=setpoints&column=value&key=name&equals=pump&write=cell";

    /// <summary>
    /// Builds the thing description from the endpoint, then adds one Double property for each
    /// address, keyed by the address itself.
    /// </summary>
    private static ThingDescription Describe(DatabaseProtocolDriver driver, string endpoint, params string[] hrefs)
    {
        var td = driver.BrowseAndGenerateTD("plant", endpoint);
        foreach (var href in hrefs)
            td.Properties![href] = new Property { Forms = [new JObject { ["href"] = href, ["type"] = "Double" }] };
        return td;
    }

    /// <summary>
    /// Makes an asset tag for one address with a 1000 ms polling time, against the "plant"
    /// description built by Describe.
    /// </summary>
    private static AssetTag Tag(DatabaseProtocolDriver driver, ThingDescription td, string href) =>
        driver.CreateTag(td, new JObject { ["href"] = href, ["type"] = "Double", ["pollingTime"] = 1000 }, "plant", 0, href, "ns=2;s=x", string.Empty);

    /// <summary>
    /// Pooling=False makes the connection really close on dispose, so the file is left unlocked for
    /// the driver.
    /// </summary>
    private static string SqliteFile()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "plant.db");
        using var connection = new SqliteConnection($"Data Source={file};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "CREATE TABLE readings (at DATETIME, level REAL); " +
            "INSERT INTO readings VALUES ('2026-01-01 08:00:00', 1.5), ('2026-01-01 09:00:00', 2.5); " +
            "CREATE TABLE setpoints (name TEXT PRIMARY KEY, value REAL); INSERT INTO setpoints VALUES ('pump', 0);";
        command.ExecuteNonQuery();
        return file;
    }

    private static double StoredSetpoint(string file)
    {
        using var connection = new SqliteConnection($"Data Source={file};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM setpoints WHERE name = 'pump'";
        return Convert.ToDouble(command.ExecuteScalar());
    }

    [Theory]
    [InlineData("sqlite")]
    [InlineData("odbc")]
    public async Task TheNewestRowIsReadAndACellIsWrittenThroughTheRuntime(string kind)
    {
        var file = SqliteFile();
        var driver = new DatabaseProtocolDriver();
        // ODBC reaches the same file through unixODBC's SQLite driver, which binds its parameters by position.
        var td = driver.BrowseAndGenerateTD("Plant", kind == "sqlite"
            ? $"database://sqlite?file={Uri.EscapeDataString(file)}"
            : $"database://odbc?odbc={Uri.EscapeDataString("Driver=SQLite3;Database=" + file)}");
        td.Properties!["Level"] = RuntimeRun.Point(new JObject { ["href"] = Level, ["type"] = "Double" });
        td.Properties["Setpoint"] = RuntimeRun.Point(new JObject { ["href"] = Setpoint, ["type"] = "Double" });
        using var run = await RuntimeRun.ImportAsync(driver, td);

        // The value read is the newer reading, not the first one.
        Assert.Equal(2.5, await run.ReadAsync("Plant:Level"));
        Assert.True(run.Runtime.WriteTag("Plant:Setpoint", 3.5));
        // The setpoint is read back over a separate connection, so the write must have been
        // committed to the file.
        Assert.Equal(3.5, StoredSetpoint(file));
    }

    [Fact]
    public async Task ACellWriteCancelledWhileTheFileIsLockedLeavesNoTransactionOpen()
    {
        var file = SqliteFile();
        var driver = new DatabaseProtocolDriver();
        var td = Describe(driver, $"database://sqlite?file={Uri.EscapeDataString(file)}", Setpoint);
        var asset = await driver.CreateAndConnectAssetAsync(td, null, CancellationToken.None);
        var holder = new SqliteConnection($"Data Source={file};Pooling=False");
        holder.Open();
        // BEGIN IMMEDIATE takes the file's write lock and keeps it, so the driver's write has to
        // wait.
        using (var begin = holder.CreateCommand()) { begin.CommandText = "BEGIN IMMEDIATE"; begin.ExecuteNonQuery(); }

        using var cancel = new CancellationTokenSource();
        // The write runs on the thread pool, so the test can cancel it while it waits.
        var waiting = Task.Run(() => asset.WriteAsync(Tag(driver, td, Setpoint), 1.5, cancel.Token));
        await Task.Delay(500);
        // Cancellation comes first and the lock is released after it, so the waiting write must
        // end by being cancelled rather than by completing.
        cancel.Cancel();
        holder.Dispose();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);

        // A later write that succeeds shows the cancelled one left no transaction holding the
        // file.
        Assert.True((await asset.WriteAsync(Tag(driver, td, Setpoint), 3.5, CancellationToken.None)).Accepted);
        await asset.DisconnectAsync(CancellationToken.None);
        Assert.Equal(3.5, StoredSetpoint(file));
    }

    [Fact]
    public async Task BadAddressesAndReadOnlyTagsAreRefused()
    {
        var driver = new DatabaseProtocolDriver();
        var td = Describe(driver, $"database://sqlite?file={Uri.EscapeDataString(SqliteFile())}", Level);
        var asset = await driver.CreateAndConnectAssetAsync(td, null, CancellationToken.None);

        var bad = Tag(driver, td, "everything?table=readings");
        // An address the driver cannot parse reads as null, but the asset can still explain why
        // the value is missing.
        Assert.Null((await asset.ReadAsync(bad, CancellationToken.None)).Value);
        Assert.NotNull(((IAssetReadDiagnostics)asset).ExplainMissingValue(bad));
        // The refusal is decided from the address string alone, without a connection.
        Assert.Equal(PointWriteRefusal.UnknownValue, driver.WriteRefusal("everything?table=readings"));

        var answer = await asset.WriteAsync(Tag(driver, td, Level), 1.0, CancellationToken.None);
        Assert.False(answer.Accepted);
        // Level has no write form, so the write is refused with a coded read-only reason.
        Assert.Equal(WriteRefusalReason.ReadOnlyPoint, answer.CodedRefusal!.Reason);
        await asset.DisconnectAsync(CancellationToken.None);
    }

    [Fact]
    public async Task DiscoveryOffersTheColumnsOfTheMatchedTablesByTheirNewestRow()
    {
        var device = new Device { Name = "Plant", DriverKind = DriverKind.Database, DatabaseKind = DatabaseKind.Sqlite, DatabaseFile = SqliteFile() };
        // The pattern read* matches the readings table but not setpoints.
        var plan = DatabaseDiscoveryPlan.ForDevice(device, "read*");

        var found = new List<ProtocolDiscoveryResult>();
        await foreach (var result in new DatabaseProtocolDriver().DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.Database, plan), null, CancellationToken.None))
            found.Add(result);

        // Exactly one result for the device, carrying exactly one property, so the setpoints
        // column is not offered. The key takes the form table.column.
        var point = Assert.Single(Assert.Single(found).Description!.Properties!);
        Assert.Equal("readings.level", point.Key);
        // The generated address is the same one that Level uses, so the newest row is what the
        // discovered point reads.
        Assert.Equal(Level, JObject.FromObject(point.Value.Forms![0]).Value<string>("href"));
    }

    [Theory]
    [InlineData("postgresql")]
    [InlineData("sqlserver")]
    public async Task UnreachableServerRefusesTheConnection(string kind)
    {
        // Binding to port 0 gets a free port, and stopping right away leaves that port with
        // nothing listening.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var driver = new DatabaseProtocolDriver();
        var td = Describe(driver, $"database://{kind}?server=127.0.0.1&port={port}&database=plant", Level);

        // The dialed endpoint is parsed from the description before any connection is attempted.
        Assert.Equal(port, driver.DialedTcpEndpoint(td)!.Port);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            driver.CreateAndConnectAssetAsync(td, new AssetCredentials("station", "secret", string.Empty), CancellationToken.None));
        // The refusal is recorded under "plant", the name Describe gave the description.
        Assert.Single(driver.RefusedSettingsOf("plant")!);
    }
}
