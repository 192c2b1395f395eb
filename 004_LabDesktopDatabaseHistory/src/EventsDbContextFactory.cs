/*
 * Builds an EventsDbContext for EF Core design-time tooling, using events.db resolved relative to
 * the working directory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Lab.Desktop.Database.History;

public sealed class EventsDbContextFactory : IDesignTimeDbContextFactory<EventsDbContext>
{
    public EventsDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<EventsDbContext>()
            .UseSqlite("Data Source=events.db")
            .Options;

        return new EventsDbContext(options);
    }
}
