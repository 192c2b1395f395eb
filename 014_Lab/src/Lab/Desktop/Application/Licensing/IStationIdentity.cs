namespace Lab.Desktop.Domain.Features.Account.Abstractions;

/// <summary>This station's lasting identity: the id a licence and the account bind to, and its name.</summary>
public interface IStationIdentity
{
    /// <summary>The station's id, the same for the life of its data root.</summary>
    Guid StationId { get; }

    /// <summary>The station's display name.</summary>
    string StationName { get; }
}
