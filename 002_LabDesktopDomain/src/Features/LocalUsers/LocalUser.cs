using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lab.Desktop.Domain.Features.LocalUsers;

/// <summary>
/// A station account: a display name, a role and its hashed secrets.
/// </summary>
public sealed class LocalUser
{
    public Guid Id { get; set; }

    public Guid RoleId { get; set; }

    /// <summary>The fail-safe administrator account.</summary>
    public bool IsMaster { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// The PIN hash and its salt; empty until one is set.
    /// </summary>
    public string? PinHash { get; set; }

    public string? PinSalt { get; set; }

    /// <summary>
    /// A second way into a forgotten PIN, hashed like the PIN itself, together
    /// with its salt.
    /// </summary>
    public string? RecoveryKeyHash { get; set; }

    public string? RecoveryKeySalt { get; set; }

    /// <summary>
    /// When the account last signed in; <see langword="null"/> until then.
    /// </summary>
    public DateTimeOffset? LastAccessAt { get; set; }

    /// <summary>
    /// Whether a PIN hash is stored.
    /// </summary>
    [NotMapped]
    public bool HasPin =>
        !string.IsNullOrEmpty(PinHash);

    public LocalUser()
    {
    }

    /// <summary>
    /// A detached snapshot taken at load time, so a cancelled edit can be
    /// reverted field by field without restoring into an object the UI is
    /// still bound to.
    /// </summary>
    public LocalUser(LocalUser source)
    {
        // Id is left as Guid.Empty here; CreateDetachedCopy sets it afterwards.
        CopyStateFrom(source);
    }

    /// <summary>
    /// Restores every non-identity field -- including the PIN hash, salt, and
    /// recovery key -- from <paramref name="source"/>.
    /// </summary>
    public void CopyStateFrom(LocalUser source)
    {
        // Throws before any field changes, so a null source leaves this object as it was.
        System.ArgumentNullException.ThrowIfNull(source);

        DisplayName = source.DisplayName;
        RoleId = source.RoleId;
        IsMaster = source.IsMaster;
        // Each hash travels with its own salt. Restoring one without the other makes Verify fail
        // for the stored secret.
        PinHash = source.PinHash;
        PinSalt = source.PinSalt;
        RecoveryKeyHash = source.RecoveryKeyHash;
        RecoveryKeySalt = source.RecoveryKeySalt;
        LastAccessAt = source.LastAccessAt;
    }

    public LocalUser CreateDetachedCopy()
    {
        // Id is set after construction because CopyStateFrom leaves identity alone.
        return new LocalUser(this) { Id = Id };
    }
}
