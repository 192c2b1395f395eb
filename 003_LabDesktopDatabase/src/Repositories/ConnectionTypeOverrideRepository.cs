namespace Lab.Desktop.Database.Repositories;

using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// EF Core repository for persisted connection type overrides.
/// </summary>
/// <remarks>
/// <para>
/// <strong>Project Context</strong>
/// </para>
/// <para>
/// Connection types are source code, while operators need to tune each type's
/// rendered color and width for their room layout. This repository persists only those two
/// display properties. Type keys always validated against
/// <see cref="ConnectionTypeCatalog"/>, preventing arbitrary strings or unknown editable
/// attributes from entering the database. A delete removes the operator override completely and
/// therefore restores the catalog default on the next settings load.
/// </para>
/// </remarks>
internal sealed class ConnectionTypeOverrideRepository : IConnectionTypeOverrideRepository
{
    private readonly ConfigDbContext _context;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionTypeOverrideRepository"/> class.
    /// </summary>
    /// <param name="context">The configuration database context.</param>
    public ConnectionTypeOverrideRepository(ConfigDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Gets every configured connection type override in stable key order.
    /// </summary>
    /// <param name="cancellationToken">
    /// A token used to cancel the read operation.
    /// </param>
    /// <returns>
    /// The ordered collection of overrides, or an empty collection when no explicit overrides exist.
    /// </returns>
    public async Task<IReadOnlyList<ConnectionTypeOverride>> GetAllAsync(
        CancellationToken cancellationToken = default)
    {
        return await _context.ConnectionTypeOverrides
            .AsNoTracking()
            .OrderBy(value => value.TypeKey)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Creates or updates the rendered color and width for a known connection type.
    /// </summary>
    /// <param name="value">The typed display override to persist.</param>
    /// <param name="cancellationToken">
    /// A token used to cancel the write operation.
    /// </param>
    /// <returns>
    /// A task that completes when the insert or update has been persisted.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="value"/> is null.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Thrown when the type key is not code-defined or the color is blank/too long.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when the line width is outside the validated range.
    /// </exception>
    /// <exception cref="Microsoft.EntityFrameworkCore.DbUpdateException">
    /// Thrown when persistence fails during override creation or update.
    /// </exception>
    public async Task SaveAsync(
        ConnectionTypeOverride value,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any database read, so a rejected override never touches the
        // context and leaves no pending change behind.
        ArgumentNullException.ThrowIfNull(value);
        // Only keys known to the catalog may be stored, which keeps arbitrary strings out of the
        // table; a null key is rejected here as well.
        if (ConnectionTypeCatalog.Find(value.TypeKey) is null)
        {
            throw new ArgumentException(
                $"Unknown connection type '{value.TypeKey}'.",
                nameof(value));
        }

        // A colour must have visible text and at most 32 characters; "   " and a 33-character
        // string both fail.
        if (string.IsNullOrWhiteSpace(value.Color) || value.Color.Length > 32)
        {
            throw new ArgumentException(
                "A connection color of at most 32 characters is required.",
                nameof(value));
        }

        // IsFinite comes first so NaN and infinities are rejected, since a NaN would fail both
        // range comparisons and slip through. Both ends are inclusive: 0.5 and 32 are accepted,
        // 0.49 is not.
        if (!double.IsFinite(value.StrokeWidth)
            || value.StrokeWidth
            < 0.5
            || value.StrokeWidth
            > 32d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                $"Connection thickness must be between "
                    + $"{0.5} "
                    + $"and {32d}.");
        }

        // This query is tracked, unlike GetAllAsync, so changes made to an existing row are seen
        // by SaveChangesAsync without an explicit Update call.
        var existing = await _context.ConnectionTypeOverrides
            .FirstOrDefaultAsync(
                candidate => candidate.TypeKey == value.TypeKey,
                cancellationToken);
        if (existing == null)
        {
            // A new entity is built instead of attaching the caller's instance, so only the three
            // display fields are copied and the caller's object stays untracked.
            await _context.ConnectionTypeOverrides.AddAsync(
                new ConnectionTypeOverride
                {
                    TypeKey = value.TypeKey,
                    Color = value.Color,
                    StrokeWidth = value.StrokeWidth
                },
                cancellationToken);
        }
        else
        {
            existing.Color = value.Color;
            existing.StrokeWidth = value.StrokeWidth;
        }

        // Insert and update share one save, so either path either persists fully or throws
        // DbUpdateException.
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes a persisted override, if one exists.
    /// </summary>
    /// <param name="typeKey">The built-in or saved type key to revert.</param>
    /// <param name="cancellationToken">
    /// A token used to cancel the delete operation.
    /// </param>
    /// <returns>
    /// A task that completes when the optional override row has been removed.
    /// </returns>
    public async Task DeleteAsync(
        string typeKey,
        CancellationToken cancellationToken = default)
    {
        // The key is not checked against the catalog here, so a row saved under a key that is no
        // longer known can still be removed.
        var existing = await _context.ConnectionTypeOverrides
            .FirstOrDefaultAsync(
                candidate => candidate.TypeKey == typeKey,
                cancellationToken);
        // Deleting a key that has no stored override is a no-op and never calls SaveChangesAsync.
        if (existing is null)
        {
            return;
        }

        _context.ConnectionTypeOverrides.Remove(existing);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
