/*
 * Manages station-local users and roles. Users and Roles hold the current lists, Changed signals
 * edits, and async methods save and delete users and roles and set or clear PINs. The master user
 * has its own calls: EnsureMasterAdminAsync, SetMasterPinAsync, SealMasterAsync and a recovery-key
 * reset. FindMaster may return null, but FindRole may not.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Domain.Features.LocalUsers.Abstractions;

public interface ILocalUserService
{
    System.Collections.Generic.IReadOnlyList<LocalUser> Users { get; }

    System.Collections.Generic.IReadOnlyList<LocalRole> Roles { get; }

    event System.EventHandler? Changed;

    Task InitializeAsync(CancellationToken cancellationToken = default);

    LocalRole FindRole(Guid roleId);

    LocalUser? FindMaster();

    /// <summary>
    /// Takes a nullable id and returns the saved LocalUser; SaveRoleAsync has the same shape for
    /// roles.
    /// </summary>
    Task<LocalUser> SaveUserAsync(
        Guid? id, string displayName, Guid roleId,
        CancellationToken cancellationToken = default);

    Task SetUserPinAsync(Guid userId, string pin, CancellationToken cancellationToken = default);

    Task ClearUserPinAsync(Guid userId, CancellationToken cancellationToken = default);

    Task DeleteUserAsync(Guid userId, CancellationToken cancellationToken = default);

    Task<LocalRole> SaveRoleAsync(
        Guid? id, string name, LocalPermission permissions, string? description = null,
        CancellationToken cancellationToken = default);

    Task DeleteRoleAsync(Guid roleId, CancellationToken cancellationToken = default);

    Task<LocalUser> EnsureMasterAdminAsync(
        string displayName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike SetUserPinAsync, this call and the recovery-key reset return a string to the caller.
    /// </summary>
    Task<string> SetMasterPinAsync(
        string pin, CancellationToken cancellationToken = default);

    Task SealMasterAsync(CancellationToken cancellationToken = default);

    Task<string> ResetMasterPinWithRecoveryKeyAsync(
        string recoveryKey, string newPin, CancellationToken cancellationToken = default);

    Task MarkLastAccessAsync(Guid userId, CancellationToken cancellationToken = default);
}
