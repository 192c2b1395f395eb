using Lab.Desktop.Domain.Features.Account;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Account.Primitives;
using Lab.Desktop.Domain.Features.Licensing;

namespace Lab.Desktop.Application.Services.Demo;

/// <summary>
/// The account session of the demo profile: it lives on this station only and never reaches the
/// network. Signing in gives a local demo profile whose subscription registers no station, so the
/// station stays unlicensed (<see cref="Licensing.LicenseService"/> reads it by its type); it
/// holds no station licence and no token.
/// </summary>
public sealed class DemoAccountSession : IAccountService
{
    private readonly object _gate = new();

    public AccountState State { get; private set; } = AccountState.SignedOut;

    public AccountProfile? Profile { get; private set; }

    public AccountSubscription? Subscription { get; private set; }

    /// <summary>A demo session carries no station licence.</summary>
    public SignedStationLicense? StationLicense => null;

    public string? LastError => null;

    public bool IsLocalSession => true;

    /// <summary>There is no account behind the session, so no call can carry a token.</summary>
    public bool CanAuthenticateCalls => false;

    public event EventHandler? Changed;

    /// <summary>Nothing is kept between starts: the demo starts signed out.</summary>
    public Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public Task<bool> SignInAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            State = AccountState.SignedIn;
            Profile = new AccountProfile { Subject = "demo", Name = "Demo" };
            Subscription = new AccountSubscription { RetrievedAt = DateTimeOffset.UtcNow };
        }
        OnChanged();
        return Task.FromResult(true);
    }

    /// <summary>A local sign-in finishes at once; there is nothing to cancel.</summary>
    public void CancelSignIn()
    {
    }

    public Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            State = AccountState.SignedOut;
            Profile = null;
            Subscription = null;
        }
        OnChanged();
        return Task.CompletedTask;
    }

    /// <summary>The subscription is the local one; refreshing restamps it.</summary>
    public Task RefreshSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (Subscription is null) return Task.CompletedTask;
            Subscription = new AccountSubscription { RetrievedAt = DateTimeOffset.UtcNow };
        }
        OnChanged();
        return Task.CompletedTask;
    }

    public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<string?>(null);

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
