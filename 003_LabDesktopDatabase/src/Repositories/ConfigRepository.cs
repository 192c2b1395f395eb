/*
 * Loads and saves communication configuration (serial lines, MQTT brokers, Matter networks,
 * devices with their tags and commands, and one server configuration row) through a single Entity
 * Framework Core context. Reads use untracked queries and load child collections with split
 * queries, so they return detached snapshots. Each write first loads the tracked row by Id,
 * changes it, and saves at once. An update whose Id is not found falls through to the matching
 * add. Updates copy scalar values with SetValues, and a shared helper keeps selected string
 * columns from changing in one narrow case; device updates also reconcile Tags and Commands by Id.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class ConfigRepository : IConfigRepository
{
    /// <summary>
    /// Every method shares this context. Each write ends with its own SaveChangesAsync, so any
    /// other pending change already tracked in this context is saved along with it.
    /// </summary>
    private readonly ConfigDbContext _context;

    public ConfigRepository(ConfigDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyList<SerialLine>> GetSerialLinesAsync(
        CancellationToken cancellationToken = default)
    {
        // AsNoTracking returns detached objects, so editing them changes nothing in the database
        // until one is passed to UpdateSerialLineAsync. AsSplitQuery loads Devices and their Tags
        // in separate SQL queries instead of one joined result.
        return await _context.SerialLines
            .AsNoTracking()
            .Include(line => line.Devices)
            .ThenInclude(device => device.Tags)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);
    }

    public async Task<SerialLine?> GetSerialLineAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // Same shape as the list query; yields null when no line has this Id.
        return await _context.SerialLines
            .AsNoTracking()
            .Include(line => line.Devices)
            .ThenInclude(device => device.Tags)
            .AsSplitQuery()
            .FirstOrDefaultAsync(line => line.Id == id, cancellationToken);
    }

    public async Task AddSerialLineAsync(
        SerialLine line,
        CancellationToken cancellationToken = default)
    {
        // Adding starts tracking every untracked entity reachable from the line as Added, so
        // devices already attached to it are inserted in the same save.
        await _context.SerialLines.AddAsync(line, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateSerialLineAsync(
        SerialLine line,
        CancellationToken cancellationToken = default)
    {
        // Loaded with tracking but without Include, so only the line's own columns are compared
        // and saved here; its Devices are left as stored.
        SerialLine? existing = await _context.SerialLines
            .FirstOrDefaultAsync(candidate => candidate.Id == line.Id, cancellationToken);

        if (existing is null)
        {
            // An unknown Id becomes an insert. AddSerialLineAsync saves by itself, which is why
            // the method returns straight after.
            await AddSerialLineAsync(line, cancellationToken);
            return;
        }

        // SetValues copies the incoming object's scalar property values onto the tracked row, and
        // only the values that differ are marked modified and written.
        _context.Entry(existing).CurrentValues.SetValues(line);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteSerialLineAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        SerialLine? line = await _context.SerialLines
            .FirstOrDefaultAsync(line => line.Id == id, cancellationToken);

        // Deleting an Id that does not exist is a silent no-op.
        if (line is null)
        {
            return;
        }

        _context.SerialLines.Remove(line);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<MqttBroker>> GetMqttBrokersAsync(
        CancellationToken cancellationToken = default)
    {
        return await _context.MqttBrokers
            .AsNoTracking()
            .Include(broker => broker.Devices)
            .ThenInclude(device => device.Tags)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);
    }

    public async Task<MqttBroker?> GetMqttBrokerAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        return await _context.MqttBrokers
            .AsNoTracking()
            .Include(broker => broker.Devices)
            .ThenInclude(device => device.Tags)
            .AsSplitQuery()
            .FirstOrDefaultAsync(broker => broker.Id == id, cancellationToken);
    }

    public async Task AddMqttBrokerAsync(
        MqttBroker broker,
        CancellationToken cancellationToken = default)
    {
        await _context.MqttBrokers.AddAsync(broker, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateMqttBrokerAsync(
        MqttBroker broker,
        CancellationToken cancellationToken = default)
    {
        MqttBroker? existing = await _context.MqttBrokers
            .FirstOrDefaultAsync(candidate => candidate.Id == broker.Id, cancellationToken);

        if (existing is null)
        {
            await AddMqttBrokerAsync(broker, cancellationToken);
            return;
        }

        Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<MqttBroker> entry = _context.Entry(existing);
        entry.CurrentValues.SetValues(broker);
        // Goes through KeepSecretThatDidNotOpenHere, so a stored empty Password is not replaced by
        // an incoming null.
        KeepSecretThatDidNotOpenHere(entry.Property("Password"));

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteMqttBrokerAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        MqttBroker? broker = await _context.MqttBrokers
            .FirstOrDefaultAsync(broker => broker.Id == id, cancellationToken);

        if (broker is null)
        {
            return;
        }

        _context.MqttBrokers.Remove(broker);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<MatterNetwork>> GetMatterNetworksAsync(
        CancellationToken cancellationToken = default)
    {
        // Matter networks are read without any Include, so only their own columns come back.
        return await _context.MatterNetworks
            .AsNoTracking()
            .ToListAsync(cancellationToken);
    }

    public async Task<MatterNetwork?> GetMatterNetworkAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        return await _context.MatterNetworks
            .AsNoTracking()
            .FirstOrDefaultAsync(network => network.Id == id, cancellationToken);
    }

    public async Task AddMatterNetworkAsync(
        MatterNetwork network,
        CancellationToken cancellationToken = default)
    {
        await _context.MatterNetworks.AddAsync(network, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateMatterNetworkAsync(
        MatterNetwork network,
        CancellationToken cancellationToken = default)
    {
        MatterNetwork? existing = await _context.MatterNetworks
            .FirstOrDefaultAsync(candidate => candidate.Id == network.Id, cancellationToken);

        if (existing is null)
        {
            await AddMatterNetworkAsync(network, cancellationToken);
            return;
        }

        Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<MatterNetwork> entry = _context.Entry(existing);
        entry.CurrentValues.SetValues(network);
        // Both the Wi-Fi password and the Thread dataset get the same treatment as the broker
        // Password.
        KeepSecretThatDidNotOpenHere(entry.Property("WiFiPassword"));
        KeepSecretThatDidNotOpenHere(entry.Property("ThreadOperationalDataset"));

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteMatterNetworkAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        MatterNetwork? network = await _context.MatterNetworks
            .FirstOrDefaultAsync(network => network.Id == id, cancellationToken);

        if (network is null)
        {
            return;
        }

        _context.MatterNetworks.Remove(network);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<Device>> GetDevicesAsync(
        CancellationToken cancellationToken = default)
    {
        // Devices load both possible parents (serial line and MQTT broker) as well as their Tags
        // and Commands, each collection in its own split query.
        return await _context.Devices
            .AsNoTracking()
            .Include(device => device.SerialLine)
            .Include(device => device.MqttBroker)
            .Include(device => device.Tags)
            .Include(device => device.Commands)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);
    }

    public async Task<Device?> GetDeviceAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        return await _context.Devices
            .AsNoTracking()
            .Include(device => device.SerialLine)
            .Include(device => device.MqttBroker)
            .Include(d => d.Tags)
            .Include(d => d.Commands)
            .AsSplitQuery()
            .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
    }

    public async Task AddDeviceAsync(
        Device device,
        CancellationToken cancellationToken = default)
    {
        await _context.Devices.AddAsync(device, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateDeviceAsync(
        Device device,
        CancellationToken cancellationToken = default)
    {
        // Tags and Commands are loaded tracked here because the reconciliation below compares them
        // against the incoming collections.
        Device? existing = await _context.Devices
            .Include(d => d.Tags)
            .Include(d => d.Commands)
            .AsSplitQuery()
            .FirstOrDefaultAsync(d => d.Id == device.Id, cancellationToken);

        if (existing is null)
        {
            await AddDeviceAsync(device, cancellationToken);
            return;
        }

        Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<Device> entry = _context.Entry(existing);
        
        // Update scalar properties using SetValues to ensure SaveChangesAsync catches the modifications
        entry.CurrentValues.SetValues(device);
        
        // Preserve secrets
        KeepSecretThatDidNotOpenHere(entry.Property("Password"));
        KeepSecretThatDidNotOpenHere(entry.Property("BearerToken"));

        // Ensure all incoming nested collections have valid IDs before reconciliation
        foreach (var tag in device.Tags)
        {
            // A tag whose Id is Guid.Empty gets a fresh Guid before the Id set is built. It is
            // then treated as new instead of failing to match, and several new tags do not
            // collapse into one Empty key.
            tag.Id = tag.Id == Guid.Empty ? Guid.NewGuid() : tag.Id;
        }

        // Reconcile Tags
        var incomingIds = device.Tags.Select(t => t.Id).ToHashSet();
        // Worked example: stored tags A and B, and incoming B plus one tag with an empty Id that
        // has become C. A is removed, B is updated in place, and C is added.
        var existingById = existing.Tags.ToDictionary(t => t.Id);

        // Delete orphaned tags
        foreach (var tag in existing.Tags.Where(t => !incomingIds.Contains(t.Id)).ToList())
        {
            // The ToList snapshot lets the loop remove tags without relying on existing.Tags
            // staying unchanged while it is enumerated.
            _context.Tags.Remove(tag);
        }

        // Update or add incoming tags
        foreach (var incomingTag in device.Tags)
        {
            if (existingById.TryGetValue(incomingTag.Id, out var existingTag))
            {
                // SetValues also copies the incoming DeviceId, so it is reset afterwards to keep
                // the tag under this device. If two incoming tags share an Id, both are written
                // onto the same stored tag and the last one wins.
                _context.Entry(existingTag).CurrentValues.SetValues(incomingTag);
                existingTag.DeviceId = existing.Id;
            }
            else
            {
                incomingTag.DeviceId = existing.Id;
                // Clearing the navigation leaves DeviceId as the only link to the parent. Adding
                // the tag then does not also start tracking the Device object that the incoming
                // graph points at.
                incomingTag.Device = null!;
                await _context.Tags.AddAsync(incomingTag, cancellationToken);
            }
        }

        // Ensure all incoming nested collections have valid IDs before reconciliation
        foreach (var command in device.Commands)
        {
            command.Id = command.Id == Guid.Empty ? Guid.NewGuid() : command.Id;
        }

        // Reconcile Commands
        var incomingCommandIds = device.Commands.Select(c => c.Id).ToHashSet();
        // Commands are reconciled the same way as tags: missing ones are deleted, matched ones are
        // overwritten and kept under this device, and new ones are inserted.
        var existingCommandsById = existing.Commands.ToDictionary(c => c.Id);

        // Delete orphaned commands
        foreach (var command in existing.Commands.Where(c => !incomingCommandIds.Contains(c.Id)).ToList())
        {
            _context.DeviceCommands.Remove(command);
        }

        // Update or add incoming commands
        foreach (var incomingCommand in device.Commands)
        {
            if (existingCommandsById.TryGetValue(incomingCommand.Id, out var existingCommand))
            {
                _context.Entry(existingCommand).CurrentValues.SetValues(incomingCommand);
                existingCommand.DeviceId = existing.Id;
            }
            else
            {
                incomingCommand.DeviceId = existing.Id;
                incomingCommand.Device = null!;
                await _context.DeviceCommands.AddAsync(incomingCommand, cancellationToken);
            }
        }

        // One SaveChangesAsync commits the scalar changes together with the deletions, updates and
        // inserts of both collections.
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteDeviceAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // Tags and Commands are loaded so the context tracks them when the device is removed; what
        // then happens to them follows the model's configured delete behaviour.
        Device? device = await _context.Devices
            .Include(d => d.Tags)
            .Include(d => d.Commands)
            .AsSplitQuery()
            .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);

        if (device is null)
        {
            return;
        }

        _context.Devices.Remove(device);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<ServerConfiguration> GetServerConfigurationAsync(
        CancellationToken cancellationToken = default)
    {
        // Server configuration lives in a single row with Id 1.
        ServerConfiguration? config = await _context.ServerConfigurations
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);

        // When that row does not exist yet, a default object is returned without being saved. The
        // row first appears after SetServerEnabledAsync or UpdateServerConfigurationAsync.
        return config ?? new ServerConfiguration();
    }

    public async Task SetServerEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        ServerConfiguration? config = await _context.ServerConfigurations
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);

        if (config is null)
        {
            // A missing row is created with Id 1 and only Enabled set; every other property keeps
            // the ServerConfiguration default.
            await _context.ServerConfigurations.AddAsync(
                new ServerConfiguration { Id = 1, Enabled = enabled },
                cancellationToken);
        }
        else
        {
            config.Enabled = enabled;
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateServerConfigurationAsync(
        int port,
        string applicationName,
        string networkName,
        ServerAuthMode authMode,
        string? username,
        string? password,
        CancellationToken cancellationToken = default)
    {
        ServerConfiguration? config = await _context.ServerConfigurations
            .FirstOrDefaultAsync(s => s.Id == 1, cancellationToken);

        if (config is null)
        {
            // A row created here leaves Enabled at its default; only SetServerEnabledAsync changes
            // it.
            var newConfig = new ServerConfiguration
            {
                Id = 1,
                Port = port,
                ApplicationName = applicationName,
                NetworkName = networkName,
                AuthMode = authMode,
                Username = username,
                Password = password
            };

            await _context.ServerConfigurations.AddAsync(newConfig, cancellationToken);
        }
        else
        {
            // Unlike the entity updates, every field is overwritten exactly as given, with no
            // secret handling, so a null username or password clears the stored one.
            config.Port = port;
            config.ApplicationName = applicationName;
            config.NetworkName = networkName;
            config.AuthMode = authMode;
            config.Username = username;
            config.Password = password;
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Called after SetValues. It undoes the copy of one string property only when the stored value
    /// is empty and the incoming one is null or empty.
    /// </summary>
    private static void KeepSecretThatDidNotOpenHere(Microsoft.EntityFrameworkCore.ChangeTracking.PropertyEntry secret)
    {
        // The check applies only when the stored value is a string of length zero. A null or
        // non-empty stored value leaves the property as SetValues set it.
        bool unreadableOriginal = secret.OriginalValue is string original && original.Length == 0;
        string? currentValue = secret.CurrentValue as string;
        if (unreadableOriginal && (currentValue is null || currentValue.Length == 0))
        {
            // Example: stored "" and incoming null. The current value goes back to "" and the
            // property is flagged unmodified, so the column stays out of the UPDATE. An incoming
            // "x" is saved as usual.
            secret.CurrentValue = secret.OriginalValue;
            secret.IsModified = false;
        }
    }
}
