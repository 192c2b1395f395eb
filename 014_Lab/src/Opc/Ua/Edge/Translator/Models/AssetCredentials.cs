using System.Text;

namespace Opc.Ua.Edge.Translator.Models;

/// <summary>
/// What an asset expects the consumer to present: a basic username and password, a bearer token and a
/// pre-shared key. Only the material is held here.
/// </summary>
public sealed record AssetCredentials(string Username, string Password, string BearerToken, string? PreSharedKey = null)
{
    /// <summary>True when there is a username for basic authentication.</summary>
    public bool HasBasic => !string.IsNullOrWhiteSpace(Username);

    /// <summary>True when there is a bearer token.</summary>
    public bool HasBearer => !string.IsNullOrEmpty(BearerToken);

    /// <summary>
    /// What the asset's refusal might say of these credentials: each secret in the text is replaced with the same
    /// short marker however often it occurs, and any secret that still remains afterwards is removed.
    /// </summary>
    public string Redact(string text)
    {
        // A null text is treated as empty, so the result is never null.
        var redacted = text ?? string.Empty;
        // The basic header carries the Base64 of "username:password", which never shows the
        // password verbatim, so that encoded form is matched as a secret of its own.
        var basic = HasBasic ? Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Username}:{Password}")) : null;
        // Longest first, so a secret that contains a shorter one is replaced whole rather than
        // left partly visible; blanks and duplicates are dropped.
        var secrets = new[] { Password, BearerToken, PreSharedKey, basic }
            .Where(secret => !string.IsNullOrEmpty(secret))
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(secret => secret!.Length)
            .ToArray();
        foreach (var secret in secrets)
            redacted = redacted.Replace(secret!, "[REDACTED]", StringComparison.Ordinal);
        // Removing a secret can join its neighbours into a new occurrence, so removal repeats
        // until none remain; each pass shortens the text, so the loop ends.
        while (secrets.Any(secret => redacted.Contains(secret!, StringComparison.Ordinal)))
            foreach (var secret in secrets)
                redacted = redacted.Replace(secret!, string.Empty, StringComparison.Ordinal);
        return redacted;
    }

    /// <summary>
    /// The usual rendering hides nothing, so it states whether material is present rather than showing it.
    /// </summary>
    public override string ToString() =>
        $"AssetCredentials {{ HasUsername = {!string.IsNullOrWhiteSpace(Username)}, " +
        $"HasPassword = {!string.IsNullOrEmpty(Password)}, HasBearerToken = {HasBearer}, " +
        $"HasPreSharedKey = {!string.IsNullOrEmpty(PreSharedKey)} }}";
}
