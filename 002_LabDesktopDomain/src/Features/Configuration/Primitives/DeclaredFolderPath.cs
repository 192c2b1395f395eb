using System;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Configuration.Primitives;

/// <summary>
/// The folder grammar a row is validated against, chosen by the area that owns it.
/// </summary>
public static class DeclaredFolderPath
{
    /// <summary>
    /// Every area not named here, including any added later, falls through to the process grammar.
    /// </summary>
    public static StringComparer Comparer(DeclaredFolderArea area) => area switch
    {
        DeclaredFolderArea.Dashboards => DashboardFolderPath.Comparer,
        DeclaredFolderArea.ConnectorDevices => DeviceFolderPath.Comparer,
        _ => ProcessFolderPath.Comparer,
    };

    /// <summary>
    /// Both the bool and normalized come from the chosen grammar, so the same path can pass for one
    /// area and fail for another, such as a three-level path under Dashboards.
    /// </summary>
    public static bool TryNormalize(
        DeclaredFolderArea area, string? path, out string normalized) => area switch
        {
            DeclaredFolderArea.Dashboards => DashboardFolderPath.TryNormalize(path, out normalized),
            DeclaredFolderArea.ConnectorDevices => DeviceFolderPath.TryNormalize(path, out normalized),
            _ => ProcessFolderPath.TryNormalize(path, out normalized),
        };

    /// <summary>
    /// Containment must use the same area as normalization; mixing areas can disagree on separators
    /// or depth.
    /// </summary>
    public static bool IsWithin(DeclaredFolderArea area, string path, string folder) => area switch
    {
        DeclaredFolderArea.Dashboards => DashboardFolderPath.IsWithin(path, folder),
        DeclaredFolderArea.ConnectorDevices => DeviceFolderPath.IsWithin(path, folder),
        _ => ProcessFolderPath.IsWithin(path, folder),
    };

    /// <summary>
    /// Moves a path from folder to destination under the owning area's grammar; the result is not
    /// checked against that area's depth limit here.
    /// </summary>
    public static string Rebase(
        DeclaredFolderArea area, string path, string folder, string destination) => area switch
        {
            DeclaredFolderArea.Dashboards => DashboardFolderPath.Rebase(path, folder, destination),
            DeclaredFolderArea.ConnectorDevices => DeviceFolderPath.Rebase(path, folder, destination),
            _ => ProcessFolderPath.Rebase(path, folder, destination),
        };
}
