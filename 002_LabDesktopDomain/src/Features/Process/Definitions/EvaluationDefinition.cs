namespace Lab.Desktop.Domain.Features.Process.Definitions;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// A model's finite-sample evaluations. One criterion
/// evaluates one channel over one series.
/// </summary>
/// <remarks>
/// Identity is <see cref="EvaluationDefinition.Id"/>, not <see cref="Name"/> — that
/// argument lives once, on <see cref="ProcessProcedure.Identity"/>.
/// </remarks>
public sealed class EvaluationDefinition
{
    /// <summary>Required by EF Core for materialization; all properties init.</summary>
    public EvaluationDefinition()
    {
    }

    /// <summary>
    /// Criteria are not copied; the caller clones each criterion and attaches it.
    /// </summary>
    [SetsRequiredMembers]
    public EvaluationDefinition(EvaluationDefinition source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name;
        Notes = source.Notes;
    }

    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ModelId { get; set; }
    public ProcessModel? Model { get; set; }

    public required string Name { get; set; }
    public string? Notes { get; set; }

    public ICollection<EvaluationCriterion> Criteria { get; set; } = new List<EvaluationCriterion>();

    /// <summary>Criteria in evaluation order.</summary>
    /// <remarks>The store maps this as a navigation too (the migrations' EvaluationDefinitionId), so it is a
    /// list that loading can add to.</remarks>
    public IReadOnlyList<EvaluationCriterion> OrderedCriteria =>
        this.Criteria.OrderBy(c => c.Order).ToList();
}
