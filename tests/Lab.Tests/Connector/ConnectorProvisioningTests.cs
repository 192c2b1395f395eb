/*
 * Drives ConnectorProvisioningService directly over a migrated configuration database, with a
 * recording ICommunicationService in place of the running connector. Each test saves serial lines
 * and Modbus RTU devices, then reads the store back through a fresh scope. The tests check the
 * uniqueness refusals, deletion of a line with its devices, and the rollback when an apply fails.
 * Every Changed event is collected so the tests can check what was announced.
 */
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Database;
using Microsoft.Extensions.DependencyInjection;
using Reporting;

namespace Lab.Tests.Connector;

/// <summary>The connector's saves and deletes through the provisioning service, over the station's own configuration database.</summary>
public sealed class ConnectorProvisioningTests : IAsyncLifetime
{
    private readonly DatabaseHost _host = new();
    /// <summary>
    /// Counts the apply and restart calls the service makes, and can be set to fail applies.
    /// </summary>
    private readonly RecordingCommunication _communication = new();
    private IConnectorProvisioningService _service = null!;
    private readonly List<ConnectorProvisioningChange> _changes = [];

    public async Task InitializeAsync()
    {
        await _host.MigrateAsync();
        _service = new ConnectorProvisioningService(
            _host.Services.GetRequiredService<IServiceScopeFactory>(), _communication, new ConfigurationMutationGate());
        // Subscribed before any test runs, so every change, including one for a save that is later
        // rolled back, is captured.
        _service.Changed += (_, change) => _changes.Add(change);
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    private async Task<IReadOnlyList<Device>> StoredDevicesAsync()
    {
        await using var scope = _host.Services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IConfigRepository>().GetDevicesAsync();
    }

    /// <summary>
    /// Every line is saved through the service, so it also counts as an apply on the recording
    /// connector.
    /// </summary>
    private async Task<SerialLine> SavedLineAsync(string port = "COM7")
    {
        var line = new SerialLine { Name = "Line " + port, SerialPort = port };
        Assert.True(await _service.SaveSerialLineAsync(line));
        return line;
    }

    private static Device RtuDevice(string name, Guid lineId, byte unit) =>
        new() { Name = name, DriverKind = DriverKind.ModbusRtu, SerialLineId = lineId, UnitId = unit };

    [Fact]
    public async Task A_device_created_on_a_serial_line_is_stored_announced_and_applied()
    {
        var line = await SavedLineAsync();

        var created = await _service.SaveDeviceAsync(RtuDevice("Pump", line.Id, 3));

        Assert.True(created);
        var stored = Assert.Single(await StoredDevicesAsync());
        Assert.Equal(("Pump", line.Id, (byte)3), (stored.Name, stored.SerialLineId!.Value, stored.UnitId));
        Assert.Contains(new ConnectorProvisioningChange(ConnectorProvisioningSubject.Device, stored.Id, false), _changes);
        // Two applies are expected: one for the line saved first and one for the device.
        Assert.Equal(2, _communication.Applied);
    }

    [Fact]
    public async Task A_second_device_of_the_same_name_is_refused_and_not_stored()
    {
        var line = await SavedLineAsync();
        await _service.SaveDeviceAsync(RtuDevice("Pump", line.Id, 3));

        // The lower-case "pump" is still refused, so device names clash without regard to case.
        await Assert.ThrowsAsync<ConfigurationNameException>(() => _service.SaveDeviceAsync(RtuDevice("pump", line.Id, 4)));

        Assert.Single(await StoredDevicesAsync());
    }

    [Fact]
    public async Task A_unit_id_already_used_on_the_line_is_refused()
    {
        var line = await SavedLineAsync();
        await _service.SaveDeviceAsync(RtuDevice("Pump", line.Id, 3));

        // Unit 3 is already used on this line by Pump, so the different name does not help Valve.
        var refused = await Assert.ThrowsAsync<ConnectorRefusalException>(() => _service.SaveDeviceAsync(RtuDevice("Valve", line.Id, 3)));

        Assert.Equal(ConnectorRefusalReason.UnitIdTakenOnLine, refused.Refusal.Reason);
    }

    [Fact]
    public async Task A_second_line_on_a_taken_port_is_refused()
    {
        await SavedLineAsync("COM7");

        // "com7" clashes with "COM7", so port names are compared without regard to case.
        var refused = await Assert.ThrowsAsync<ConnectorRefusalException>(() => SavedLineAsync("com7"));

        Assert.Equal(ConnectorRefusalReason.SerialPortTakenByLine, refused.Refusal.Reason);
    }

    [Fact]
    public async Task A_line_holding_a_device_is_deleted_only_with_its_devices()
    {
        var line = await SavedLineAsync();
        await _service.SaveDeviceAsync(RtuDevice("Pump", line.Id, 3));

        // Without cascade, a line that still holds a device is refused and the device stays
        // stored.
        var refused = await Assert.ThrowsAsync<ConnectorRefusalException>(() => _service.DeleteSerialLineAsync(line.Id, cascadeDevices: false));
        Assert.Equal(ConnectorRefusalReason.SerialLineHasDevice, refused.Refusal.Reason);
        Assert.Single(await StoredDevicesAsync());

        await _service.DeleteSerialLineAsync(line.Id, cascadeDevices: true);
        Assert.Empty(await StoredDevicesAsync());
    }

    [Fact]
    public async Task A_device_the_running_connector_does_not_take_is_rolled_back_from_the_store()
    {
        var line = await SavedLineAsync();
        // Every apply from here on fails, which is what the device save should run into.
        _communication.FailApply = true;
        var device = RtuDevice("Pump", line.Id, 3);

        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.SaveDeviceAsync(device));

        // The store holds no device afterwards, so the failed save was rolled back.
        Assert.Empty(await StoredDevicesAsync());
        // One restart is expected after the failed apply.
        Assert.Equal(1, _communication.Restarted);
        // A change for the device is still announced, even though the save was undone.
        Assert.Contains(_changes, change => change.SubjectId == device.Id);
    }

    /// <summary>The running connector as the service sees it: counts the applies, and refuses them on demand.</summary>
    private sealed class RecordingCommunication : ICommunicationService
    {
        public int Applied { get; private set; }
        public int Restarted { get; private set; }
        public bool FailApply { get; set; }
        public Lab.Desktop.Domain.Components.Communication.Entities.Connector Connector { get; } = new();
        public bool IsAvailable => true;
        public bool IsRunning => true;
        public DateTimeOffset? StartedAt => null;
        public IReadOnlyList<ClientSessionInfo> Sessions => [];
        public IReadOnlyList<Log> Logs => [];
        /// <summary>
        /// The accessors store no handler, so LogRecorded can never reach a subscriber.
        /// </summary>
        public event EventHandler<Log>? LogRecorded { add { } remove { } }

        public Task ApplyConfigurationAsync(CancellationToken cancellationToken = default)
        {
            Applied++;
            return FailApply ? Task.FromException(new InvalidOperationException("driver refused")) : Task.CompletedTask;
        }

        public Task RestartAsync(CancellationToken cancellationToken = default)
        {
            Restarted++;
            return Task.CompletedTask;
        }

        public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        /// <summary>
        /// The remaining members answer fixed values or do nothing; the service's save and delete
        /// paths here only rely on the apply and restart counts.
        /// </summary>
        public bool RefreshTag(Tag tag) => false;
        public Tag? ResolveTagByAlias(string alias) => null;
        public Tag? ResolveTagByKey(string tagKey) => null;
        public bool TryWriteValue(string tagKey, object? value) => false;
        public void ClearLogs() { }
    }
}
