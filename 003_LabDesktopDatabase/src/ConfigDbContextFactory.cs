/*
 * Lets EF Core design-time tools, such as the migrations commands, build the context without the
 * app host. It uses SQLite with config.db resolved against the working directory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Lab.Desktop.Database;

public sealed class ConfigDbContextFactory : IDesignTimeDbContextFactory<ConfigDbContext>
{
    public ConfigDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ConfigDbContext>();
        optionsBuilder.UseSqlite("Data Source=config.db");

        return new ConfigDbContext(optionsBuilder.Options);
    }
}
