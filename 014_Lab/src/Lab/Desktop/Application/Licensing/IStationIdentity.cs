namespace Lab.Desktop.Domain.Features.Account.Abstractions;

/// <summary>This station's lasting identity: the id a licence and the account bind to, and its name.</summary>
public interface IStationIdentity
{
    /// <summary>The station's id, the same for the life of its data root.</summary>
    Guid StationId { get; }

    /// <summary>The station's display name.</summary>
    string StationName { get; }

    /// <summary>
    /// Whether the id lives only for this run (it could not be kept in the data root), so a licence
    /// bound to it would not outlast a restart. An identity that keeps its id says false.
    /// </summary>
    bool HasVolatileIdentity => false;
}
