/*
 * Chooses automatic or manual routing; Automatic, value 0, is the default.
 */
namespace Lab.Desktop.Domain.Features.Dashboard.Primitives;

public enum DashboardConnectionRouteMode
{
    Automatic,

    Manual
}
