/*
 * Reasons a user or role operation is refused, from an unknown user to a wrongly shaped PIN.
 */
namespace Lab.Desktop.Domain.Features.LocalUsers.Primitives;

public enum LocalUserRefusalReason
{
    RoleNotOnStation,

    AnonymousRoleNotAssignable,

    UserNotFound,

    MasterCannotBeDeleted,

    BuiltInRoleCannotBeDeleted,

    RoleAssignedToUsers,

    NoMasterAdministrator,

    PinShape
}
