using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

/// <summary>
///     Persistent controller automation of procedure selection for a unit's lineup. At most one
///     per unit.
/// </summary>
public sealed class UnitAutomation
{
    public UnitAutomation()
    {
    }

    /// <summary>
    ///     Copy constructor. The caller assigns the new object's <see cref="UnitId"/> and
    ///     copies the separately owned collections.
    /// </summary>
    public UnitAutomation(UnitAutomation source)
    {
        // Only scalar settings are copied. FixedProcedureId, Id, UnitId and the four child
        // collections are left at their defaults.
        ArgumentNullException.ThrowIfNull(source);
        Enabled = source.Enabled;
        SelectionMode = source.SelectionMode;
        SelectorTagId = source.SelectorTagId;
        SelectorVariableId = source.SelectorVariableId;
    }

    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>One-to-one with <see cref="Unit"/>.</summary>
    public Guid UnitId { get; set; }
    public Unit? Unit { get; set; }

    public ICollection<UnitAutomationCommandSource> CommandSources { get; set; } = new List<UnitAutomationCommandSource>();
    public ICollection<UnitAutomationProcedureSelection> ProcedureSelections { get; set; } = new List<UnitAutomationProcedureSelection>();
    public ICollection<UnitAutomationMetadataMapping> MetadataMappings { get; set; } = new List<UnitAutomationMetadataMapping>();
    public ICollection<UnitAutomationReturnMapping> Returns { get; set; } = new List<UnitAutomationReturnMapping>();

    /// <summary>Whether automatic procedure selection is active for the unit.</summary>
    public bool Enabled { get; set; }

    public UnitAutomationSelectionMode SelectionMode { get; set; }

    /// <summary>Set only when <see cref="SelectionMode"/> is <see cref="UnitAutomationSelectionMode.Fixed"/>.</summary>
    public Guid? FixedProcedureId { get; set; }

    /// <summary>Optional historian tag providing the selector value.</summary>
    public Guid? SelectorTagId { get; set; }

    /// <summary>Optional custom variable providing the selector value; at most one selector overall.</summary>
    public Guid? SelectorVariableId { get; set; }

    /// <summary>Whether this unit's selector is a plain historian tag rather than a custom variable.</summary>
    public bool SelectorBindsToTag => SelectorTagId is { } id && id != Guid.Empty;

    /// <summary>Whether this unit's selector is a custom variable rather than a plain historian tag.</summary>
    public bool SelectorBindsToVariable => SelectorVariableId is { } id && id != Guid.Empty;

    /// <summary>Whether the selector is unambiguous: no empty identifier and never both sources.</summary>
    public bool HasUnambiguousSelector =>
        SelectorTagId != Guid.Empty &&
        SelectorVariableId != Guid.Empty &&
        (!SelectorBindsToTag || !SelectorBindsToVariable);

    /// <summary>Selects a plain historian tag selector, clearing any variable selector.</summary>
    public void BindSelectorToTag(Guid? tagId)
    {
        // An empty id is normalized to null, and the variable selector is always cleared, so after
        // this call at most one selector is set.
        SelectorTagId = tagId is { } id && id != Guid.Empty ? id : null;
        SelectorVariableId = null;
    }

    /// <summary>Selects a custom variable selector, clearing any tag selector.</summary>
    public void BindSelectorToVariable(Guid? variableId)
    {
        // Mirror of BindSelectorToTag: an empty id becomes null and the tag selector is cleared.
        SelectorVariableId = variableId is { } id && id != Guid.Empty ? id : null;
        SelectorTagId = null;
    }

    /// <summary>Removes both selectors (no external selector source).</summary>
    public void ClearSelector()
    {
        SelectorTagId = null;
        SelectorVariableId = null;
    }
}

/// <summary>One controller command binding within a unit's automation.</summary>
public sealed class UnitAutomationCommandSource
{
    public UnitAutomationCommandSource()
    {
    }

    /// <summary>Copy constructor. The caller assigns the new object's <see cref="AutomationId"/>.</summary>
    public UnitAutomationCommandSource(UnitAutomationCommandSource source)
    {
        // The Command and both source ids are copied, while Id and AutomationId are not.
        ArgumentNullException.ThrowIfNull(source);
        Command = source.Command;
        TagId = source.TagId;
        VariableId = source.VariableId;
    }

    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid AutomationId { get; set; }
    public UnitAutomation? Automation { get; set; }

    public ProcessRunCommand Command { get; set; }

    /// <summary>Plain historian tag source, or null.</summary>
    public Guid? TagId { get; set; }

    /// <summary>Custom variable source, or null. At most one of the sources is set.</summary>
    public Guid? VariableId { get; set; }

    public bool BindsToTag => TagId is { } id && id != Guid.Empty;
    public bool BindsToVariable => VariableId is { } id && id != Guid.Empty;

    /// <summary>Whether this binding is unambiguous: no empty identifier and never both sources.</summary>
    public bool HasUnambiguousSource =>
        TagId != Guid.Empty &&
        VariableId != Guid.Empty &&
        (!BindsToTag || !BindsToVariable);

