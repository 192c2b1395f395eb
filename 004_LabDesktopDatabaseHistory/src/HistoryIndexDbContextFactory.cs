/*
 * Builds a HistoryIndexDbContext for EF Core design-time tooling such as migrations, using
 * history-index.db resolved relative to the working directory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Lab.Desktop.Database.History;

public sealed class HistoryIndexDbContextFactory : IDesignTimeDbContextFactory<HistoryIndexDbContext>
{
    public HistoryIndexDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<HistoryIndexDbContext>()
            .UseSqlite("Data Source=history-index.db")
            .Options;

        return new HistoryIndexDbContext(options);
    }
}
