using System;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

/// <summary>
/// Whether a channel binding's source still resolves: the tag or variable it names, looked up
/// through the station's catalogs.
/// </summary>
public static class ChannelBindingSource
{
    /// <summary>
    /// The key the binding names that no longer resolves, or null when the binding is unbound or
    /// its source is found.
    /// </summary>
    public static string? MissingKey(
        ChannelBinding binding,
        Func<string, Tag?> resolveTag,
        Func<string, VariableDefinition?> resolveVariable)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (binding.BindsToTag)
            return resolveTag(binding.TagKey!) is null ? binding.TagKey : null;
        if (binding.BindsToVariable)
            return resolveVariable(binding.VariableKey!) is null ? binding.VariableKey : null;
        return null;
    }

    /// <summary>
    /// Bound and total channel counts of a unit under a model: a channel counts as bound when the
    /// unit holds a binding for it whose source resolves.
    /// </summary>
    public static (int Bound, int Total) Coverage(
        ProcessModel model,
        Unit unit,
        Func<string, Tag?> resolveTag,
        Func<string, VariableDefinition?> resolveVariable)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(unit);
        int bound = model.Channels.Count(channel => unit.Bindings.Any(binding =>
            binding.ChannelId == channel.Id
            && binding.IsBound
            && MissingKey(binding, resolveTag, resolveVariable) is null));
        return (bound, model.Channels.Count);
    }
}
