/*
 * Describes one command inside a process action, and its Kind decides the default verdict filter.
 * Changing Kind resets VerdictFilter, so a Label command defaults to Ok and any other kind to All.
 * The copy constructor carries the settings across onto a fresh Id and leaves ActionId for the
 * caller to set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class ProcessActionCommand
{
    private ProcessActionKind _kind;

    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ActionId { get; set; }
    public ProcessAction? Action { get; set; }

    public int Order { get; set; }

    public ProcessActionKind Kind
    {
        get => _kind;
        set
        {
            // Returning early when Kind is unchanged keeps a VerdictFilter that was set by hand,
            // and only a real change of kind overwrites it.
            if (_kind == value)
            {
                return;
            }

            _kind = value;
            VerdictFilter = DefaultVerdictFilterFor(value);
        }
    }

    public ProcessActionTrigger Trigger { get; set; }
    public Guid? LabelTemplateId { get; set; }
    public LabelTemplate? LabelTemplate { get; set; }
    public Guid? ReportTemplateId { get; set; }
    public ReportTemplate? ReportTemplate { get; set; }
    public Guid? LogicActionId { get; set; }
    public Guid? DatabaseDeviceId { get; set; }
    public string? DatabaseTable { get; set; }
    public ICollection<DatabaseColumnMapping> DatabaseColumns { get; set; } = [];

    /// <summary>
    /// Sorts by Order, then by column name with ordinal comparison, so ties resolve the same way
    /// whatever the current culture is.
    /// </summary>
    public IReadOnlyList<DatabaseColumnMapping> OrderedDatabaseColumns =>
        [.. DatabaseColumns.OrderBy(static column => column.Order).ThenBy(static column => column.Column, StringComparer.Ordinal)];

    public bool AutoPrint { get; set; }
    public bool FreezeInRun { get; set; }
    public RunVerdictFilter VerdictFilter { get; set; } = DefaultVerdictFilterFor(default);
    public ICollection<LabelFieldMapping> Mappings { get; set; } = [];

    public ProcessActionCommand()
    {
    }

    public ProcessActionCommand(ProcessActionCommand source)
    {
        ArgumentNullException.ThrowIfNull(source);

        Order = source.Order;
        // Kind is assigned before VerdictFilter because its setter resets the filter, and copying
        // the filter last keeps the source's value. For example, a Label command whose filter is
        // All stays All instead of falling back to Ok.
        Kind = source.Kind;
        Trigger = source.Trigger;
        LabelTemplateId = source.LabelTemplateId;
        ReportTemplateId = source.ReportTemplateId;
        LogicActionId = source.LogicActionId;
        DatabaseDeviceId = source.DatabaseDeviceId;
        DatabaseTable = source.DatabaseTable;
        AutoPrint = source.AutoPrint;
        FreezeInRun = source.FreezeInRun;
        VerdictFilter = source.VerdictFilter;
    }

    public static RunVerdictFilter DefaultVerdictFilterFor(ProcessActionKind kind) =>
        kind == ProcessActionKind.Label
            ? RunVerdictFilter.Ok
            : RunVerdictFilter.All;
}
