namespace Lab.Desktop.Domain.Features.StationDevices;

/// <summary>One trusted station device, enrolled once and listed among the stations.</summary>
public sealed class StationDevice
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    // Only the key's SHA-256 is stored, checked in constant time against the key a station presents.
    public string KeyHash { get; set; } = string.Empty;

    /// <summary>The start screen a station without its own station id opens on.</summary>
    public Guid? StartScreenId { get; set; }

    /// <summary>Keeps a station that has no station id on the same screen.</summary>
    public bool Locked { get; set; }

    /// <summary>When set, a station without its own station id signs in as this local user.</summary>
    public Guid? FixedUserId { get; set; }

    /// <summary>When set, a station without its own station id signs out after this many idle minutes. Null leaves the local account's own idle limit in effect.</summary>
    public int? IdleMinutes { get; set; }

    /// <summary>When set, a station without its own station id only views.</summary>
    public bool ViewOnly { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public StationDevice()
    {
    }

    public StationDevice(StationDevice source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Id = source.Id;
        Name = source.Name;
        KeyHash = source.KeyHash;
        StartScreenId = source.StartScreenId;
        Locked = source.Locked;
        FixedUserId = source.FixedUserId;
        IdleMinutes = source.IdleMinutes;
        ViewOnly = source.ViewOnly;
        CreatedAt = source.CreatedAt;
    }

    public StationDevice CreateDetachedCopy() => new(this);
}