    /// <summary>Sets a plain historian tag source, clearing any variable source.</summary>
    public void BindToTag(Guid? tagId)
    {
        // An empty id becomes null, and the other source is cleared so that at most one is ever
        // set.
        TagId = tagId is { } id && id != Guid.Empty ? id : null;
        VariableId = null;
    }

    /// <summary>Sets a custom variable source, clearing any tag source.</summary>
    public void BindToVariable(Guid? variableId)
    {
        VariableId = variableId is { } id && id != Guid.Empty ? id : null;
        TagId = null;
    }

    /// <summary>Removes both sources (no controller source).</summary>
    public void ClearSource()
    {
        TagId = null;
        VariableId = null;
    }
}

/// <summary>Associates a selector value with the procedure it selects.</summary>
public sealed class UnitAutomationProcedureSelection
{
    /// <summary>
    /// There is no copy constructor here, unlike the sibling types, so a copy must set Code and
    /// ProcedureId itself. Nothing here keeps Code unique within an automation.
    /// </summary>
    public Guid AutomationId { get; set; }
    public UnitAutomation? Automation { get; set; }

    /// <summary>The controller's integer value that selects the procedure.</summary>
    public long Code { get; set; }

    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ProcedureId { get; set; }
}

/// <summary>One authored metadata field value copied by automatic selection.</summary>
public sealed class UnitAutomationMetadataMapping
{
    public UnitAutomationMetadataMapping()
    {
    }

    /// <summary>Copy constructor. The caller assigns the new object's <see cref="AutomationId"/>.</summary>
    public UnitAutomationMetadataMapping(UnitAutomationMetadataMapping source)
    {
        // ProcedureId and MetadataFieldId are not copied, so the caller must also assign which
        // procedure field the copy fills.
        ArgumentNullException.ThrowIfNull(source);
        SourceKind = source.SourceKind;
        FixedValue = source.FixedValue;
        TagId = source.TagId;
        VariableId = source.VariableId;
    }

    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid AutomationId { get; set; }
    public UnitAutomation? Automation { get; set; }

    /// <summary>Identifies the procedure whose field this mapping fills.</summary>
    public Guid ProcedureId { get; set; }

    public Guid MetadataFieldId { get; set; }

    public UnitAutomationMetadataSourceKind SourceKind { get; set; }

    /// <summary>The fixed value, used only by a fixed source.</summary>
    public string? FixedValue { get; set; }

    /// <summary>Plain historian tag source, or null.</summary>
    public Guid? TagId { get; set; }

    /// <summary>Custom variable source, or null.</summary>
    public Guid? VariableId { get; set; }

    /// <summary>Configures a fixed mapping and clears the tag and variable sources.</summary>
    public void UseFixed(string? value)
    {
        // A null fixed value is accepted as given; nothing here refuses it.
        SourceKind = UnitAutomationMetadataSourceKind.Fixed;
        FixedValue = value;
        TagId = null;
        VariableId = null;
    }

    /// <summary>Configures a historian-tag mapping and clears every other source and fixed value.</summary>
    public void BindToTag(Guid tagId)
    {
        // Unlike the binding types above, Guid.Empty is stored as given rather than normalized to
        // null.
        SourceKind = UnitAutomationMetadataSourceKind.Tag;
        TagId = tagId;
        VariableId = null;
        FixedValue = null;
    }

    /// <summary>Configures a variable mapping and clears every other source and fixed value.</summary>
    public void BindToVariable(Guid variableId)
    {
        SourceKind = UnitAutomationMetadataSourceKind.Variable;
        VariableId = variableId;
        TagId = null;
        FixedValue = null;
    }

    /// <summary>
    ///     Configures a source kind and clears every source and fixed value. A fixed value is
    ///     set through <see cref="UseFixed"/>.
    /// </summary>
    public void Use(UnitAutomationMetadataSourceKind kind)
    {
        // Passing Fixed here leaves FixedValue null. Tag or Variable leaves the kind set with no
        // id, so a follow-up Bind or UseFixed call is what completes the mapping.
        SourceKind = kind;
        FixedValue = null;
        TagId = null;
        VariableId = null;
    }
}

/// <summary>A controller feedback destination of a unit's automation.</summary>
public sealed class UnitAutomationReturnMapping
{
    public UnitAutomationReturnMapping()
    {
    }

    /// <summary>Copy constructor. The caller assigns the new object's <see cref="AutomationId"/>.</summary>
    public UnitAutomationReturnMapping(UnitAutomationReturnMapping source)
    {
        // Id and AutomationId are not copied. TagId is not nullable, so an unset destination reads
        // as Guid.Empty.
        ArgumentNullException.ThrowIfNull(source);
        Kind = source.Kind;
        TagId = source.TagId;
    }

    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid AutomationId { get; set; }
    public UnitAutomation? Automation { get; set; }

    public UnitAutomationReturnKind Kind { get; set; }

    public Guid TagId { get; set; }
}

/// <summary>Metadata automatic-population status.</summary>
public sealed record UnitAutomationMetadataStatus(
    Guid MetadataFieldId,
    string FieldName,
    string SourceName,
    string? Value,
    bool QualityGood,
    bool Valid,
    string? Reason);
