using System.Diagnostics.CodeAnalysis;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

/// <summary>SheetCommit 8: scales/HMIs are instances of one generic model; an alias set is a name→names stamp.</summary>
public sealed class AliasSet
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// An alias set belongs to a single model, and ApplyTo only considers channels of the model
    /// passed to it.
    /// </summary>
    public Guid ModelId { get; set; }
    public ProcessModel? Model { get; set; }

    public required string Name { get; set; }

    public ICollection<AliasSetEntry> Entries { get; set; } = new List<AliasSetEntry>();

    /// <summary>Required by EF Core for materialization; all properties init.</summary>
    public AliasSet()
    {
    }

    /// <summary>
    /// The copy takes only the name; Id is fresh and the entries and model link are not carried
    /// over, so the caller copies entries separately.
    /// </summary>
    [SetsRequiredMembers]
    public AliasSet(AliasSet source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name;
    }

    /// <summary>
    /// Stamps this set's aliases onto a unit (mutates the unit's tracked child collections in place).
    ///
    /// <para>
    /// Scoped to the model's AllowUnitAlias channels for a reason: aliasing an input channel would
    /// break its tag binding (a channel has exactly one TagKey), and an input has no per-unit meaning
    /// to stamp. Entries naming non-AllowUnitAlias channels are skipped, mirroring the editor's filter.
    /// </para>
    /// </summary>
    public void ApplyTo(ProcessModel model, Unit unit)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(unit);

        // Built once, so the lookup is constant-time for each entry and for each binding in the
        // clearing pass.
        var aliasableChannelIds = model.Channels
            .Where(channel => channel.AllowUnitAlias)
            .Select(channel => channel.Id)
            .ToHashSet();

        foreach (var entry in this.Entries)
        {
            if (!aliasableChannelIds.Contains(entry.ChannelId)) { continue; }

            // Only the first binding for a channel is stamped; any further duplicates are left as
            // they are.
            var binding = unit.Bindings.FirstOrDefault(b => b.ChannelId == entry.ChannelId);
            if (binding is null)
            {
                // Alias-only: UnitBindingRules permits a row with a null source and a non-null alias.
                binding = new ChannelBinding { ChannelId = entry.ChannelId, UnitId = unit.Id };
                unit.Bindings.Add(binding);
            }

            binding.Alias = entry.Alias;
        }

        // Entry removal in the set clears the stamped aliases — otherwise a sync path (or its
        // newly-added-unit counterpart) would keep re-stamping a value the set no longer carries.
        var namedChannelIds = this.Entries.Select(e => e.ChannelId).ToHashSet();
        // This runs after the stamping loop, so channels the set names keep the alias just
        // written.
        foreach (var binding in unit.Bindings)
        {
            // Bindings on non-aliasable channels are left alone, so their aliases are never
            // cleared here.
            if (aliasableChannelIds.Contains(binding.ChannelId) && !namedChannelIds.Contains(binding.ChannelId))
            {
                binding.Alias = null;
            }
        }
    }
}
