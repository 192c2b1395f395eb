using Microsoft.Extensions.DependencyInjection;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.StationDevices;
using Lab.Desktop.Domain.Features.StationDevices.Abstractions;
using Lab.Desktop.Domain.Features.StationDevices.Primitives;
using Lab.Desktop.Domain.Repository;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Admission;

/// <summary>The station's known client devices and their pairing.</summary>
internal sealed class StationDeviceService : IStationDeviceService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStationMutationBoundary _stationMutations;
    private readonly ILocalUserService _users;
    private readonly TimeProvider _clock;
    private readonly ConcurrentDictionary<string, PendingEnrollment> _tickets = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced as a whole list and never edited in place, so readers always see one complete
    /// snapshot.
    /// </summary>
    private IReadOnlyList<StationDevice> _cache = [];

    /// <summary>Wires the service.</summary>
    public StationDeviceService(IServiceScopeFactory scopeFactory, IStationMutationBoundary stationMutations, ILocalUserService users, TimeProvider? clock = null)
    {
        _scopeFactory = scopeFactory;
        _stationMutations = stationMutations;
        _users = users;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The paired devices.</summary>
    public IReadOnlyList<StationDevice> Devices => _cache;

    public event EventHandler? Changed;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Each load and each mutation uses its own scope, so the repository lives only as long as
        // that call.
        await using var scope = _scopeFactory.CreateAsyncScope();
        _cache = await scope.ServiceProvider.GetRequiredService<IStationDeviceRepository>().GetAllAsync(cancellationToken);
    }

    /// <summary>The device with the given ID, if it is still paired.</summary>
    public StationDevice? Find(Guid id) => _cache.FirstOrDefault(device => device.Id == id);

    /// <summary>The paired device that presented the given key, if any.</summary>
    public StationDevice? FindByKey(string key)
    {
        if (!StationDeviceKey.IsWellFormed(key)) return null;
        StationDevice? found = null;
        foreach (var device in _cache)
            if (StationDeviceKey.Matches(key, device.KeyHash) && found is null) found = device;
        return found;
    }

    /// <summary>
    /// A one-time pairing ticket for the given device. It is redeemable once from the given address, and
    /// expires after the enrollment lifetime whether or not anyone redeems it.
    /// </summary>
    public string BeginEnrollment(Guid deviceId, string? name, string? address)
    {
        // Expired, unredeemed tickets are dropped here, so they do not pile up while pairings keep
        // starting.
        Sweep();
        // 16 random bytes give a 32-character hex ticket, and tickets are matched by exact ordinal
        // comparison.
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The expiry is fixed at issue time, for example issue time plus the enrollment lifetime,
        // and redeeming does not extend it.
        _tickets[ticket] = new PendingEnrollment(deviceId, name, address, _clock.GetUtcNow() + StationDeviceRules.EnrollmentLifetime);
        return ticket;
    }

    /// <summary>
    /// Redeems a pairing ticket: pairs the device under its reserved ID, stores it, and returns its key and
    /// ID. Null when the ticket is unknown, spent, expired, or redeemed from another address.
    /// </summary>
    public async Task<StationDeviceEnrollment?> RedeemEnrollmentAsync(string? ticket, string? address, CancellationToken cancellationToken = default)
    {
        // The ticket is removed before the expiry and address checks, so a failed attempt still
        // spends it and it cannot be retried.
        if (string.IsNullOrEmpty(ticket) || !_tickets.TryRemove(ticket, out var reservation)) return null;
        // A ticket redeemed at the exact expiry instant is still accepted; only a later redemption
        // is refused.
        if (reservation.Expires < _clock.GetUtcNow()) return null;
        // Addresses compare case-insensitively, and a ticket issued with no address can only be
        // redeemed with no address.
        if (!string.Equals(reservation.Address, address, StringComparison.OrdinalIgnoreCase)) return null;
        var (key, hash) = StationDeviceKey.Create();
        var device = new StationDevice
        {
            Id = reservation.DeviceId,
            Name = StationDeviceRules.NormalizeName(reservation.Name, reservation.Name),
            KeyHash = hash,
            CreatedAt = _clock.GetUtcNow(),
        };
        await StoreAsync(repository => repository.SaveAsync(device, cancellationToken), cancellationToken);
        // Returns the device as reloaded into the cache, falling back to the local instance only
        // if the reload no longer holds it.
        return new StationDeviceEnrollment(Find(device.Id) ?? device, key);
    }

    /// <summary>Stores a revision of a paired device after checking its settings.</summary>
    public async Task<StationDevice> SaveAsync(StationDevice draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var current = Find(draft.Id) ?? throw new StationDeviceException(StationDeviceRefusalReason.DeviceNotFound);
        var saved = draft.CreateDetachedCopy();
        // the station decides what name is saved; a rejected one falls back to the current name
        saved.Name = StationDeviceRules.NormalizeName(draft.Name, current.Name);
        // the key and the pairing time are not editable; both are carried over from the stored device
        saved.KeyHash = current.KeyHash;
        saved.CreatedAt = current.CreatedAt;
        // A locked device must name a start screen.
        if (saved.Locked && saved.StartScreenId is not { } startScreenId)
            throw new StationDeviceException(StationDeviceRefusalReason.LockNeedsStartScreen);
        if (saved.IdleMinutes is { } idleMinutes && !StationDeviceRules.IsIdleMinutes(idleMinutes))
            throw new StationDeviceException(StationDeviceRefusalReason.IdleMinutesOutOfRange);
        // Eligibility is checked only when the fixed user changes, so keeping the same fixed user
        // passes even if that user is no longer eligible.
        if (saved.FixedUserId is { } fixedUserId && fixedUserId != current.FixedUserId)
        {
            // only a user that may still sign in can be put behind a device; one removed or disabled
            // in the meantime fails here
            var user = _users.Users.FirstOrDefault(user => user.Id == fixedUserId);
            if (!StationDeviceAccess.IsEligibleFixedUser(user, _users.FindRole))
                throw new StationDeviceException(StationDeviceRefusalReason.FixedUserNotEligible);
        }
        await StoreAsync(repository => repository.SaveAsync(saved, cancellationToken), cancellationToken);
        return Find(saved.Id) ?? saved;
    }

    /// <summary>Forgets a device, idempotent. The next pairing is a new identity and a new key.</summary>
    public async Task ForgetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Forgetting an unknown or already forgotten device does nothing and raises no change.
        if (Find(id) is null) return;
        await StoreAsync(repository => repository.DeleteAsync(id, cancellationToken), cancellationToken);
    }

    /// <summary>The one serialized path a device mutation takes: in, change memory and disk, out.</summary>
    private Task StoreAsync(Func<IStationDeviceRepository, Task> mutate, CancellationToken cancellationToken)
        => _stationMutations.RunStationMutationAsync(() => RunMutationAsync(mutate, cancellationToken), cancellationToken);

    private async Task RunMutationAsync(Func<IStationDeviceRepository, Task> mutate, CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IStationDeviceRepository>();
        await mutate(repository);
        // The cache is reloaded from the repository after every change, so memory holds what was
        // stored rather than the caller's copy.
        _cache = await repository.GetAllAsync(cancellationToken);
        // Listeners are raised inside the serialized mutation, after the cache has been replaced.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Drops the tickets that expired unredeemed.</summary>
    private void Sweep()
    {
        var now = _clock.GetUtcNow();
        // Removing entries while enumerating is allowed on a concurrent dictionary.
        foreach (var (ticket, reservation) in _tickets)
            if (reservation.Expires < now) _tickets.TryRemove(ticket, out _);
    }

    /// <summary>A pending pairing: the identity it reserves and the connection that may redeem it.</summary>
    private sealed record PendingEnrollment(Guid DeviceId, string? Name, string? Address, DateTimeOffset Expires);
}
