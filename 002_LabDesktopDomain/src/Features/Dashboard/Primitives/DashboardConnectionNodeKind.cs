/*
 * Names the four kinds of node in a dashboard connection network.
 */
namespace Lab.Desktop.Domain.Features.Dashboard.Primitives;

public enum DashboardConnectionNodeKind
{
    Terminal,

    ConnectionPoint,

    Junction,

    OpenEnd
}
