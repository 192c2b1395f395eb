using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

/// <summary>
///     A lineup inside a process model (for example filling or labelling). Channel bindings
///     and quantity indicators belong to it.
/// </summary>
public sealed class Unit
{
    public Unit()
    {
    }

    /// <summary>
    ///     Copy constructor: every configurable attribute comes from <paramref name="source"/>.
    ///     The new object has a new <see cref="Id"/> and no model binding, so the caller
    ///     assigns <see cref="ModelId"/>.
    /// </summary>
    [SetsRequiredMembers]
    public Unit(Unit source)
    {
        // Id keeps its own fresh initializer, and ModelId, Model, Bindings, QuantityIndicators and
        // Automation are not copied, so the copy starts with empty collections and no automation.
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name;
        Code = source.Code;
        Notes = source.Notes;
        Order = source.Order;
        ProductivityFollowsModel = source.ProductivityFollowsModel;
        // Both productivity flags are copied as they stand; nothing here keeps them consistent
        // with each other.
        ProductivityHasOwnConfiguration = source.ProductivityHasOwnConfiguration;
        ProductivityWindowLength = source.ProductivityWindowLength;
        ProductivityWindowUnit = source.ProductivityWindowUnit;
        StopInterlockFollowsModel = source.StopInterlockFollowsModel;
        StopInterlockTagId = source.StopInterlockTagId;
        StopInterlockVariableId = source.StopInterlockVariableId;
        StopInterlockTripWhenTrue = source.StopInterlockTripWhenTrue;
        PrintersFollowModel = source.PrintersFollowModel;
        LabelStartPrinterQueue = source.LabelStartPrinterQueue;
        LabelCompletionPrinterQueue = source.LabelCompletionPrinterQueue;
        ReportStartPrinterQueue = source.ReportStartPrinterQueue;
        ReportCompletionPrinterQueue = source.ReportCompletionPrinterQueue;
    }

    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ModelId { get; set; }
    public ProcessModel? Model { get; set; }

    public required string Name { get; set; }

    public string? Code { get; set; }

    public string? Notes { get; set; }
    public int Order { get; set; }

    public ICollection<ChannelBinding> Bindings { get; set; } = new List<ChannelBinding>();
    public ICollection<QuantityIndicator> QuantityIndicators { get; set; } = new List<QuantityIndicator>();

    // --- Productivity window (per-unit override with model-following) ---

    /// <summary>True when this unit's productivity window follows the model default.</summary>
    public bool ProductivityFollowsModel { get; set; } = true;

    /// <summary>
    ///     False when this unit's productivity configuration follows the model default.
    /// </summary>
    public bool ProductivityHasOwnConfiguration { get; set; }

    /// <summary>
    /// An unmatched value makes ProductivityWindow zero, not an exception, so code reading the
    /// window must allow for a zero span.
    /// </summary>
    public ProductivityTimeUnit ProductivityWindowUnit { get; set; }

    /// <summary>Length of the productivity window expressed in <see cref="ProductivityWindowUnit"/>.</summary>
    public int ProductivityWindowLength { get; set; } = 24;

    /// <summary>Time span of this unit's productivity window (zero for an unknown unit of time).</summary>
    public TimeSpan ProductivityWindow =>
        ProductivityWindowUnit switch
        {
            ProductivityTimeUnit.Hour => TimeSpan.FromHours(ProductivityWindowLength),
            ProductivityTimeUnit.Day => TimeSpan.FromDays(ProductivityWindowLength),
            _ => TimeSpan.Zero
        };

    /// <summary>True when this unit's stop interlock follows the model's.</summary>
    public bool StopInterlockFollowsModel { get; set; } = true;

    /// <summary>A plain historian tag binding, or null.</summary>
    public Guid? StopInterlockTagId { get; set; }

    /// <summary>A custom variable, or null. Exclusive with the tag binding.</summary>
    public Guid? StopInterlockVariableId { get; set; }

    /// <summary>Polarity of a tag binding (true = trip while the tag reads true).</summary>
    public bool StopInterlockTripWhenTrue { get; set; } = true;

    // --- The per-unit ("own") interlock side ---

    /// <summary>The unit's own interlock source, used when it does not follow the model.</summary>
    public StopInterlockSource OwnStopInterlockSource =>
        new(StopInterlockTagId, StopInterlockVariableId, StopInterlockTripWhenTrue, false);

