/*
 * A row with a Guid identity and a refused flag that can load itself from any TEntry.
 */
namespace Lab.Desktop.Application.Presentation.Connector;

public interface IAutosavedRow<in TEntry>
{
    Guid Id { get; }

    bool Refused { get; }

    void LoadFrom(TEntry entry);
}
