using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Domain.Features.LocalUsers.Definitions;

/// <summary>
/// Why the station refused a PIN or a roster change, carried as data so the
/// wording is a client concern.
/// </summary>
/// <remarks>
/// The <c>ToString</c> below is the neutral English, for the exception's message and for
/// anything reading it with no resources bound.
/// </remarks>
public sealed record LocalUserRefusal(
    LocalUserRefusalReason Reason,
    IReadOnlyList<object> Arguments)
{
    /// <summary>Builds a refusal from a reason and its format arguments.</summary>
    public static LocalUserRefusal For(LocalUserRefusalReason reason, params object[] arguments) =>
        new(reason, arguments);

    /// <inheritdoc />
    public override string ToString()
    {
        // Copies the arguments into the object array string.Format expects. The invariant culture
        // formats numbers the same on every station.
        var rendered = Arguments.Select(argument => argument).ToArray();
        return string.Format(CultureInfo.InvariantCulture, Sentence(Reason), rendered);
    }

    /// <summary>
    /// A reason without its own arm renders with the PIN wording, so each new reason needs an arm.
    /// A sentence's placeholders must not exceed the arguments given, or string.Format throws
    /// FormatException.
    /// </summary>
    private static string Sentence(LocalUserRefusalReason reason) => reason switch
    {
        LocalUserRefusalReason.RoleNotOnStation => "That role is not on this station. Pick a role that exists.",
        LocalUserRefusalReason.AnonymousRoleNotAssignable => "Not signed in cannot be assigned to a user.",
        LocalUserRefusalReason.UserNotFound => "User not found.",
        LocalUserRefusalReason.MasterCannotBeDeleted => "The master administrator cannot be deleted.",
        LocalUserRefusalReason.BuiltInRoleCannotBeDeleted => "Built-in roles cannot be deleted.",
        LocalUserRefusalReason.RoleAssignedToUsers => "This role is assigned to users. Reassign them first.",
        LocalUserRefusalReason.NoMasterAdministrator => "No master administrator exists.",
        _ => "A PIN must be {0} to {1} digits.",
    };
}
