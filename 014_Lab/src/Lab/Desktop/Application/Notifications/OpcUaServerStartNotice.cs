using System.Threading;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Notifications;

/// <summary>
/// Tells the operator the OPC UA server could not be started and asks before changing the
/// connection. "The port is in use — do you want to change it?" is one question with a
/// consequence, not a step in a procedure. This judges nothing about the port, the network, or
/// the certificate: the refusal decides that, and this class only shows it.
/// </summary>
public sealed class OpcUaServerStartNotice
{
    /// <summary>The one page where the connection is changed.</summary>
    public const string ServerRoute = "/connector?server=opcua";

    private readonly INotificationService notifications;
    private readonly IServerConfiguration server;
    private readonly ICommunicationService communication;
    private readonly IEngineeringLockService engineeringLock;
    private readonly IStationMutationBoundary stationMutations;
    private readonly IWebAccessSettingsService webAccess;
    private readonly IMcpSettingsService agentAccess;
    private readonly IServerPortProbe probe;
    private readonly IStringLocalizer<ConnectorStrings> text;
    private readonly IStringLocalizer<SharedStrings> vocabulary;
    private readonly IModbusServerService? modbusServer;
    private readonly IStationBrokerService? stationBroker;
    private readonly Lock gate = new();
    private int taking;
    private Guid? noticeId;

    /// <summary>
    /// Navigates to the connector page, where the connection lives. Set by the shell.
    /// </summary>
    public Action? NavigateToServer { get; set; }

    public OpcUaServerStartNotice(INotificationService notifications,
        IServerConfiguration server,
        ICommunicationService communication,
        IEngineeringLockService engineeringLock,
        IStationMutationBoundary stationMutations,
        IWebAccessSettingsService webAccess,
        IMcpSettingsService agentAccess,
        IServerPortProbe probe,
        IStringLocalizer<ConnectorStrings> text,
        IStringLocalizer<SharedStrings> vocabulary,
        IModbusServerService? modbusServer = null,
        IStationBrokerService? stationBroker = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(vocabulary);
        this.notifications = notifications;
        this.server = server;
        this.communication = communication;
        this.engineeringLock = engineeringLock;
        this.stationMutations = stationMutations;
        this.webAccess = webAccess;
        this.agentAccess = agentAccess;
        this.probe = probe;
        this.text = text;
        this.vocabulary = vocabulary;
        this.modbusServer = modbusServer;
        this.stationBroker = stationBroker;
    }

    /// <summary>Shows the refusal and asks what to do about it.</summary>
    /// <remarks>
    /// Keyed and replaces rather than stacks: a second call is never a second copy of itself.
    /// </remarks>
    public Notification Report(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // The port comes from the refusal when it names one, else the configured port; a null port
        // means the notice offers only the connector page.
        var notice = Build(ConnectorRefusalText.Of(failure, this.text), PortFromRefusal(failure, this.server.Port));
        Show(notice);
        return notice;
    }

    /// <summary>
    /// The occupied port the refusal names — from the handled exception or its base exception.
    /// A structured refusal carries the port as argument zero; without one, a refusal that reads
    /// as a port refusal means the configured port, because that is the port it tried to bind.
    /// </summary>
    internal static int? PortFromRefusal(Exception failure, int configuredPort)
    {
        // The refusal may arrive wrapped, so the base exception is checked too; the outer
        // exception wins when both carry one.
        var refusing = failure as IConnectorRefusal ?? failure.GetBaseException() as IConnectorRefusal;
        if (refusing?.Refusal is { Reason: ConnectorRefusalReason.PortInUse or ConnectorRefusalReason.OpcUaPortInUse } structured)
            return structured.Arguments is [int port, ..] ? port : configuredPort;

        // A structured refusal with any other reason is not a port refusal, so no port is offered
        // even if the text would match. Only an unstructured failure falls back to reading it as a
        // port refusal.
        return refusing is not null || ServerPortRefusal.Of(failure, false) is null ? null : configuredPort;
    }

    private int WebPort => this.webAccess.Settings.EffectiveWebPort;

    private int AgentPort => this.agentAccess.Settings.Port;

    private int? ModbusPort => this.modbusServer?.Configuration.Port;

    private int? BrokerPort => this.stationBroker?.Configuration.Port;

    private Notification Build(string message, int? occupiedPort)
    {
        var actions = new List<NotificationAction>();

        // Offer the next free port only when this port was the problem — otherwise the button
        // would offer to move the server somewhere that has nothing to do with the refusal.
        if (occupiedPort is { } taken && OpcUaPortSuggestion.After(taken, this.WebPort, this.AgentPort, this.probe.IsFree, this.ModbusPort, this.BrokerPort)
            is { } suggested)
            actions.Add(new NotificationAction(this.text["ServerStart_UsePort", suggested],
                () => _ = this.StartOnPortAsync(suggested, message),
                true,
                LocalPermission.ConnectorConfigure,
                this.TryUsePortBlocked));

        // Always offered, and needs only view permission, so the operator has a way forward even
        // when no port can be suggested.
        actions.Add(new NotificationAction(this.text["ServerStart_OpenConnector"],
            () => this.NavigateToServer?.Invoke(),
            false,
            LocalPermission.ConnectorView,
            null));

        // Reading noticeId under the gate lets a rebuilt notice reuse the id on screen, so Show
        // replaces it instead of stacking a copy.
        lock (this.gate)
            return new Notification
            {
                Id = this.noticeId ?? Guid.NewGuid(),
                Severity = NotificationSeverity.Warning,
                Title = this.text["ServerStart_FailedTitle"],
                Message = message,
                Actions = actions,
            };
    }

