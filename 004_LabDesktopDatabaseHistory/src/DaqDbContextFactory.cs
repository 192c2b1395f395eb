/*
 * Builds a DaqDbContext for EF Core design-time tooling such as migrations, using session.db
 * resolved relative to the working directory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Lab.Desktop.Database.History;

public sealed class DaqDbContextFactory : IDesignTimeDbContextFactory<DaqDbContext>
{
    public DaqDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<DaqDbContext>()
            .UseSqlite("Data Source=session.db")
            .Options;

        return new DaqDbContext(options);
    }
}
