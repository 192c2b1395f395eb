/*
 * Names the five areas that can hold declared folders.
 */
namespace Lab.Desktop.Domain.Features.Configuration.Primitives;

public enum DeclaredFolderArea
{
    Dashboards,

    ProcessModels,

    ProcessReports,

    ProcessLabels,

    ConnectorDevices
}