    /// <summary>
    /// Why the port can not be changed right now, in the operator's own words — or null when it can.
    /// </summary>
    private string? TryUsePortBlocked()
    {
        // The engineering lock is checked first, so a locked station reports the lock even when
        // the server is also not loaded.
        if (this.engineeringLock.IsEngineeringLocked)
            return StationLockRefusalText.EngineeringLocked(this.vocabulary);

        return this.server.IsLoaded
            ? null
            : ConnectorRefusalText.For(ConnectorRefusal.For(ConnectorRefusalReason.ServerNotLoaded), this.text);
    }

    /// <summary>
    /// Shows the notice in place of the one on screen, if any. A final notice is shown but no
    /// longer kept as the one to replace.
    /// </summary>
    private void Show(Notification notice, bool final = false)
    {
        Guid? shown;
        lock (this.gate)
        {
            // Swap under the lock but call the notification service outside it, so a slow or
            // re-entrant service never holds the gate.
            shown = this.noticeId;
            // A final notice clears the id, so the next Report shows a fresh notice rather than
            // overwriting the success message.
            this.noticeId = final ? null : notice.Id;
        }

        if (shown is { } id)
        {
            this.notifications.Replace(id, notice);
            return;
        }

        this.notifications.Show(notice);
    }

    private void Dismiss()
    {
        Guid? shown;
        lock (this.gate)
        {
            // Clearing before dismissing means a Report racing this call starts a new notice
            // instead of replacing a dismissed one.
            shown = this.noticeId;
            this.noticeId = null;
        }

        if (shown is { } id)
            this.notifications.Dismiss(id);
    }

    /// <summary>Runs the port change once at a time; a second press while one runs does nothing.</summary>
    internal async Task StartOnPortAsync(int port, string failedMessage)
    {
        // Exchange returns the previous value, so only the caller that flips 0 to 1 runs; a press
        // while a change is in flight returns at once without queuing a second change.
        if (Interlocked.Exchange(ref this.taking, 1) == 1)
            return;

        try
        {
            await this.TryUsePortAsync(port, failedMessage).ConfigureAwait(false);
        }
        finally
        {
            // Reset in finally so a thrown change still frees the button; otherwise every later
            // press would be ignored.
            Volatile.Write(ref this.taking, 0);
        }
    }

    /// <summary>
    /// Moves the OPC UA port to the one the notice suggested and starts the server on it, as one
    /// station change.
    /// </summary>
    private async Task TryUsePortAsync(int port, string failedMessage)
    {
        // The decision this notice was offered on has to still be true when it is acted on.
        // A server running by now needs no new port; a port no longer usable gets the
        // notice back instead of a change.
        if (this.communication.IsServerRunning)
        {
            this.Dismiss();
            return;
        }

        // Re-checked against the web, agent, Modbus and broker ports and a fresh probe, since any
        // of them may have taken the port since the offer was built.
        if (StationPortRule.Of(port, this.WebPort, this.AgentPort, null, this.probe.IsFree(port), this.ModbusPort, this.BrokerPort) != default)
        {
            // Rebuilt with the same port so the offer is recomputed and moves on to the next free
            // port, if any.
            this.Show(this.Build(failedMessage, port));
            return;
        }

        try
        {
            // The station boundary wraps the engineering lock, so the save and the start run as
            // one change under both.
            await this.stationMutations.RunStationMutationAsync(
                () => this.engineeringLock.RunMutationAsync(async () =>
                {
                    // Every other server setting is passed back unchanged; only the port differs.
                    await this.server.UpdateAsync(port, this.server.ApplicationName, this.server.NetworkName,
                        this.server.AuthMode, this.server.Username, this.server.Password).ConfigureAwait(false);
                    // Start runs only after the port was saved, so it binds the new port.
                    await this.communication.StartServerAsync().ConfigureAwait(false);
                })).ConfigureAwait(false);
        }
        catch (Exception changeFailure) when (changeFailure is EngineeringLockedException or StationReadOnlyException)
        {
            // The station stopped accepting changes before this could change it. Nothing was
            // written, and the offer itself already says why it is not allowed now.
            return;
        }
        catch (Exception changeFailure)
        {
            // The port from the new failure, defaulting to the attempted port, drives the next
            // offer, not the originally configured one.
            this.Show(this.Build(ConnectorRefusalText.Of(changeFailure, this.text), PortFromRefusal(changeFailure, port)));
            return;
        }

        // A start that returns without throwing may still leave the server stopped; the new port
        // stays saved and the notice offers the next one after it.
        if (!this.communication.IsServerRunning)
        {
            // Running is the only proof the start took. Show the refusal the station already
            // owns instead, and keep the number that was saved.
            var refusal = ConnectorRefusal.For(ConnectorRefusalReason.OpcUaPortInUse, port);
            var report = this.Build(ConnectorRefusalText.For(refusal, this.text), port);
            this.Show(report);
            return;
        }

        // Logged only once the server is confirmed running on the new port.
        AppLog.For(LogSource.App).Information(
            "The OPC UA server moved to port {Port} from the boot notice and started.", port);

        // Final: the success notice replaces the warning and is not kept as the one to replace.
        this.Show(new Notification
        {
            Severity = NotificationSeverity.Info,
            Title = this.text["ServerStart_MovedTitle"],
            Message = this.text["ServerStart_MovedMessage", port, this.server.Endpoint],
        }, true);
    }
}