    /// <summary>Own a historian tag binding; clears any own variable reference.</summary>
    public void BindStopInterlockToTag(Guid? tagId)
    {
        // Guid.Empty is stored as null, so an empty id never counts as a binding. Setting one side
        // always clears the other, which keeps tag and variable exclusive.
        StopInterlockTagId = tagId is { } id && id != Guid.Empty ? id : null;
        StopInterlockVariableId = null;
    }

    /// <summary>Own a virtual variable; clears any own tag binding. See <see cref="BindStopInterlockToTag"/>.</summary>
    public void BindStopInterlockToVariable(Guid? variableId)
    {
        // The same rule applies in the other direction: an empty id becomes null and the tag side
        // is cleared.
        StopInterlockVariableId = variableId is { } id && id != Guid.Empty ? id : null;
        StopInterlockTagId = null;
    }

    /// <summary>Removes the own interlock source, leaving the unit's own side free of one.</summary>
    public void ClearStopInterlockSource()
    {
        StopInterlockTagId = null;
        StopInterlockVariableId = null;
    }

    // --- Print destinations (named-queue references) ---

    /// <summary>True when this unit's four commands print to the model's four queues.</summary>
    public bool PrintersFollowModel { get; set; } = true;

    /// <summary>Named queue for label printing at procedure start; null = that command prints nothing.</summary>
    public string? LabelStartPrinterQueue { get; set; }

    /// <summary>Named queue for label printing at procedure completion; null = nothing.</summary>
    public string? LabelCompletionPrinterQueue { get; set; }

    /// <summary>Named queue for the procedure-start report; null = nothing.</summary>
    public string? ReportStartPrinterQueue { get; set; }

    /// <summary>Named queue for the procedure-completion report; null = nothing.</summary>
    public string? ReportCompletionPrinterQueue { get; set; }

    /// <summary>The queue a command prints to; null means that command does nothing.</summary>
    public string? PrinterQueueFor(ProcessActionKind kind, ProcessActionTrigger trigger) =>
        (kind, trigger) switch
        {
            (ProcessActionKind.Label, ProcessActionTrigger.Start) => LabelStartPrinterQueue,
            (ProcessActionKind.Label, _) => LabelCompletionPrinterQueue,
            (ProcessActionKind.Report, ProcessActionTrigger.Start) => ReportStartPrinterQueue,
            (ProcessActionKind.Report, _) => ReportCompletionPrinterQueue,
            _ => null
        };

    /// <summary>Sets the queue a command prints to. Only label and report commands have a printer slot.</summary>
    public void SetPrinterQueue(ProcessActionKind kind, ProcessActionTrigger trigger, string? queue)
    {
        switch (kind, trigger)
        {
            case (ProcessActionKind.Label, ProcessActionTrigger.Start):
                // Any trigger other than Start goes to the completion slot, mirroring
                // PrinterQueueFor, so the two methods must keep the same mapping. A null queue
                // means that command prints nothing.
                LabelStartPrinterQueue = queue; break;
            case (ProcessActionKind.Label, _):
                LabelCompletionPrinterQueue = queue; break;
            case (ProcessActionKind.Report, ProcessActionTrigger.Start):
                ReportStartPrinterQueue = queue; break;
            case (ProcessActionKind.Report, _):
                ReportCompletionPrinterQueue = queue; break;
            default:
                // Kinds other than Label and Report throw here, while PrinterQueueFor returns null
                // for them.
                throw new ArgumentOutOfRangeException(
                    nameof(kind), kind, "Only label and report commands have a printer slot.");
        }
    }

    // --- Controller automation ---

    /// <summary>
    ///     Optional automatic procedure selection by this unit's controller. Absent until one
    ///     is attached.
    /// </summary>
    public UnitAutomation? Automation { get; set; }

    /// <summary>
    ///     Returns this unit's automation, creating and attaching an empty one when absent, for
    ///     the automation editor to obtain a place to write into.
    /// </summary>
    public UnitAutomation EnsureAutomation()
    {
        // The automation is created with UnitId set to this unit's current Id. If Id is reassigned
        // later, UnitId is not updated here.
        return Automation ?? (Automation = new UnitAutomation { UnitId = Id });
    }
}
