/*
 * Declares how one pending crash report is held and resolved, and the property names that
 * diagnostic log entries carry their context under.
 */
using Lab.Desktop.Domain.Components.Diagnostics;

namespace Lab.Desktop.Application.Diagnostics;

public interface ICrashConsentService
{
    PendingCrash Pending { get; }

    event EventHandler Changed;

    void Publish(PendingCrash crash);

    Task AutoSendAsync(PendingCrash crash, CancellationToken cancellationToken = default);

    /// <summary>
    /// Submitting and dismissing both take alwaysSend, so either way of resolving the pending crash
    /// carries the same standing choice.
    /// </summary>
    Task SubmitAsync(bool alwaysSend, CancellationToken cancellationToken = default);

    Task DismissAsync(bool alwaysSend, CancellationToken cancellationToken = default);
}

public static class DiagnosticLogPropertyNames
{
    public const string Area = "Area";
    public const string Component = "Component";
    /// <summary>
    /// Logger is the only constant here whose value differs from its own name; it maps to
    /// SourceContext.
    /// </summary>
    public const string Logger = "SourceContext";
    public const string AssetName = "AssetName";
    public const string TagName = "TagName";
    public const string Operation = "Operation";
    public const string Client = "Client";
    public const string Session = "Session";
    public const string Unit = "Unit";
    public const string Procedure = "Procedure";
    public const string RunId = "RunId";
    public const string RemoteDevice = "RemoteDevice";
    public const string DiagnosticDetail = "DiagnosticDetail";
}
