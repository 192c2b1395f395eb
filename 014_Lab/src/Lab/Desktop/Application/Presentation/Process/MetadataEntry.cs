using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>One metadata field to fill in, with the value typed for it.</summary>
public sealed class MetadataEntry
{
    public MetadataEntry(string name, MetadataFieldKind kind, bool required)
    {
        Name = name;
        Kind = kind;
        Required = required;
    }

    public string Name { get; }

    public MetadataFieldKind Kind { get; }

    public bool Required { get; }

    /// <summary>The name, marked with an asterisk when the field is required.</summary>
    public string Label => Required ? Name + " *" : Name;

    /// <summary>
    /// Left null until the operator types a value; nothing here checks that a required field has
    /// one.
    /// </summary>
    public string? Value { get; set; }
}
