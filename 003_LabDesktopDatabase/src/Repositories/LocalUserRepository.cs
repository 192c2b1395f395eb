/*
 * Manages local users and roles with one pattern for both: reads without tracking, ordered by
 * name; saves by Id as an insert or an update; and deletes by Id, ignoring Ids that are not
 * stored. Each write calls SaveChangesAsync on its own, so callers get one commit per operation.
 * EnsureSeedAsync fills the role table from FactoryRoles.CreateSeed only when that table is empty.
 */
using Lab.Desktop.Database;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories;

internal sealed class LocalUserRepository(ConfigDbContext context) : ILocalUserRepository
{
    private readonly ConfigDbContext _context = context;

    public async Task<IReadOnlyList<LocalUser>> GetUsersAsync(CancellationToken cancellationToken = default)
        => await _context.LocalUsers
            .AsNoTracking()
            .OrderBy(u => u.DisplayName)
            .ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<LocalRole>> GetRolesAsync(CancellationToken cancellationToken = default)
        => await _context.LocalRoles
            .AsNoTracking()
            .OrderBy(r => r.Name)
            .ToListAsync(cancellationToken);

    public async Task SaveUserAsync(LocalUser user, CancellationToken cancellationToken = default)
    {
        // An empty Guid marks a new user and gets a fresh Id here, written back onto the passed
        // object so the caller sees the assigned key; a non-empty Id that is not found is still
        // inserted under that Id.
        user.Id = user.Id == Guid.Empty ? Guid.NewGuid() : user.Id;
        var existing = await _context.LocalUsers
            .FirstOrDefaultAsync(u => u.Id == user.Id, cancellationToken);
        if (existing is null)
        {
            await _context.LocalUsers.AddAsync(user, cancellationToken);
        }
        else
        {
            // SetValues copies the scalar property values of the passed user onto the tracked row;
            // navigation properties are not copied this way.
            _context.Entry(existing).CurrentValues.SetValues(user);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteUserAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var existing = await _context.LocalUsers
            .FirstOrDefaultAsync(u => u.Id == id, cancellationToken);
        if (existing is null)
        {
            return;
        }

        _context.LocalUsers.Remove(existing);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task SaveRoleAsync(LocalRole role, CancellationToken cancellationToken = default)
    {
        role.Id = role.Id == Guid.Empty ? Guid.NewGuid() : role.Id;
        var existing = await _context.LocalRoles
            .FirstOrDefaultAsync(r => r.Id == role.Id, cancellationToken);
        if (existing is null)
        {
            await _context.LocalRoles.AddAsync(role, cancellationToken);
        }
        else
        {
            _context.Entry(existing).CurrentValues.SetValues(role);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteRoleAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var existing = await _context.LocalRoles
            .FirstOrDefaultAsync(r => r.Id == id, cancellationToken);
        if (existing is null)
        {
            return;
        }

        _context.LocalRoles.Remove(existing);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task EnsureSeedAsync(CancellationToken cancellationToken = default)
    {
        // If any role exists, seeding is skipped, so the seed set is written only into an empty
        // table; deleting every role lets the next call seed again, while deleting only some roles
        // does not restore them.
        var hasRoles = await _context.LocalRoles.AnyAsync(cancellationToken);
        if (hasRoles)
        {
            return;
        }

        await _context.LocalRoles.AddRangeAsync(FactoryRoles.CreateSeed(), cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
