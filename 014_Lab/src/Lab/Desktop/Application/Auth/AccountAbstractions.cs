using Lab.Desktop.Domain.Features.Account.Primitives;
using Lab.Desktop.Domain.Features.Licensing;

namespace Lab.Desktop.Domain.Features.Account.Abstractions;

/// <summary>The station's account session: sign-in, the profile and subscription, and the licence that came with them.</summary>
public interface IAccountService
{
    AccountState State { get; }
    AccountProfile? Profile { get; }
    AccountSubscription? Subscription { get; }
    SignedStationLicense? StationLicense { get; }
    string? LastError { get; }

    /// <summary>Whether the session lives on this station only, with no account behind it.</summary>
    bool IsLocalSession { get; }

    /// <summary>Whether calls to the account can carry a valid access token now.</summary>
    bool CanAuthenticateCalls { get; }

    event EventHandler? Changed;

    Task RestoreAsync(CancellationToken cancellationToken = default);
    Task<bool> SignInAsync(CancellationToken cancellationToken = default);
    void CancelSignIn();
    Task SignOutAsync(CancellationToken cancellationToken = default);
    Task RefreshSubscriptionAsync(CancellationToken cancellationToken = default);
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}

/// <summary>Keeps the account session's tokens, and the station licence retained outside a session, between starts.</summary>
public interface IAccountTokenStore
{
    AccountTokens? Load();

    /// <summary>False when the tokens could not be kept.</summary>
    bool Save(AccountTokens tokens);

    void Clear();

    SignedStationLicense? LoadRetainedLicense();

    void SaveRetainedLicense(SignedStationLicense license);

    void ClearRetainedLicense();
}
