/*
 * Profile load states, explicitly numbered; None, value 0, is the default.
 */
namespace Lab.Desktop.Domain.Features.Integrators.Primitives;

public enum IntegratorProfileStatus
{
    None = 0,

    Loading = 1,

    Ok = 2,

    NotFound = 3,

    StaleOffline = 4
}
