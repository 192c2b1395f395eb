namespace App.Mqtt;

using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// Immutable lookup model over the storable Modbus map. Points are ordered by table and register so every
/// access is a binary search. The model reuses storage validation and the Translator codec.
/// </summary>
internal sealed class RegisterPointMap
{
    private readonly Dictionary<ModbusRegisterEntity, RegisterPoint[]> byArea;
    private readonly Dictionary<Guid, RegisterPoint> byId;
    private readonly IReadOnlyList<RegisterPoint> points;

    /// <summary>
    /// Callers pass points already in table and address order, so the list keeps that order while
    /// each table's array is sorted again by start for the binary search.
    /// </summary>
    private RegisterPointMap(IEnumerable<RegisterPoint> points)
    {
        RegisterPoint[] ordered = [.. points];
        this.points = ordered;
        // Entry ids must be unique: a repeated id makes ToDictionary throw and the map cannot be
        // built.
        this.byId = ordered.ToDictionary(point => point.EntryId);
        this.byArea =
            ordered
                .GroupBy(point => point.Area)
                .ToDictionary(group => group.Key, group => group.OrderBy(point => point.Start).ToArray());
    }

    /// <summary>Gets the shared empty-map singleton.</summary>
    public static RegisterPointMap Empty { get; } = new([]);

    /// <summary>Gets every valid point in table and address order.</summary>
    public IReadOnlyList<RegisterPoint> Points => this.points;

    /// <summary>Builds an immutable lookup model from persisted entries.</summary>
    /// <param name="entries">Rows from any store backend.</param>
    /// <returns>Points whose registers fit their table and whose type/codec are valid; invalid rows and rows
    /// overlapping an earlier accepted point are skipped.</returns>
    public static RegisterPointMap FromEntries(IEnumerable<ModbusMapEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var accepted = new List<RegisterPoint>();
        // Sorting by table and then register means each accepted point starts at or after every
        // earlier one in its table, so the first of two overlapping rows wins.
        foreach (var entry in entries.OrderBy(entry => entry.Area).ThenBy(entry => entry.Register))
        {
            var point = RegisterPoint.Create(entry);
            // Two inclusive ranges overlap when each starts at or before the other ends, e.g.
            // 10..11 and 11..12 share address 11 and the later row is dropped.
            if (point is null || accepted.Any(other => other.Area == point.Area && other.Start <= point.Last && point.Start <= other.Last))
            {
                continue;
            }

            accepted.Add(point);
        }

        return new([.. accepted]);
    }

    /// <summary>Finds the point containing a table address.</summary>
    /// <param name="area">Modbus/OPC UA area.</param>
    /// <param name="address">Modbus address.</param>
    /// <returns>The covering point, or <c>null</c>.</returns>
    public RegisterPoint? FindByRegister(ModbusRegisterEntity area, int address)
    {
        if (!this.byArea.TryGetValue(area, out var areaPoints))
        {
            return null;
        }

        var low = 0;
        var high = areaPoints.Length - 1;
        // Accepted ranges in one table never overlap and are sorted by start, so at most one range
        // can hold the address and halving the window finds it.
        while (low <= high)
        {
            // This midpoint form keeps the sum of low and high from overflowing int.
            var mid = low + ((high - low) / 2);
            var point = areaPoints[mid];
            if (address < point.Start)
            {
                high = mid - 1;
            }
            else if (address > point.Last)
            {
                low = mid + 1;
            }
            else
            {
                return point;
            }
        }

        // An address in a gap between ranges, or outside all of them, ends here.
        return null;
    }

    /// <summary>
    /// Finds a point by its stable entry id.
    /// </summary>
    /// <param name="entryId">Stable identity of the persisted Modbus entry.</param>
    /// <returns>The point, or <c>null</c>.</returns>
    public RegisterPoint? FindById(Guid entryId)
    {
        return this.byId.TryGetValue(entryId, out var point) ? point : null;
    }
}
