using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Components.Communication.Entities;
 
/// <summary>
/// The server configuration's one and only Modbus server, addressed by
/// <see cref="SingletonId"/>: its enabled flag, its port and its address map.
/// </summary>
public sealed class ModbusServer
{
    /// <summary>
    /// The default TCP port — Modbus's well-known one, <c>502</c>. An operator may set any.
    /// </summary>
    public const int DefaultPort = 502;
 
    /// <summary>The lowest accepted port.</summary>
    public const int MinimumPort = 1;
 
    /// <summary>The highest accepted port.</summary>
    public const int MaximumPort = 65535;
 
    /// <summary>The most clients one server serves at once.</summary>
    public const int MaximumClients = 16;
 
    /// <summary>
    /// The singleton server's id. The configuration holds at most one <see cref="ModbusServer"/>,
    /// addressed by this id rather than by a generated one.
    /// </summary>
    public static readonly Guid SingletonId = new("4d6f6462-7573-5365-7276-657200000001");

    /// <summary>
    /// Defaults to the singleton id so a newly constructed server replaces the single stored row
    /// rather than adding a second.
    /// </summary>
    public Guid Id { get; set; } = SingletonId;
 
    /// <summary>Whether the server runs — off by default.</summary>
    public bool Enabled { get; set; }
 
    /// <summary>
    /// The server's TCP port — <c>502</c> by default (<see cref="DefaultPort"/>), any value
    /// <see cref="MinimumPort"/>–<see cref="MaximumPort"/>.
    /// </summary>
    public int Port { get; set; } = DefaultPort;

    /// <summary>The addresses this server serves.</summary>
    public ICollection<ModbusMapEntry> Entries { get; set; } = [];

    /// <summary>
    /// The refusal that keeps the one server storable on its own — the port's range. The
    /// entries' refusals are checked by <see cref="CheckEntry"/>.
    /// </summary>
    public ModbusServerRefusal? CheckStorable()
        => Port is < MinimumPort or > MaximumPort
            ? ModbusServerRefusal.For(ModbusServerRefusalReason.PortOutOfRange, MinimumPort, MaximumPort)
            : null;

    /// <summary>Every entry's refusal there is — the entry's own, then its overlap with a neighbour's.</summary>
    public ModbusServerRefusal? CheckEntry(ModbusMapEntry entry)
    {
        // The entry's own refusal wins over any overlap, so an out-of-range entry is never
        // reported as clashing.
        ArgumentNullException.ThrowIfNull(entry);
        if (entry.CheckStorable() is { } storable) return storable;
        // The lowest-addressed clash is reported, so the same map always yields the same message.
        // Entry.Overlaps skips the entry's own Id, so the entry may already be in Entries.
        var clash = Entries.Where(entry.Overlaps).OrderBy(other => other.Register).FirstOrDefault();
        return clash is not null
            ? ModbusServerRefusal.For(ModbusServerRefusalReason.Overlap, entry.Register, entry.LastRegister, clash.Area, clash.Register)
            : null;
    }

    /// <summary>
    /// The lowest address at or above <paramref name="from"/> where <paramref name="registers"/>
    /// consecutive slots of <paramref name="area"/> lie free of the server's addresses — the first
    /// gap a new entry of that size fits. null where no gap that size is left between the address
    /// and the top of the table.
    /// </summary>
    public int? FirstFreeRegister(ModbusRegisterEntity area, int registers, int from = 0)
    {
        // A negative start is raised to 0, the bottom of the table.
        var candidate = Math.Max(0, from);
        foreach (var entry in Entries.Where(row => row.Area == area).OrderBy(row => row.Register))
        {
            // Entries that end below the candidate cannot block it.
            if (entry.LastRegister < candidate) continue;
            // The candidate's span ends before this entry starts, and entries are sorted, so the
            // gap is found.
            if (candidate + registers - 1 < entry.Register) break;
            // An entry blocks the span, so the search jumps past it. For example, with entries 0–1
            // and 4–5 and a need of 2 from 0, the candidate becomes 2, then 2–3 ends before 4 and
            // 2 is returned.
            candidate = entry.LastRegister + 1;
        }
        // The last gap must also fit inside the 65535 top. A registers value of 0 or less is not
        // refused here.
        return candidate + registers - 1 > 65535 ? null : candidate;
    }
 
    /// <summary>Loads the server through the repository.</summary>
    public static Task<ModbusServer> LoadAsync(IModbusServerRepository repository, CancellationToken cancellationToken = default)
    {
        // The repository decides what is returned when nothing is stored yet.
        ArgumentNullException.ThrowIfNull(repository);
        return repository.GetAsync(cancellationToken);
    }
 
    /// <summary>Saves the server through the repository.</summary>
    public Task SaveAsync(IModbusServerRepository repository, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(repository);
        return repository.SaveServerAsync(this, cancellationToken);
    }
 
    /// <summary>
    /// A deep copy of the server — its entries included, each its own copy — to edit apart from
    /// the original; it keeps the server's identity so the save that follows replaces the row
    /// rather than adding one.
    /// </summary>
    public ModbusServer CreateDetachedCopy() => new()
    {
        Id = Id,
        Enabled = Enabled,
        Port = Port,
        Entries = Entries.Select(entry => new ModbusMapEntry(entry)).ToList()
    };
}
