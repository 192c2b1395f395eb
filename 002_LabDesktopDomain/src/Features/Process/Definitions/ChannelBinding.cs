namespace Lab.Desktop.Domain.Features.Process.Definitions;

/// <summary>
/// Links a model channel to one tag or one variable. When UnitId is set, it is a per-unit override
/// that can also carry an alias.
/// </summary>
public sealed class ChannelBinding
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Which model channel this binding instantiates.</summary>
    public Guid ChannelId { get; set; }
    public ProcessChannel? Channel { get; set; }

    /// <summary>Null = model-level binding; non-null = a per-unit override.</summary>
    public Guid? UnitId { get; set; }
    public Unit? Unit { get; set; }

    /// <summary>Tag this channel instantiates; null on a Variable-sourced binding.</summary>
    public string? TagKey { get; set; }

    /// <summary>Variable name instantiated for a Variable-sourced channel (null for Tag-sourced).</summary>
    public string? VariableKey { get; set; }
    public string? Alias { get; set; }

    /// <summary>Required by EF Core for materialization; all properties init.</summary>
    public ChannelBinding()
    {
    }

    /// <summary>
    /// Copies only the source and alias; ChannelId and UnitId are left for the caller, and Id is
    /// fresh.
    /// </summary>
    public ChannelBinding(ChannelBinding source)
    {
        ArgumentNullException.ThrowIfNull(source);
        TagKey = source.TagKey;
        VariableKey = source.VariableKey;
        Alias = source.Alias;
    }

    /// <summary>True when this binding instantiates a tag or a variable.</summary>
    public bool IsBound => BindsToTag || BindsToVariable;

    /// <summary>True when this binding instantiates a tag (TagKey set).</summary>
    public bool BindsToTag => !string.IsNullOrWhiteSpace(TagKey);

    /// <summary>True when this binding instantiates a variable (VariableKey set).</summary>
    public bool BindsToVariable => !string.IsNullOrWhiteSpace(VariableKey);

    /// <summary>A binding may name a tag <em>or</em> a variable, never both.</summary>
    public bool HasValidBinding => !(BindsToTag && BindsToVariable);

    /// <summary>
    /// The persisted source designator — <c>tag:&lt;key&gt;</c> or <c>var:&lt;name&gt;</c>,
    /// null when unbound.
    /// </summary>
    public string? SourceKey =>
        BindsToTag ? "tag:" + TagKey
        : BindsToVariable ? "var:" + VariableKey
        : null;

    /// <summary>Clears any existing source and binds to a tag key.</summary>
    public void BindToTag(string tagKey)
    {
        // A blank key leaves the binding unbound rather than storing whitespace.
        TagKey = string.IsNullOrWhiteSpace(tagKey) ? null : tagKey;
        VariableKey = null;
    }

    /// <summary>Clears any existing source and binds to a model variable name.</summary>
    public void BindToVariable(string variableKey)
    {
        VariableKey = string.IsNullOrWhiteSpace(variableKey) ? null : variableKey;
        TagKey = null;
    }

    /// <summary>Clears the source, leaving the binding unbound.</summary>
    public void ClearSource()
    {
        TagKey = null;
        VariableKey = null;
    }
}
