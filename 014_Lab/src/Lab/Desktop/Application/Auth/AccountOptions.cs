namespace Lab.Desktop.Application.Auth;

/// <summary>
/// Where the desktop signs in. Bound from configuration so the authority and
/// client are not compiled in.
/// </summary>
public sealed class AccountOptions
{
    /// <summary>
    /// These defaults apply only when configuration leaves a value unset.
    /// </summary>
    public string Authority { get; set; } = "https://localhost:7121";

    public string ClientId { get; set; } = "fentatia-desktop";

    /// <summary>
    /// What the sign-in requests. It must stay within the scopes the client is
    /// registered for.
    /// </summary>
    public string Scope { get; set; } = "openid profile email offline_access subscription.read";

    /// <summary>
    /// The executable that opens the sign-in page.
    /// </summary>
    public string? BrowserCommand { get; set; }

    /// <summary>
    /// Arguments passed to <see cref="BrowserCommand"/>.
    /// </summary>
    public string[] BrowserArguments { get; set; } = [];
}
