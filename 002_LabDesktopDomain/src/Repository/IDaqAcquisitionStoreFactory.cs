/*
 * Creates, opens and deletes per-run acquisition stores, finding existing ones by database file
 * name and creating new ones from a name.
 */
namespace Lab.Desktop.Domain.Repository;

public interface IDaqAcquisitionStoreFactory
{
    Task<DaqAcquisitionStoreHandle> CreateForDefinitionAsync(
        string name,
        CancellationToken cancellationToken = default);

    Task<IDaqAcquisitionStore> OpenAsync(
        string databaseFileName,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        string databaseFileName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// By default, every file name is reported as a run database.
    /// </summary>
    Task<bool> IsRunDatabaseAsync(
        string databaseFileName,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(true);
    }
}
