/*
 * Tracks who is signed in. CurrentUser is non-nullable, EffectivePermissions holds that user's
 * flags and Can tests a single flag. SignInAsync takes an optional PIN and reports success as a
 * bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Domain.Features.LocalUsers.Abstractions;

public interface ILocalUserSession
{
    LocalUser CurrentUser { get; }

    LocalPermission EffectivePermissions { get; }

    event System.EventHandler? Changed;

    bool Can(LocalPermission permission);

    Task<bool> SignInAsync(
        Guid userId, string? pin, CancellationToken cancellationToken = default);

    Task SignOutAsync(CancellationToken cancellationToken = default);
}
