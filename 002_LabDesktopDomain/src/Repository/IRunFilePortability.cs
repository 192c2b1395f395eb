using Lab.Desktop.Domain.Features.Process.History;

namespace Lab.Desktop.Domain.Repository
{
    /// <summary>
    /// Portability and lifecycle-safety operations on sealed run files: consistent database
    /// export and import validation/filing (the normalization is stamped into the filed COPY,
    /// never the source).
    /// </summary>
    public interface IRunFilePortability
    {
        /// <summary>
        /// Exports a coherent point-in-time copy of the named database file to the destination
        /// path, safe while the unit is in use.
        /// </summary>
        Task ExportConsistentCopyAsync(string databaseFileName, string destinationFilePath, CancellationToken cancellationToken = default);

        /// <summary>
        /// Validates an external file as an importable sealed run: SQLite integrity and the
        /// declared four-table shape (the file's OWN declarations), the required immutable
        /// header, and a receipt that is either absent or internally consistent. Never trust
        /// a pathname; rejection means an unmistakable diagnostic.
        /// </summary>
        Task<DaqHistory> ValidateAndReadImportCandidateAsync(string sourceFilePath, CancellationToken cancellationToken = default);

        /// <summary>
        /// Stamps the import RECEIPT into an already-filed COPY (source and stored name,
        /// import timestamp). Mutable by design; filed path, identity, and checks stay
        /// immutable; the original file is never written.
        /// </summary>
        Task StampImportReceiptAsync(string sourceFilePath, DateTimeOffset importedAt, string receivedFileName, CancellationToken cancellationToken = default);

        /// <summary>
        /// Publishes a copy of <paramref name="sourceFilePath"/> into the filing store under
        /// a new filed name derived from <paramref name="baseName"/> (which must be an
        /// English-safe base WITHOUT extension), and returns that filed name. Pure plumbing:
        /// a copy through a sibling temporary (never a durability delete), only the filed
        /// name taken; the caller applies the import normalization to the returned copy via
        /// the same copy-and-swap targeting.
        /// </summary>
        Task<string> PublishImportedCopyAsync(
            string sourceFilePath,
            string baseName,
            CancellationToken cancellationToken = default);
    }
}
