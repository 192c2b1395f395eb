using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Reporting;

/// <summary>
/// The desktop's own signed-in local account. Until someone signs in, and after sign-out, the
/// station works as "Not signed in" under the Anonymous role. A removed account, or a changed
/// role, takes effect at once because the account is looked up by id on every read.
/// </summary>
internal sealed class LocalUserSession : ILocalUserSession, IDisposable
{
    private readonly ILocalUserService _users;
    private readonly LocalUser _anonymous = new()
    {
        Id = Guid.Empty,
        RoleId = FactoryRoles.AnonymousRoleId,
        DisplayName = FactoryRoles.AnonymousName,
    };

    private Guid? _userId;

    public LocalUserSession(ILocalUserService users)
    {
        _users = users;
        _users.Changed += OnUsersChanged;
    }

    /// <inheritdoc />
    public LocalUser CurrentUser =>
        _userId is { } id && _users.Users.FirstOrDefault(user => user.Id == id) is { } user ? user : _anonymous;

    /// <inheritdoc />
    public LocalPermission EffectivePermissions => LocalPermissionRules.PermissionsOf(_users.FindRole(CurrentUser.RoleId));

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public bool Can(LocalPermission permission) => (EffectivePermissions & permission) == permission;

    /// <inheritdoc />
    public async Task<bool> SignInAsync(Guid userId, string? pin, CancellationToken cancellationToken = default)
    {
        var user = _users.Users.FirstOrDefault(candidate => candidate.Id == userId);
        // An account without a PIN signs in as is; one with a PIN needs it.
        if (user is null || (user.HasPin && !SecretHasher.Verify(pin ?? string.Empty, user.PinHash, user.PinSalt)))
        {
            AppLog.For(LogSource.App, "Users").Warning("Sign-in on the station was refused for {Account}", user?.DisplayName ?? "an unknown account");
            return false;
        }

        _userId = user.Id;
        await _users.MarkLastAccessAsync(user.Id, cancellationToken).ConfigureAwait(false);
        AppLog.For(LogSource.App, "Users").Information("{Account} signed in on the station", user.DisplayName);
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <inheritdoc />
    public Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        if (_userId is null)
            return Task.CompletedTask;

        var name = CurrentUser.DisplayName;
        _userId = null;
        AppLog.For(LogSource.App, "Users").Information("{Account} signed out of the station", name);
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    private void OnUsersChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose() => _users.Changed -= OnUsersChanged;
}
