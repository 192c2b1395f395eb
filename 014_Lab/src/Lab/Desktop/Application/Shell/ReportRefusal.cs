namespace Lab.Desktop.Application.Shell;

/// <summary>Why a report cannot be sent from here (see <see cref="StationReportAccess"/>); None when it can.</summary>
public enum ReportRefusal
{
    None,
    NotStationScreen,
    NoCredential
}
