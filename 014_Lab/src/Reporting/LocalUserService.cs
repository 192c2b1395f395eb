/*
 * Keeps an in-memory snapshot of local users and roles and routes every change through a
 * repository obtained from a fresh DI scope. Each public change works on a detached copy of a
 * cached entry, checks its rules and hands a repository call to PersistCoreAsync. That call runs
 * inside the station mutation boundary, then reloads both lists from the same repository and
 * raises Changed. InitializeAsync must run first, because lookups read only the cached lists,
 * which start empty. MarkLastAccessAsync is the one write that skips the boundary and the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Reporting;

/// <summary>
///     Anwendungsdienst über dem LocalUserRepository mit AppState-Abgleich: Benutzer und Rollen
///     werden aus dem Repository gelesen, Änderungen laufen serialisiert über den
///     StationMutationBoundary und lösen danach das Ereignis <see cref="Changed" /> aus.
/// </summary>
internal sealed class LocalUserService : ILocalUserService
{
    /// <summary>
    /// Scopes are created per operation, so each repository instance lives only as long as one
    /// call.
    /// </summary>
    private readonly IServiceScopeFactory scopeFactory;
    private readonly IStationMutationBoundary stationMutations;

    /// <summary>
    /// Both lists are replaced wholesale after each write, never edited in place, so callers
    /// holding an older list keep a stable snapshot.
    /// </summary>
    private IReadOnlyList<LocalUser> users = [];
    private IReadOnlyList<LocalRole> roles = [];

    public LocalUserService(IServiceScopeFactory scopeFactory, IStationMutationBoundary stationMutations)
    {
        this.scopeFactory = scopeFactory;
        this.stationMutations = stationMutations;
    }

    public IReadOnlyList<LocalUser> Users => this.users;

    public IReadOnlyList<LocalRole> Roles => this.roles;

    public event EventHandler? Changed;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Seeding runs before the first refresh, so the initial lists already include whatever
        // EnsureSeedAsync writes.
        await using var scope = this.scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<ILocalUserRepository>();
        await repository.EnsureSeedAsync(cancellationToken);
        await this.RefreshCoreAsync(repository, cancellationToken);
    }

    private static LocalUserException Refusal(LocalUserRefusalReason reason, params object[] arguments) =>
        new(LocalUserRefusal.For(reason, arguments));

    public LocalRole? FindRole(Guid roleId) => this.roles.FirstOrDefault(role => role.Id == roleId);

    public LocalUser? FindMaster() => this.users.FirstOrDefault(user => user.IsMaster);

    public async Task<LocalUser> SaveUserAsync(
        Guid? id,
        string displayName,
        Guid roleId,
        CancellationToken cancellationToken = default)
    {
        // A blank or whitespace name becomes "User" instead of being rejected.
        var trimmedName = string.IsNullOrWhiteSpace(displayName) ? "User" : displayName.Trim();
        // An id that is given but not cached yields a brand-new user stored under that id, not an
        // error.
        var existing = id is { } userId ? this.users.FirstOrDefault(user => user.Id == userId) : null;
        var user = existing?.CreateDetachedCopy() ?? new LocalUser();
        var userIdResult = id ?? Guid.NewGuid();
        user.Id = userIdResult;
        user.DisplayName = trimmedName;
        // The master always keeps the admin role and its roleId argument is ignored; other users
        // must get a role that is cached and not anonymous.
        user.RoleId = user.IsMaster ? FactoryRoles.AdminRoleId : this.ValidateAssignableRole(roleId);
        await this.PersistCoreAsync(repository => repository.SaveUserAsync(user, cancellationToken), cancellationToken);
        // Returns the instance reloaded into the cache, not the copy that was saved.
        return this.users.First(u => u.Id == userIdResult);
    }

    private Guid ValidateAssignableRole(Guid roleId)
    {
        var role = this.FindRole(roleId) ?? throw Refusal(LocalUserRefusalReason.RoleNotOnStation);
        if (role.Kind == LocalRoleKind.Anonymous) throw Refusal(LocalUserRefusalReason.AnonymousRoleNotAssignable);
        return roleId;
    }

    public Task SetUserPinAsync(Guid userId, string pin, CancellationToken cancellationToken = default)
    {
        // The PIN check runs before the user lookup and before any write.
        LocalPinRules.Require(pin);
        return this.ApplyUserCredentialAsync(userId, pin, cancellationToken);
    }

    public Task ClearUserPinAsync(Guid userId, CancellationToken cancellationToken = default) =>
        this.ApplyUserCredentialAsync(userId, null, cancellationToken);

    private async Task ApplyUserCredentialAsync(Guid userId, string? pin, CancellationToken cancellationToken)
    {
        var user = this.users.FirstOrDefault(existing => existing.Id == userId) ?? throw Refusal(LocalUserRefusalReason.UserNotFound);
        var copy = user.CreateDetachedCopy();
        // A null PIN clears both hash and salt together, so the user is left with no stored PIN.
        if (pin is null)
        {
            copy.PinHash = null;
            copy.PinSalt = null;
        }
        else
        {
            (copy.PinHash, copy.PinSalt) = SecretHasher.Hash(pin);
        }
        await this.PersistCoreAsync(repository => repository.SaveUserAsync(copy, cancellationToken), cancellationToken);
    }

    public async Task DeleteUserAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var user = this.users.FirstOrDefault(existing => existing.Id == userId);
        // Deleting an unknown id is a silent no-op; the master is refused rather than skipped.
        if (user is null) return;
        if (user.IsMaster) throw Refusal(LocalUserRefusalReason.MasterCannotBeDeleted);
        await this.PersistCoreAsync(repository => repository.DeleteUserAsync(userId, cancellationToken), cancellationToken);
    }

    public async Task<LocalRole> SaveRoleAsync(
        Guid? id,
        string name,
        LocalPermission permissions,
        string? description = null,
        CancellationToken cancellationToken = default)
    {
        var existing = id is { } roleId ? this.roles.FirstOrDefault(role => role.Id == roleId) : null;
        // Without a cached match, including when id is null, the role is Custom.
        var kind = existing?.Kind ?? LocalRoleKind.Custom;
        // Admin roles always get the full AdminMask; every other kind loses UsersManage before
        // normalization, e.g. a Custom role sent with UsersManage is saved without it.
        var normalizedPermissions = kind == LocalRoleKind.Admin
            ? LocalPermissionRules.AdminMask
            : LocalPermissionRules.Normalize(permissions & ~LocalPermission.UsersManage);
        // The name keeps the stored value for kinds that cannot be renamed; otherwise a blank name
        // falls back to the stored name, or "Role" for a new one. A null description keeps the
        // stored text, while an empty string clears it.
        var role = new LocalRole
        {
            Id = id ?? Guid.NewGuid(),
            Kind = kind,
            Permissions = normalizedPermissions,
            Name = existing is not null && !LocalPermissionRules.IsRenamable(kind)
                ? existing.Name
                : !string.IsNullOrWhiteSpace(name) ? name.Trim() : existing?.Name ?? "Role",
            Description = (description ?? existing?.Description ?? string.Empty).Trim()
        };
        await this.PersistCoreAsync(repository => repository.SaveRoleAsync(role, cancellationToken), cancellationToken);
        return this.roles.First(r => r.Id == role.Id);
    }

    public async Task DeleteRoleAsync(Guid roleId, CancellationToken cancellationToken = default)
    {
        var role = this.roles.FirstOrDefault(existing => existing.Id == roleId);
        if (role is null) return;
        // The built-in check comes first, so a built-in role in use reports that reason, not the
        // assignment one.
        if (!LocalPermissionRules.IsDeletable(role.Kind)) throw Refusal(LocalUserRefusalReason.BuiltInRoleCannotBeDeleted);
        if (this.users.Any(user => user.RoleId == roleId)) throw Refusal(LocalUserRefusalReason.RoleAssignedToUsers);
        await this.PersistCoreAsync(repository => repository.DeleteRoleAsync(roleId, cancellationToken), cancellationToken);
    }

    public async Task<LocalUser> EnsureMasterAdminAsync(string? displayName, CancellationToken cancellationToken = default)
    {
        var existing = this.FindMaster();
        // Idempotent: an existing master is returned unchanged and displayName is ignored.
        if (existing is not null) return existing;
        var master = new LocalUser
        {
            Id = Guid.NewGuid(),
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? "Administrator" : displayName.Trim(),
            RoleId = FactoryRoles.AdminRoleId,
            IsMaster = true
        };
        await this.PersistCoreAsync(repository => repository.SaveUserAsync(master, cancellationToken), cancellationToken);
        return this.users.First(u => u.Id == master.Id);
    }

    public Task<string> SetMasterPinAsync(string pin, CancellationToken cancellationToken = default)
    {
        LocalPinRules.Require(pin);
        // Every PIN change also rotates the recovery key, and the returned plain key is the only
        // copy, since just its hash is stored.
        return this.SetPinAndIssueAsync(pin, cancellationToken);
    }

    public async Task SealMasterAsync(CancellationToken cancellationToken = default)
    {
        // The generated credential skips LocalPinRules and is not returned, and the rotated
        // recovery key is dropped here.
        await this.SetPinAndIssueAsync(SecretHasher.GenerateSealedCredential(), cancellationToken);
    }

    private async Task<string> SetPinAndIssueAsync(string pin, CancellationToken cancellationToken)
    {
        var master = this.FindMaster() ?? throw Refusal(LocalUserRefusalReason.NoMasterAdministrator);
        var rotatedKey = SecretHasher.GenerateRecoveryKey();
        var copy = master.CreateDetachedCopy();
        (copy.PinHash, copy.PinSalt) = SecretHasher.Hash(pin);
        (copy.RecoveryKeyHash, copy.RecoveryKeySalt) = SecretHasher.Hash(rotatedKey);
        await this.PersistCoreAsync(repository => repository.SaveUserAsync(copy, cancellationToken), cancellationToken);
        return rotatedKey;
    }

    public async Task<string?> ResetMasterPinWithRecoveryKeyAsync(string recoveryKey, string newPin, CancellationToken cancellationToken = default)
    {
        var master = this.FindMaster();
        if (master is null) return null;
        // Null is treated as empty and the key is trimmed and uppercased before verifying, so "
        // abc " is checked as "ABC".
        var candidate = (recoveryKey ?? string.Empty).Trim().ToUpperInvariant();
        // Both a missing master and a wrong key give null rather than throwing, so the caller
        // cannot tell them apart.
        if (!SecretHasher.Verify(candidate, master.RecoveryKeyHash, master.RecoveryKeySalt)) return null;
        // The new PIN is checked only after the key verifies, and the result is the next recovery
        // key.
        return await this.SetMasterPinAsync(newPin, cancellationToken);
    }

    public async Task MarkLastAccessAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var existing = this.users.FirstOrDefault(u => u.Id == userId);
        if (existing is null) return;
        var copy = existing.CreateDetachedCopy();
        // Local wall-clock time with its offset is stored.
        copy.LastAccessAt = DateTimeOffset.Now;
        await using var scope = this.scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<ILocalUserRepository>();
        // Written directly, outside the mutation boundary, and Changed is not raised.
        await repository.SaveUserAsync(copy, cancellationToken);
        // Only users are reloaded; the roles list stays as it was.
        this.users = await repository.GetUsersAsync(cancellationToken);
    }

    /// <summary>
    /// Mutationspfad: serialisiert über den StationMutationBoundary.
    /// </summary>
    private async Task PersistCoreAsync(Func<ILocalUserRepository, Task> mutation, CancellationToken cancellationToken) =>
        await this.stationMutations.RunStationMutationAsync(
            () => this.RunScopedMutationAsync(mutation, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Eigener Bereich des ILocalUserRepository, danach AppState-Abgleich und Ereignis.
    /// </summary>
    private async Task RunScopedMutationAsync(Func<ILocalUserRepository, Task> mutation, CancellationToken cancellationToken)
    {
        // Runs inside the boundary, so the write, the reload and the event for one change are not
        // interleaved with another change.
        await using var scope = this.scopeFactory.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<ILocalUserRepository>();
        await mutation(repository);
        // The reload reuses the repository that just wrote, within the same scope. If the mutation
        // throws, no reload and no event follow.
        await this.RefreshCoreAsync(repository, cancellationToken);
        // Raised after the lists are replaced, so handlers see the new state.
        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// AppState-Abgleich: den Repository-Bestand einlesen.
    /// </summary>
    private async Task RefreshCoreAsync(ILocalUserRepository repository, CancellationToken cancellationToken)
    {
        // Roles load before users, and each assignment lands as soon as its read completes.
        this.roles = await repository.GetRolesAsync(cancellationToken);
        this.users = await repository.GetUsersAsync(cancellationToken);
    }
}
