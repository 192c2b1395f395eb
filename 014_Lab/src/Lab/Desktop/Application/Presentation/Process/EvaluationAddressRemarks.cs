using System.Collections.Generic;
using System.Linq;
using Admission;
using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// The page's remark on another of the process's points an address is
/// shared with: the segment the address is read at and the names of the
/// other points reading it.
/// </summary>
internal static class EvaluationAddressRemarks
{
    internal readonly record struct SharedSegment(string Segment, IReadOnlyList<string> Names);

    /// <summary>
    /// What the address of <paramref name="evaluation"/> shares with
    /// another of the process's evaluations — the segment it is read at,
    /// and the names of the other evaluations in that group — or
    /// <c>null</c> when the evaluation is in no group.
    /// </summary>
    internal static SharedSegment? ForEvaluation(ProcessModel model, EvaluationDefinition evaluation)
    {
        // The first group holding the evaluation wins; an evaluation is looked up by Id, not by
        // name, so renames do not break the match.
        foreach (IGrouping<string, EvaluationDefinition> group in ProcessTagAddresses.GroupEvaluationsByName(model))
        {
            if (group.Any(candidate => candidate.Id == evaluation.Id))
            {
                string segment = group.Key;
                // The evaluation itself is left out, so a group of two yields a single name; the
                // list is empty if the group holds only this evaluation.
                IReadOnlyList<string> names = [.. group
                    .Where(candidate => candidate.Id != evaluation.Id)
                    .Select(candidate => candidate.Name)];
                return new SharedSegment(segment, names);
            }
        }
        return null;
    }

    /// <summary>
    /// The sharing of the addresses of <paramref name="evaluation"/>'s
    /// criteria, grouped by segment, with the names of the criteria reading
    /// each.
    /// </summary>
    internal static IReadOnlyList<SharedSegment> ForCriteria(ProcessModel model, EvaluationDefinition evaluation)
    {
        // A criterion whose name resolves to null is listed as an empty string rather than
        // dropped, so each group keeps one entry per criterion.
        return [.. ProcessTagAddresses
            .GroupCriteriaByName(model, evaluation)
            .Select(shared => new SharedSegment(
                shared.Key,
                [.. shared
                    .Select(criterion => ProcessTagAddresses.CriterionName(model, criterion) ?? string.Empty)]))];
    }
}
