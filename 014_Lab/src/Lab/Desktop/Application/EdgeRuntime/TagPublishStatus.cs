using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua;

namespace Lab.Desktop.Application.EdgeRuntime;

/// <summary>
/// The OPC UA <see cref="StatusCode"/> a tag publishes, as a function of its liveness: a substituted tag publishes
/// <see cref="StatusCodes.UncertainSubstituteValue"/>; a tag whose device went silent publishes
/// <see cref="StatusCodes.UncertainLastUsableValue"/> -- its last value is retained, but its current value is unknown;
/// a communicating tag publishes <see cref="StatusCodes.Good"/>; and any other tag publishes
/// <see cref="StatusCodes.BadDataUnavailable"/>.
/// </summary>
internal static class TagPublishStatus
{
    public static StatusCode For(Tag tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        // The tag is read through one snapshot so substitution and both liveness flags come from
        // the same moment rather than three separate reads.
        return For(tag.Snapshot());
    }

    public static StatusCode For(TagSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return For(snapshot.Substitution, snapshot.Communicating, snapshot.WentSilent);
    }

    /// <summary>
    /// Arm order sets precedence: any substitution wins over liveness, and for an unsubstituted tag
    /// going silent wins over communicating, so a tag flagged both silent and communicating
    /// publishes UncertainLastUsableValue, not Good.
    /// </summary>
    public static StatusCode For(ValueSubstitution substitution, bool communicating, bool wentSilent) => substitution switch
    {
        ValueSubstitution.None when wentSilent => StatusCodes.UncertainLastUsableValue,
        ValueSubstitution.None when communicating => StatusCodes.Good,
        ValueSubstitution.None => StatusCodes.BadDataUnavailable,
        _ => StatusCodes.UncertainSubstituteValue,
    };
}
