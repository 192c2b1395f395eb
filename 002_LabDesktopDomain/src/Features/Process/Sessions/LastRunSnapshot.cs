using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Sessions;

/// <summary>
/// Snapshot léger du dernier run pour l'affichage.
/// </summary>
public sealed record LastRunSnapshot
{
    /// <summary>Identifiant DURABLE du run.</summary>
    public required Guid RunId { get; init; }

    /// <summary>Unité de test portée par le run.</summary>
    public required Guid UnitId { get; init; }

    /// <summary>Procédure exécutée — référence durable (catalogue).</summary>
    public Guid ProcedureId { get; init; }

    /// <summary>
    /// Libellé de procédure — DONNÉE DÉRIVÉE de <see cref="ProcedureId"/>, gelée au run. Affichage
    /// seul.
    /// </summary>
    public string? Procedure { get; init; }

    /// <summary>Terminaison technique (interrompu / terminé). Orthogonal au <see cref="Verdict"/>.</summary>
    public required DaqSessionState Status { get; init; }

    /// <summary>Verdict métier de l'UUT.</summary>
    public required RunVerdict Verdict { get; init; }

    /// <summary>
    /// Elapsed is computed as FinishedAt minus this value.
    /// </summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// Stays null while the run is unfinished, which makes Elapsed null too through lifted
    /// subtraction.
    /// </summary>
    public DateTimeOffset? FinishedAt { get; init; }

    /// <summary>Durée totale du run — <c>null</c> tant que le run n'est pas terminé.</summary>
    public TimeSpan? Elapsed => FinishedAt - StartedAt;

    /// <summary>
    /// From clamps this to at least 1, so a session reporting 0 cycles still shows 1.
    /// </summary>
    public int CycleCount { get; init; } = 1;

    /// <summary>
    /// From sets this to the larger of the persisted count and the distinct cycle indices with a
    /// NOK result. For example, a persisted 1 with NOK results on cycles 2, 3 and 3 again gives 2.
    /// It is not capped by CycleCount.
    /// </summary>
    public int FailedCycles { get; init; }

    /// <summary>
    /// Métadonnées du run GELÉES au run (snapshot).
    /// Par défaut vide — un run sans masque ne porte aucune métadonnée.
    /// </summary>
    public FrozenRunMetadata Metadata { get; init; } = FrozenRunMetadata.Empty;

    /// <summary>
    /// Agrégat par critère — projection pure des résultats de cycles.
    /// </summary>
    public IReadOnlyList<RunCriterionAggregate> Criteria { get; init; } = [];

    /// <summary>
    /// Projette la session comptée vers le snapshot.
    /// </summary>
    /// <param name="metadata">
    /// Métadonnées effectivement gelées au run — fournies par l'appelant, qui les possède : le
    /// snapshot ne devine ni ne recalcule rien.
    /// </param>
    /// <param name="criterionResults">
    /// Résultats par critère saisis par l'opérateur — PREUVE DURABLE de chaque mesure.
    /// </param>
    public static LastRunSnapshot From(
        DaqSession session,
        string? procedureName,
        IEnumerable<RunMetadataValue> metadata,
        IEnumerable<RunCriterionResult> criterionResults)
    {
        // All three arguments are checked before any projection, so a null never yields a partial
        // snapshot.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(criterionResults);

        // Un run persisté referme TOUJOURS sur son unité : l'absence est une faute d'intégrité,
        // jamais une valeur « absente » à projeter silencieusement.
        var unitId = session.UnitId
                     ?? throw new ArgumentException("The run names no unit.", nameof(session));

        // Copie unique : l'appelant garde la main sur l'énumérable qu'il a passé.
        var results = criterionResults.ToList();

        // Cycles NOK constatés : un cycle compte une fois, quel que soit le nombre de critères NOK.
        var observedFailedCycles = results
            .Where(result => result.Outcome == CriterionOutcome.Nok)
            .Select(result => result.CycleIndex)
            .Distinct()
            .Count();

        // A blank or whitespace-only procedure name becomes null rather than an empty label.
        return new LastRunSnapshot
        {
            RunId = session.Id,
            UnitId = unitId,
            ProcedureId = session.ProcedureId,
            Procedure = string.IsNullOrWhiteSpace(procedureName) ? null : procedureName,
            Status = session.State,
            Verdict = session.Verdict,
            StartedAt = session.StartedAt,
            FinishedAt = session.FinishedAt,
            CycleCount = Math.Max(1, session.CycleCount),

            // Les cycles NOK constatés bornent le compteur persisté.
            FailedCycles = Math.Max(session.FailedCycleCount, observedFailedCycles),

            Metadata = FrozenRunMetadata.From(metadata),
            Criteria = RunCriterionAggregate.FoldAll(results),
        };
    }

    /// <summary>L’agrégat porté pour un critère donné, <c>null</c> si absent.</summary>
    public RunCriterionAggregate? FindCriterion(Guid criterionId)
    {
        // Linear scan in list order. If two aggregates share a criterion id, the first one wins.
        foreach (var aggregate in Criteria)
        {
            if (aggregate.SourceCriterionId == criterionId)
            {
                return aggregate;
            }
        }

        // No aggregate carries this id, or Criteria is empty.
        return null;
    }
}
