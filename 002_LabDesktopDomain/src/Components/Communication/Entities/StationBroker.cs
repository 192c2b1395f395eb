using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// The "This station" broker setting: whether this machine hosts an
/// embedded MQTT broker and how it listens and admits clients. A singleton
/// row with a fixed Id.
/// </summary>
public sealed class StationBroker
{
    /// <summary>The host this station's entries point at: loopback.</summary>
    public const string ThisStationHost = "127.0.0.1";

    public const int DefaultPort = 1883;
    public const int MinimumPort = 1;
    public const int MaximumPort = 65535;

    /// <summary>The broker's client ceiling.</summary>
    public const int MaximumClients = 100;

    /// <summary>The longest storable username.</summary>
    public const int MaximumUsernameLength = 128;

    /// <summary>The longest storable password.</summary>
    public const int MaximumPasswordLength = 128;

    /// <summary>The singleton row's identity.</summary>
    public static readonly Guid SingletonId =
        new("4d717474-4272-6f6b-6572-000000000001");

    /// <summary>The identity of the broker entry that points at this station.</summary>
    public static readonly Guid ThisStationEntryId =
        new("4d717474-4272-6f6b-6572-000000000002");

    /// <summary>
    /// Every instance defaults to the singleton Id, so saving always targets the single row.
    /// </summary>
    public Guid Id { get; set; } = SingletonId;

    /// <summary>
    /// Whether this station hosts the broker.
    /// </summary>
    public bool Enabled { get; set; }

    public int Port { get; set; } = DefaultPort;

    /// <summary>
    /// The admission mode: <see cref="StationBrokerAuthMode.Anonymous"/>
    /// or <see cref="StationBrokerAuthMode.UsernamePassword"/>.
    /// </summary>
    public StationBrokerAuthMode AuthMode { get; set; }

    /// <summary>The credential's username; null or blank (both after
    /// normalization to null) means not configured.</summary>
    public string? Username { get; set; }

    /// <summary>The credential's password; null or empty means not
    /// configured.</summary>
    public string? Password { get; set; }

    /// <summary>Whether the offered credentials admit their holder: always
    /// true in <see cref="StationBrokerAuthMode.Anonymous"/>; in username/password
    /// mode both values must match the configured credentials exactly — and
    /// never when either is unconfigured (an unusable configuration admits
    /// no one). Comparison is ordinal over the UTF-8 bytes.</summary>
    public bool Admits(string? username, string? password)
    {
        if (AuthMode == StationBrokerAuthMode.Anonymous)
            return true;

        // If either credential is unconfigured, everyone is refused, whatever they offer.
        if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
            return false;

        // The non-short-circuit & runs both comparisons every time, so the time taken does not
        // show which value mismatched.
        return SameText(username, Username)
            & SameText(password, Password);
    }

    /// <summary>
    /// Refuses a configuration the store cannot hold: a port outside
    /// [MinimumPort, MaximumPort], or a credential too long to store.
    /// Null when the configuration is storable; callers throw.
    /// </summary>
    public StationBrokerRefusal? CheckStorable()
    {
        // Checks run in a fixed order: port, then username, then password. Only the first refusal
        // is returned.
        if (Port is < MinimumPort or > MaximumPort)
            return StationBrokerRefusal.For(
                StationBrokerRefusalReason.PortOutOfRange,
                MinimumPort, MaximumPort);

        // Length counts UTF-16 characters, not UTF-8 bytes.
        if (Username?.Length > MaximumUsernameLength)
            return StationBrokerRefusal.For(
                StationBrokerRefusalReason.UsernameTooLong,
                MaximumUsernameLength);

        if (Password?.Length > MaximumPasswordLength)
            return StationBrokerRefusal.For(
                StationBrokerRefusalReason.PasswordTooLong,
                MaximumPasswordLength);

        return null;
    }

