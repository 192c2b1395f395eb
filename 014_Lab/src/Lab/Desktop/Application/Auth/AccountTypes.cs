using Lab.Desktop.Domain.Features.Licensing;

namespace Lab.Desktop.Domain.Features.Account;

/// <summary>Who is signed in to the account.</summary>
public sealed class AccountProfile
{
    public string Subject { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Email { get; set; }
}

/// <summary>The account's subscription as the account service last reported it.</summary>
public sealed class AccountSubscription
{
    public string Status { get; set; } = "none";
    public string? Plan { get; set; }
    public string? BillingInterval { get; set; }
    public int Quantity { get; set; }
    public DateTimeOffset? CurrentPeriodEnd { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public int SeatsUsed { get; set; }
    public IReadOnlyList<AccountStation> Stations { get; set; } = [];
    public IReadOnlyList<AccountPerpetualSeat> PerpetualSeats { get; set; } = [];
    public DateTimeOffset RetrievedAt { get; set; }
}

/// <summary>A station registered on the account.</summary>
public sealed class AccountStation
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public bool Licensed { get; set; }
    public int? CoveredYear { get; set; }
}

/// <summary>A perpetual seat bought on the account, and the station it sits on, if any.</summary>
public sealed class AccountPerpetualSeat
{
    public Guid Id { get; set; }
    public int CoveredYear { get; set; }
    public Guid? StationId { get; set; }
    public bool Refunded { get; set; }
    public int MovesLeft { get; set; }

    /// <summary>Whether the seat is in use: it sits on a station, whose licence it carries.</summary>
    public bool ActiveForLicense => StationId is not null;
}

/// <summary>What a signed-in session keeps between starts.</summary>
public sealed class AccountTokens
{
    public string RefreshToken { get; set; } = string.Empty;
    public string? Authority { get; set; }
    public AccountProfile? Profile { get; set; }
    public AccountSubscription? Subscription { get; set; }
    public SignedStationLicense? StationLicense { get; set; }
    public DateTimeOffset SavedAtUtc { get; set; }
}
