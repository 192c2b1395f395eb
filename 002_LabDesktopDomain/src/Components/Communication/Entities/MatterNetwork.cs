/*
 * Holds one Matter network entry, either Wi-Fi or Thread, and checks it at two levels:
 * CheckStorable accepts partial entries, while CheckUsable, which backs IsUsableForPairing, is
 * stricter. Normalize clears the fields that do not belong to the current Kind. Each persistence
 * call delegates to the IConfigRepository it is given.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Domain.Components.Communication.Configuration;
namespace Lab.Desktop.Domain.Components.Communication.Entities;

public sealed class MatterNetwork
{
    /// <summary>
    /// This limit counts UTF-8 bytes, not characters. A 17-character name made of two-byte
    /// characters such as 'é' is 34 bytes, so it is refused.
    /// </summary>
    public const int MaximumWiFiNameBytes = 32;

    public const int MinimumWiFiPassphraseLength = 8;

    public const int MaximumWiFiPassphraseLength = 63;

    /// <summary>
    /// A password of exactly this length is treated as a raw key and must be all hex digits. Other
    /// lengths must fall between 8 and 63 and are treated as a passphrase.
    /// </summary>
    public const int WiFiRawKeyLength = 64;

    public MatterNetworkKind Kind { get; set; }

    public required string Name { get; set; }

    public string? WiFiPassword { get; set; }

    public string? ThreadOperationalDataset { get; set; }

    /// <summary>
    /// A null or empty name gives NameRequired, but a whitespace-only name passes this check.
    /// </summary>
    public static MatterNetworkRefusal? CheckWiFiName(string? ssid)
    {
        if (string.IsNullOrEmpty(ssid))
        {
            return MatterNetworkRefusal.For(MatterNetworkRefusalReason.NameRequired);
        }

        return Encoding.UTF8.GetByteCount(ssid) > MaximumWiFiNameBytes
            ? MatterNetworkRefusal.For(MatterNetworkRefusalReason.WiFiNameTooLong)
            : null;
    }

    /// <summary>
    /// A null or empty password passes. A 64-character value is checked only for hex digits, so a
    /// non-hex 64-character value gets the length refusal, not the character refusal. Any other
    /// value must be 8 to 63 characters long, each a printable ASCII character from space to tilde.
    /// </summary>
    public static MatterNetworkRefusal? CheckWiFiPassword(string? password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return null;
        }
        if (password.Length == WiFiRawKeyLength)
        {
            return password.All(char.IsAsciiHexDigit)
                ? null
                : MatterNetworkRefusal.For(MatterNetworkRefusalReason.WiFiPasswordLength);
        }

        if (password.Length is < MinimumWiFiPassphraseLength
            or > MaximumWiFiPassphraseLength)
        {
            return MatterNetworkRefusal.For(MatterNetworkRefusalReason.WiFiPasswordLength);
        }

        return password.All(character => character is >= ' ' and <= '~')
            ? null
            : MatterNetworkRefusal.For(MatterNetworkRefusalReason.WiFiPasswordCharacters);
    }

    /// <summary>
    /// A Wi-Fi entry with no name has only its password checked, and a Thread entry with no dataset
    /// passes. Any Kind outside the two handled values throws.
    /// </summary>
    public MatterNetworkRefusal? CheckStorable()
    {
        return Kind switch
        {
            MatterNetworkKind.WiFi =>
                string.IsNullOrEmpty(Name)
                    ? CheckWiFiPassword(WiFiPassword)
                    : CheckWiFiName(Name) ?? CheckWiFiPassword(WiFiPassword),
            MatterNetworkKind.Thread =>
                string.IsNullOrEmpty(ThreadOperationalDataset)
                    ? null
                    : Configuration.ThreadOperationalDatasetParser.Check(ThreadOperationalDataset),
            _ => throw new ArgumentOutOfRangeException(nameof(Kind), Kind, null)
        };
    }

    /// <summary>
    /// A blank name is refused first. For Wi-Fi, a null password passes but an empty string is
    /// refused as unreadable. For Thread, a null dataset is refused as missing and an empty one as
    /// unreadable.
    /// </summary>
    public MatterNetworkRefusal? CheckUsable()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            return MatterNetworkRefusal.For(MatterNetworkRefusalReason.NameRequired);
        }

        return Kind switch
        {
            MatterNetworkKind.WiFi =>
                CheckWiFiName(Name) ??
                    (WiFiPassword is { Length: 0 }
                        ? MatterNetworkRefusal.For(MatterNetworkRefusalReason.SecretUnreadable)
                        : CheckWiFiPassword(WiFiPassword)),
            MatterNetworkKind.Thread =>
                ThreadOperationalDataset is null
                    ? MatterNetworkRefusal.For(MatterNetworkRefusalReason.ThreadDatasetRequired)
                    : ThreadOperationalDataset.Length == 0
                        ? MatterNetworkRefusal.For(MatterNetworkRefusalReason.SecretUnreadable)
                        : Configuration.ThreadOperationalDatasetParser.Check(
                            ThreadOperationalDataset),
            _ => throw new ArgumentOutOfRangeException(nameof(Kind), Kind, null)
        };
    }

    public bool IsUsableForPairing => CheckUsable() is null;

    /// <summary>
    /// For Wi-Fi, this drops the dataset and turns an empty password into null, which CheckUsable
    /// accepts; the name is not trimmed. For Thread, it trims the name, drops the password and
    /// turns a blank dataset into null.
    /// </summary>
    public void Normalize()
    {
        if (Kind == MatterNetworkKind.WiFi)
        {
            ThreadOperationalDataset = null;
            if (string.IsNullOrEmpty(WiFiPassword))
            {
                WiFiPassword = null;
            }

            return;
        }

        Name = Name.Trim();
        WiFiPassword = null;
        if (string.IsNullOrWhiteSpace(ThreadOperationalDataset))
        {
            ThreadOperationalDataset = null;
        }
    }

    /// <summary>
    /// The copy constructor does not copy this value, so a copy gets a new Guid unless Id is set
    /// afterwards, as CreateDetachedCopy does.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public MatterNetwork()
    {
    }

    /// <summary>
    /// SetsRequiredMembers lets callers omit the required Name here, because CopyStateFrom assigns
    /// it.
    /// </summary>
    [SetsRequiredMembers]
    public MatterNetwork(MatterNetwork source)
    {
        CopyStateFrom(source);
    }

    public static Task<IReadOnlyList<MatterNetwork>> LoadAllAsync(
        IConfigRepository repository, CancellationToken cancellationToken = default)
    {
        return repository.GetMatterNetworksAsync(cancellationToken);
    }

    public static Task<MatterNetwork?> LoadAsync(Guid id, IConfigRepository repository,
        CancellationToken cancellationToken = default)
    {
        return repository.GetMatterNetworkAsync(id, cancellationToken);
    }

    public Task CreateAsync(IConfigRepository repository, CancellationToken cancellationToken = default)
    {
        return repository.AddMatterNetworkAsync(this, cancellationToken);
    }

    public Task SaveAsync(IConfigRepository repository, CancellationToken cancellationToken = default)
    {
        return repository.UpdateMatterNetworkAsync(this, cancellationToken);
    }

    public Task DeleteAsync(IConfigRepository repository, CancellationToken cancellationToken = default)
    {
        return repository.DeleteMatterNetworkAsync(Id, cancellationToken);
    }

    [MemberNotNull(nameof(Name))]
    public void CopyStateFrom(MatterNetwork source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Kind = source.Kind;
        Name = source.Name;
        WiFiPassword = source.WiFiPassword;
        ThreadOperationalDataset = source.ThreadOperationalDataset;
    }

    /// <summary>
    /// The copy keeps the same Id and state but is a separate object.
    /// </summary>
    public MatterNetwork CreateDetachedCopy()
    {
        return new MatterNetwork(this) { Id = Id };
    }
}
