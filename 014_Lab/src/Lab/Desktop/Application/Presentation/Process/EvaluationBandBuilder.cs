using System;
using System.Collections.Generic;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// Turns evaluation criteria — the bands a process rates its measurements
/// against — into chart bands: a criterion whose limits the process sets
/// becomes a <see cref="ChartBandSpec"/> through <see cref="Build"/>, which bounds
/// it with <c>MinY</c>/<c>MaxY</c> and labels it with its name; one with neither
/// limit has no chart representation and is skipped.
/// </summary>
public static class EvaluationBandBuilder
{
    /// <param name="criteria">The criteria to turn into bands, in the order the
    /// chart draws them; one with neither limit is skipped.</param>
    /// <param name="referenceValue">Resolves a relative criterion's
    /// <see cref="EvaluationCriterion.ReferenceChannelId"/> to the reference value the
    /// band surrounds with its tolerance, or <see langword="null"/> while that value
    /// is not yet established — such a band has no edges to draw and is skipped.</param>
    public static IReadOnlyList<ChartBandSpec> Build(
        System.Collections.Generic.IEnumerable<EvaluationCriterion> criteria,
        Func<Guid, double?>? referenceValue = null)
    {
        // Bands keep the input order of the criteria; skipped criteria leave no gap.
        var bands = new List<ChartBandSpec>();
        foreach (EvaluationCriterion criterion in criteria)
        {
            ChartBandSpec? band = BuildBand(criterion, referenceValue);
            if (band is not null)
            {
                bands.Add(band);
            }
        }
        return bands;
    }

    /// <summary>
    /// Builds the chart bands of the evaluation a procedure runs, looked up in
    /// every cached model (procedure ids are unique across systems). Empty when
    /// the procedure runs no evaluation or is not in any cached model.
    /// </summary>
    public static IReadOnlyList<ChartBandSpec> ForProcedure(
        IProcessService procedures,
        Guid procedureId,
        Func<Guid, double?>? referenceValue = null)
    {
        // The first model holding the procedure is used; the remaining models are not searched.
        foreach (ProcessModel model in procedures.GetCachedModels())
        {
            if (model.FindProcedure(procedureId) is not null)
            {
                return ForProcedure(model, procedureId, referenceValue);
            }
        }
        return [];
    }

    /// <summary>
    /// Builds the chart bands of the evaluation a procedure of one process model runs — the
    /// criteria of the evaluation the procedure carries, in their declared order, through
    /// <see cref="Build"/>. Empty when the process does not hold the procedure, the procedure runs no evaluation, or
    /// the evaluation is no longer in the model.
    /// </summary>
    public static IReadOnlyList<ChartBandSpec> ForProcedure(
        ProcessModel model,
        Guid procedureId,
        Func<Guid, double?>? referenceValue = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        Procedure? procedure = model.FindProcedure(procedureId);
        Guid? evaluationId = procedure?.EvaluationId;
        // A procedure with no evaluation id and an evaluation id the model no longer holds both
        // end in the empty result.
        EvaluationDefinition? evaluation = evaluationId is { } id ? model.FindEvaluation(id) : null;
        return evaluation is null
            ? Array.Empty<ChartBandSpec>()
            : Build(evaluation.OrderedCriteria, referenceValue);
    }

    /// <summary>
    /// Builds the chart bands of an active session's evaluation — through the
    /// procedure the session runs, its evaluation's
    /// criteria through <see cref="Build"/>. Empty when the unit runs no session,
    /// or the definition no longer holds that procedure.
    /// </summary>
    public static IReadOnlyList<ChartBandSpec> ForRunningUnit(
        IProcessService procedures,
        ProcessModel model,
        Guid unitId,
        Func<Guid, double?>? referenceValue = null)
    {
        ArgumentNullException.ThrowIfNull(procedures);
        var session = procedures.FindActiveSession(unitId);
        // A session found but no longer active is treated like no session, so a finished run draws
        // no bands.
        return session is null || !session.IsActive
            ? Array.Empty<ChartBandSpec>()
            : ForProcedure(model, session.ProcedureId, referenceValue);
    }

    private static ChartBandSpec? BuildBand(EvaluationCriterion criterion, Func<Guid, double?>? referenceValue)
    {
        switch (criterion.LimitKind)
        {
            // One limit is enough: a criterion with only Max gives a band open below, with MinY
            // null.
            case CriterionLimitKind.FixedBand when criterion.Min is not null || criterion.Max is not null:
                return new()
                {
                    MinY = criterion.Min,
                    MaxY = criterion.Max,
                    Label = criterion.Name,
                };
            // A relative criterion draws its tolerance band between
            // reference − tolerance and reference + tolerance as soon as the
            // reference value is established and finite; until then it is skipped.
            case CriterionLimitKind.RelativeToSetpoint when criterion.ReferenceChannelId is { } referenceChannelId:
                double? reference = referenceValue?.Invoke(referenceChannelId);
                // NaN or infinite references are skipped as well as null, so a band never gets
                // non-finite edges; reference 10 with tolerance 0.5 gives 9.5 to 10.5.
                if (reference is { } established
                    && double.IsFinite(established))
                {
                    return new()
                    {
                        MinY = established - criterion.Tolerance,
                        MaxY = established + criterion.Tolerance,
                        Label = criterion.Name,
                    };
                }
                return null;
            // Relative criteria without a reference channel, and fixed criteria with neither
            // limit, fall through to here.
            default:
                return null;
        }
    }
}
