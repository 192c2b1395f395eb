/*
 * Exercises the Connector page's workspace against a migrated configuration database.
 * InitializeAsync builds discovery, provisioning and the workspace over one scope factory and one
 * mutation gate, then loads the workspace before each test runs. Small in-memory fakes record what
 * the workspace reports to the feed and which devices it asks to refile. Dependencies that no test
 * should reach are proxies that throw on any call. Tests add devices directly or from discovery,
 * rename folders, sweep a busy serial line, evaluate a two-point scaling session and render the
 * signal picker's marks, and they check both the stored rows and the drawn tree.
 */
using System.Reflection;
using Admission;
using App.Mqtt;
using Communication;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Database;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Opc.Ua.Edge.Translator.ProtocolDrivers;
using Reporting;

namespace Lab.Tests.Connector;

/// <summary>The Connector page's workspace over the station's configuration database, with the simulated driver built in.</summary>
public sealed class ConnectorWorkspaceTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own database host. It is
    /// migrated in InitializeAsync and disposed in DisposeAsync.
    /// </summary>
    private readonly DatabaseHost _host = new();
    /// <summary>
    /// A fake that is always available and never running, and treats apply, start and stop as
    /// completed no-ops. The same instance goes to provisioning, the workspace and the health
    /// monitor.
    /// </summary>
    private readonly Communication _communication = new();
    private readonly Feed _feed = new();
    private readonly Renames _renames = new();
    /// <summary>
    /// The localizer comes from a throwaway container. The same instance is handed to the services
    /// and is also used by the two-point test, so the expected error text comes from the same
    /// lookup the session uses.
    /// </summary>
    private readonly IStringLocalizer<ConnectorStrings> _text =
        new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider()
            .GetRequiredService<IStringLocalizer<ConnectorStrings>>();
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test, so the null-forgiving
    /// defaults are never read.
    /// </summary>
    private DeviceDiscoveryService _discovery = null!;
    private IConnectorProvisioningService _provisioning = null!;
    private ConnectorWorkspace _workspace = null!;

    public async Task InitializeAsync()
    {
        await _host.MigrateAsync();
        var scopes = _host.Services.GetRequiredService<IServiceScopeFactory>();
        // One gate instance goes to provisioning, the workspace and the folder service alike.
        var gate = new ConfigurationMutationGate();
        // The worker offers only two drivers: the simulated one backs discovery and the driver
        // group, and Modbus RTU backs the serial sweep.
        var worker = new ConnectorWorker(_host.Paths, [new SimulatedProtocolDriver(), new ModbusRtuProtocolDriver()]);
        _discovery = new DeviceDiscoveryService(worker, scopes, new PortReservationService(), _text);
        _provisioning = new ConnectorProvisioningService(scopes, _communication, gate);
        // The logic write funnel and the Matter pairing service are throwing proxies, so any call
        // to them during these tests fails with the method's name.
        _workspace = new ConnectorWorkspace(scopes, _communication, Unused<ILogicWriteFunnel>(),
            new ConnectionHealthMonitor(_communication, worker, _text),
            _provisioning, _discovery,
            Unused<IMatterPairingService>(), new LocalizationService(scopes), _feed, gate,
            _renames, new DeclaredFolderService(scopes, gate),
            new DriverAvailabilityService(worker), _text);
        // Loading fills DriverGroups before any test reads the Simulated property.
        await _workspace.LoadAsync();
    }

    public async Task DisposeAsync()
    {
        // The workspace is disposed first, while the host's services it was built from are still
        // alive.
        _workspace.Dispose();
        await _host.DisposeAsync();
    }

    /// <summary>
    /// Single throws unless exactly one group has the simulated kind, so a missing or duplicated
    /// group fails the test here.
    /// </summary>
    private DriverGroupNode Simulated => _workspace.DriverGroups.Single(group => group.Kind == DriverKind.Simulated);

    /// <summary>
    /// Reads through a fresh scope's repository rather than the workspace, so the assertions see
    /// what actually reached the database.
    /// </summary>
    private async Task<IReadOnlyList<Device>> StoredDevicesAsync()
    {
        await using var scope = _host.Services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IConfigRepository>().GetDevicesAsync();
    }

    [Fact]
    public async Task A_device_added_through_the_workspace_is_stored_and_drawn_under_its_driver()
    {
        // No folder is given here, unlike in the rename test.
        var added = await _workspace.AddDeviceAsync(Simulated, "Oven");

        Assert.NotNull(added);
        var stored = Assert.Single(await StoredDevicesAsync());
        Assert.Equal(("Oven", DriverKind.Simulated), (stored.Name, stored.DriverKind));
        Assert.Contains(Simulated.Devices, device => device.Id == stored.Id);
        // Adding must also leave no error report in the feed.
        Assert.DoesNotContain(_feed.Reports, report => report.IsError);
    }

    [Fact]
    public async Task A_discovered_device_becomes_a_stored_device_with_the_points_its_driver_described()
    {
        var found = new List<Device>();
        // Discovery is enumerated to the end before a candidate is chosen.
        await foreach (var device in _discovery.DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.Simulated)))
            found.Add(device);
        // First throws when no discovered device carries points, so the simulated driver must
        // offer at least one device with tags.
        var candidate = found.First(device => device.Tags.Count > 0);

        // Every offered tag is passed as the selection.
        var added = await _workspace.AddDiscoveredDeviceAsync(Simulated, candidate, "Found", [.. candidate.Tags]);

        Assert.NotNull(added);
        var stored = Assert.Single(await StoredDevicesAsync());
        Assert.Equal((DriverKind.Simulated, candidate.Tags.Count), (stored.DriverKind, stored.Tags.Count));
        // The count matches, but no stored tag keeps an id from the discovered ones, so the stored
        // tags are new rows rather than the offered objects.
        Assert.All(stored.Tags, tag => Assert.DoesNotContain(candidate.Tags, offered => offered.Id == tag.Id));
    }

    [Fact]
    public async Task A_folder_renamed_onto_a_name_another_folder_holds_is_refused_and_otherwise_carries_its_devices()
    {
        var pump = await _workspace.AddDeviceAsync(Simulated, "Pump", "Hall A");
        await _workspace.AddDeviceAsync(Simulated, "Valve", "Hall B");

        // Hall B already holds Valve under the same driver group, so the rename is refused, the
        // pump keeps its path and no refile is asked for.
        Assert.False(await _workspace.RenameFolderAsync(Simulated, "Hall A", "Hall B"));
        Assert.Equal("Hall A", pump!.FolderPath);
        Assert.Empty(_renames.Refiled);

        // A free name succeeds: the in-memory device takes the new path, and the rename service is
        // asked exactly once to refile it.
        Assert.True(await _workspace.RenameFolderAsync(Simulated, "Hall A", "Hall C"));
        Assert.Equal("Hall C", pump.FolderPath);
        Assert.Equal([(pump.Id, "Hall C")], _renames.Refiled);
    }

    [Fact]
    public async Task A_unit_sweep_of_a_serial_line_an_enabled_device_uses_is_refused_before_the_port_is_opened()
    {
        // The line is saved first so the device can reference its id. The Modbus device on unit 3
        // is what makes the line busy.
        var line = new SerialLine { Name = "Line 1", SerialPort = "COM9" };
        await _provisioning.SaveSerialLineAsync(line);
        await _provisioning.SaveDeviceAsync(new Device { Name = "Pump", DriverKind = DriverKind.ModbusRtu, SerialLineId = line.Id, UnitId = 3 });

        // The empty loop only drives the sweep. ThrowsAsync requires a ConnectorRefusalException,
        // and its coded reason is checked next.
        var refused = await Assert.ThrowsAsync<ConnectorRefusalException>(async () =>
        {
            await foreach (var _ in _discovery.DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.ModbusRtu, new ModbusRtuDiscoveryOptions(line.Id))))
            {
            }
        });

        Assert.Equal(ConnectorRefusalReason.SerialLineIsBusy, refused.Refusal.Reason);
    }

    [Fact]
    public void Two_point_assistant_works_out_the_gain_and_offset_that_carry_both_reads_onto_the_expected_values()
    {
        var device = new Device { Name = "Scale", DriverKind = DriverKind.Simulated };
        var tag = new Tag { Name = "Weight", OpcUaType = OpcUaDataType.Double, ScaleEnabled = true, ScaleFactor = 10, ScaleOffset = 1 };
        // The existing scale maps a raw x to 10x + 1. The session pairs two reads with the values
        // they should show.
        var session = new TwoPointAssistantSession(NumericTransformStage.Scale)
        {
            Point1Expected = 0, Point1Read = 2, Point2Expected = 100, Point2Read = 52
        };

        var evaluation = session.Evaluate(new ChannelNode(device, tag), _text);

        Assert.Null(evaluation.Error);
        var correction = evaluation.Correction!.Value;
        // Gain (100 − 0) / (52 − 2) = 2 and offset 0 − 2 × 2 = −4 carry 2 onto 0 and 52 onto 100.
        Assert.Equal((2d, -4d), (correction.CorrectionFactor, correction.CorrectionOffset));
        // Folded into the tag's present scale, 2 × (10x + 1) − 4 = 20x − 2.
        Assert.Equal((20d, -2d), (correction.CandidateFactor, correction.CandidateOffset));
        // With equal reads the difference of the reads is zero, so evaluation gives the localized
        // error instead of a correction.
        session.Point2Read = 2;
        Assert.Equal(_text["TwoPoint_ReadValuesIndistinguishable"], session.Evaluate(new ChannelNode(device, tag), _text).Error);
    }

    [Fact]
    public async Task The_signal_picker_draws_a_toggle_as_held_levels_and_a_ramp_as_slopes()
    {
        // The simulated driver holds a toggle true or false for a second at a time, and moves a ramp up and down linearly.
        var toggle = await SignalMarkAsync(SimulatedSignalKind.ToggleBool);
        var ramp = await SignalMarkAsync(SimulatedSignalKind.Ramp);

        // A held level shows as two consecutive points with the same X, which is a vertical edge.
        // Exactly two distinct Y values mean the mark has only a high and a low.
        Assert.Contains(toggle.Zip(toggle.Skip(1)), step => step.First.X == step.Second.X);
        Assert.Equal(2, toggle.Select(point => point.Y).Distinct().Count());
        // A ramp advances X on every step, so no edge in it is vertical.
        Assert.All(ramp.Zip(ramp.Skip(1)), step => Assert.NotEqual(step.First.X, step.Second.X));
    }

    /// <summary>
    /// Renders ChoiceMark to static HTML with the signal kind as its Option, and reads back the
    /// first points attribute it contains.
    /// </summary>
    private static async Task<List<(string X, string Y)>> SignalMarkAsync(SimulatedSignalKind kind)
    {
        await using var renderer = new Microsoft.AspNetCore.Components.Web.HtmlRenderer(
            new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider(),
            Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
        var html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<Lab.Desktop.Web.Components.Shared.DataDisplay.ChoiceMark>(
            Microsoft.AspNetCore.Components.ParameterView.FromDictionary(new Dictionary<string, object?> { ["Option"] = kind }))).ToHtmlString());
        var points = System.Text.RegularExpressions.Regex.Match(html, "points=\"([^\"]*)\"").Groups[1].Value;
        // Splits on spaces, then on commas, so "0,10 5,10" yields (0, 10) and (5, 10). Coordinates
        // stay strings and are compared as text.
        return [.. points.Split(' ').Select(point => point.Split(',')).Select(xy => (xy[0], xy[1]))];
    }

    /// <summary>
    /// DispatchProxy.Create requires T to be an interface, and it routes every call on the returned
    /// object to UnusedProxy.Invoke.
    /// </summary>
    private static T Unused<T>() where T : class => DispatchProxy.Create<T, UnusedProxy>();

    /// <summary>A dependency these jobs never reach: any call fails the test.</summary>
    public class UnusedProxy : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => throw new InvalidOperationException($"{targetMethod?.Name} was not expected here.");
    }

    /// <summary>Records the refiles the workspace asks the store for.</summary>
    private sealed class Renames : IConfigurationRenameService
    {
        /// <summary>
        /// Kept in call order, so the rename test can compare the whole list against one expected
        /// entry.
        /// </summary>
        public List<(Guid DeviceId, string? FolderPath)> Refiled { get; } = [];

        public Task<int> RefileDeviceAsync(Guid deviceId, string? folderPath, CancellationToken cancellationToken = default)
        {
            Refiled.Add((deviceId, folderPath));
            // Answers a count of zero; the tests check only the recorded calls.
            return Task.FromResult(0);
        }

        /// <summary>
        /// Throws so that an unexpected preview request fails the test.
        /// </summary>
        public Task<ConfigurationRenamePreview> PreviewAsync(ConfigurationRenameKind kind, Guid id, string? newName, CancellationToken cancellationToken = default)
            => throw new InvalidOperationException("No preview is asked here.");

        public Task<int> RenameAsync(ConfigurationRenameKind kind, Guid id, string? newName, CancellationToken cancellationToken = default)
            => throw new InvalidOperationException("No rename is asked here.");
    }

    private sealed class Feed : IActionFeed
    {
        /// <summary>
        /// Every report is kept with its error flag, so a test can look for error reports
        /// afterwards.
        /// </summary>
        public List<(string Message, bool IsError)> Reports { get; } = [];
        public void Report(string message, bool isError = false) => Reports.Add((message, isError));
    }

    private sealed class Communication : ICommunicationService
    {
        public Lab.Desktop.Domain.Components.Communication.Entities.Connector Connector { get; } = new();
        public bool IsAvailable => true;
        public bool IsRunning => false;
        public DateTimeOffset? StartedAt => null;
        public IReadOnlyList<ClientSessionInfo> Sessions => [];
        public IReadOnlyList<Log> Logs => [];
        /// <summary>
        /// The accessors drop handlers, so no log event is ever raised to subscribers.
        /// </summary>
        public event EventHandler<Log>? LogRecorded { add { } remove { } }
        public Task ApplyConfigurationAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task RestartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public bool RefreshTag(Tag tag) => false;
        public Tag? ResolveTagByAlias(string alias) => null;
        public Tag? ResolveTagByKey(string tagKey) => null;
        public bool TryWriteValue(string tagKey, object? value) => false;
        public void ClearLogs() { }
    }
}
