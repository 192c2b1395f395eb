/*
 * Maps acquisition history and per-run records (metadata, criteria, occurrences, labels, reports,
 * database rows, import receipts) into one EF Core model. Model configuration is found by
 * reflection instead of being listed. Unlike the events and history-index contexts, it adds no
 * case-fold interceptor and does not map fold_case.
 */
using Lab.Desktop.Database.History.Configuration;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.History;

public sealed class DaqDbContext : DbContext
{
    public DaqDbContext(DbContextOptions<DaqDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access, so no backing fields are needed. EF
    /// still finds these types through the DbSet properties.
    /// </summary>
    public DbSet<DaqAcquisition> Acquisitions => Set<DaqAcquisition>();
    public DbSet<DaqHistory> Histories => Set<DaqHistory>();
    public DbSet<DaqGroupSnapshot> GroupSnapshots => Set<DaqGroupSnapshot>();
    public DbSet<DaqChannelSnapshot> ChannelSnapshots => Set<DaqChannelSnapshot>();
    public DbSet<RunMetadataValue> RunMetadataValues => Set<RunMetadataValue>();
    public DbSet<RunRecipeWrite> RunRecipeWrites => Set<RunRecipeWrite>();
    public DbSet<RunCriterionResult> RunCriterionResults => Set<RunCriterionResult>();
    public DbSet<RunCriterionWindowMarker> RunCriterionWindowMarkers => Set<RunCriterionWindowMarker>();
    public DbSet<RunOccurrenceObservationMarker> RunOccurrenceObservationMarkers => Set<RunOccurrenceObservationMarker>();
    public DbSet<RunOccurrenceEvent> RunOccurrenceEvents => Set<RunOccurrenceEvent>();
    public DbSet<RunComment> RunComments => Set<RunComment>();
    public DbSet<RunAnnotation> RunAnnotations => Set<RunAnnotation>();
    public DbSet<RunProductivityRecord> RunProductivityRecords => Set<RunProductivityRecord>();
    public DbSet<RunLabelArtifact> RunLabelArtifacts => Set<RunLabelArtifact>();
    public DbSet<RunLabelResolvedValue> RunLabelResolvedValues => Set<RunLabelResolvedValue>();
    public DbSet<RunLabelPrintAttempt> RunLabelPrintAttempts => Set<RunLabelPrintAttempt>();
    public DbSet<RunReportArtifact> RunReportArtifacts => Set<RunReportArtifact>();
    public DbSet<RunReportPrintAttempt> RunReportPrintAttempts => Set<RunReportPrintAttempt>();
    public DbSet<RunDatabaseRow> RunDatabaseRows => Set<RunDatabaseRow>();
    public DbSet<RunDatabaseRowValue> RunDatabaseRowValues => Set<RunDatabaseRowValue>();
    public DbSet<RunDatabaseRowAttempt> RunDatabaseRowAttempts => Set<RunDatabaseRowAttempt>();
    /// <summary>
    /// The property name differs from the entity type RunImportReceipt. By EF convention the table
    /// is named ImportReceipts unless a configuration overrides it.
    /// </summary>
    public DbSet<RunImportReceipt> ImportReceipts => Set<RunImportReceipt>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Applies only configurations whose namespace is exactly
        // "Lab.Desktop.Database.History.Configuration". Nested namespaces are not included, and
        // neither are the EventConfiguration and IndexConfiguration namespaces used by the other
        // contexts.
        modelBuilder.ApplyConfigurationsFromAssembly(
            typeof(DaqDbContext).Assembly,
            type => type.Namespace == typeof(DaqDbContext).Namespace + ".Configuration");
    }
}
