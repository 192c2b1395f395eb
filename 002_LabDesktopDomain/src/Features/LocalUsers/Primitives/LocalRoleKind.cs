/*
 * Role kinds with fixed numbers; Custom, value 0, is the default.
 */
namespace Lab.Desktop.Domain.Features.LocalUsers.Primitives;

public enum LocalRoleKind
{
    Custom = 0,

    Admin = 1,

    Anonymous = 2
}