    /// <summary>
    /// One sign-in's credential check: a username/password station with a
    /// missing credential refuses the sign-in. When the mode just changed it
    /// asks to configure credentials; otherwise it asks for the password, or
    /// for the username when that one is missing.
    /// Null in the None mode or when both credentials are configured.
    /// </summary>
    /// <param name="modeChanged">Whether the mode was just changed to
    /// Username &amp; Password.</param>
    public StationBrokerRefusal? CheckSignIn(bool modeChanged)
    {
        if (AuthMode != StationBrokerAuthMode.UsernamePassword)
            return null;

        bool usernameConfigured = !string.IsNullOrEmpty(Username);
        bool passwordConfigured = !string.IsNullOrEmpty(Password);

        if (usernameConfigured && passwordConfigured)
            return null;

        // Credentials are missing and the mode was just switched, so the user is asked to
        // configure both.
        if (modeChanged)
            return StationBrokerRefusal.For(
                StationBrokerRefusalReason.CredentialsRequired);

        // When the mode was not just switched, a missing username takes priority; the password is
        // asked for only when the username is present.
        return StationBrokerRefusal.For(usernameConfigured
            ? StationBrokerRefusalReason.PasswordRequired
            : StationBrokerRefusalReason.UsernameRequired);
    }

    /// <summary>Blank credentials become null (not configured); the
    /// username is trimmed.</summary>
    public void Normalize()
    {
        // Only the username is trimmed. A whitespace-only password is kept as it is, and only an
        // empty password becomes null.
        Username = string.IsNullOrWhiteSpace(Username) ? null : Username.Trim();
        Password = string.IsNullOrEmpty(Password) ? null : Password;
    }

    private static bool SameText(string? offered, string expected)
    {
        // A null offer compares as empty text. Because the expected value is non-empty here, a
        // null offer never matches. FixedTimeEquals returns false for arrays of different lengths.
        byte[] given = System.Text.Encoding.UTF8.GetBytes(offered ?? string.Empty);
        byte[] wanted = System.Text.Encoding.UTF8.GetBytes(expected);
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            given, wanted);
    }

    public static Task<StationBroker> LoadAsync(
        IStationBrokerRepository repository,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);

        return repository.GetAsync(cancellationToken);
    }

    public Task SaveAsync(
        IStationBrokerRepository repository,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);

        return repository.SaveAsync(this, cancellationToken);
    }

    public StationBroker CreateDetachedCopy() => new()
    {
        Id = Id,
        Enabled = Enabled,
        Port = Port,
        AuthMode = AuthMode,
        Username = Username,
        Password = Password,
    };

    /// <summary>
    /// The broker entry this setting builds: given the name, enabled,
    /// with the <see cref="ThisStationEntryId"/> identity, and pointed at
    /// this station — loopback, the configured port, no TLS, the
    /// configured credential.
    /// </summary>
    public MqttBroker NewThisStationEntry(string name)
    {
        MqttBroker entry = new()
        {
            Id = ThisStationEntryId,
            Name = name,
            Enabled = true,
        };

        // The change flag is not needed for a brand-new entry.
        _ = ApplyTo(entry);
        return entry;
    }

    /// <summary>
    /// Re-points an entry at this station: loopback, the configured port,
    /// no TLS, the configured credential — and nothing else. Identity (Id,
    /// Name, Enabled) passes through untouched. True when anything changed.
    /// </summary>
    public bool ApplyTo(MqttBroker entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Outside username/password mode the entry's credentials are cleared to null, not left as
        // they were.
        bool useCredential = AuthMode == StationBrokerAuthMode.UsernamePassword;
        string? username = useCredential ? Username : null;
        string? password = useCredential ? Password : null;
        // The change flag is computed before the assignments below, so it compares against the
        // entry's previous values.
        bool changed = !string.Equals(entry.Host, ThisStationHost, StringComparison.Ordinal)
            || entry.Port != Port || entry.UseTls
            || !string.Equals(entry.Username, username, StringComparison.Ordinal)
            || !string.Equals(entry.Password, password, StringComparison.Ordinal);
        entry.Host = ThisStationHost;
        entry.Port = Port;
        entry.UseTls = false;
        entry.Username = username;
        entry.Password = password;
        return changed;
    }
}
