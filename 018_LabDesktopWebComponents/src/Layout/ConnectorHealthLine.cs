using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Web.Resources;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// The status line naming the connector's health, shared by every surface that shows it,
/// rendered from a <see cref="ConnectorHealthSummary"/>.
/// </summary>
public static class ConnectorHealthLine
{
    /// <summary>
    /// Stopped when the connector is not running, online when no device is in trouble,
    /// otherwise the worst device named as silent or unstable.
    /// </summary>
    public static string Text(ConnectorHealthSummary summary, IStringLocalizer<ShellStrings> text)
    {
        // Both arguments are required; the checks run before any lookup.
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(text);
        // A stopped connector wins over any device health, so Worst is not read then.
        if (!summary.Running)
        {
            return text["Status_HealthConnectorStopped"];
        }

        var worst = summary.Worst;
        // No worst device means none is in trouble.
        if (worst is null)
        {
            return text["Status_HealthOnline"];
        }

        // Any health other than Offline (silent) is reported as unstable.
        return worst.Health == ConnectionHealth.Offline
            ? text["Status_HealthConnectorSilent", worst.Name]
            : text["Status_HealthConnectorUnstable", worst.Name];
    }
}
