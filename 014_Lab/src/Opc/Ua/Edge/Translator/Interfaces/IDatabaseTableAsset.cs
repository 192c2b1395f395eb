using Lab.Desktop.Domain.Components.Communication.Abstractions;

namespace Opc.Ua.Edge.Translator.Interfaces
{
    /// <summary>A connected asset that keeps database tables: lists them, describes one, and inserts a row.</summary>
    public interface IDatabaseTableAsset
    {
        Task<DatabaseTableList> ListTablesAsync(CancellationToken cancellationToken);

        Task<DatabaseTableDescription> DescribeTableAsync(string table, CancellationToken cancellationToken);

        Task<DatabaseRowAnswer> InsertRowAsync(string table, IReadOnlyList<DatabaseRowValue> values, CancellationToken cancellationToken);
    }
}
