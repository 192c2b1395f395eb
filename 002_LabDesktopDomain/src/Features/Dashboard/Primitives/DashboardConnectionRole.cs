/*
 * Names a connection's role; Bidirectional comes first, so it is the default value.
 */
namespace Lab.Desktop.Domain.Features.Dashboard.Primitives;

public enum DashboardConnectionRole
{
    Bidirectional,

    Input,

    Output
}
