namespace Lab.Desktop.Domain.Features.Account.Primitives;

/// <summary>Where the sign-in session stands: none, one in progress, one confirmed, or one unconfirmed but still standing.</summary>
public enum AccountState
{
    /// <summary>
    /// SignedOut is the default state.
    /// </summary>
    SignedOut,
    SigningIn,
    SignedIn,
    SignedInOffline
}
