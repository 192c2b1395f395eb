using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Feedback;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Feedback.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Serilog;
using LogSource = Lab.Desktop.Domain.Components.Communication.Primitives.LogSource;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>Report writing for an assistant. Its one tool opens the station's report form, already filled in,
/// through <see cref="ReportFormState"/> and <see cref="IUiAutomationService"/>. The person at the station still
/// has to press Send.</summary>
[McpServerToolType]
public sealed class ReportTools {
    /// <summary>The longest Summary the feedback form accepts. A longer summary is refused.</summary>
    internal const int SummaryMaxLength = 120;

    private readonly ReportFormState _form;
    private readonly IUiAutomationService? _ui;
    private readonly IAccountService? _account;
    private readonly ILocalUserSession? _station;

    /// <summary>Takes the form state, plus the optional window, account and station-user services.</summary>
    public ReportTools(ReportFormState form, IUiAutomationService? ui = null, IAccountService? account = null,
        ILocalUserSession? station = null) {
        _form = form;
        _ui = ui;
        _account = account;
        _station = station;
    }

    /// <summary>Opens the station's report form, filled in, for the person at the station to check and send.</summary>
    /// <param name="kind"><c>DriverRequest</c>, <c>Bug</c> or <c>Suggestion</c>.</param>
    /// <param name="summary">One line, at most <see cref="SummaryMaxLength"/> characters — the form's Summary.</param>
    /// <param name="details">Optional longer text — the form's Details.</param>
    /// <returns>
    /// A success object with these members:
    /// <c>opened</c> — <c>true</c>.
    /// <c>sent</c> — always <c>false</c>.
    /// <c>kind</c> and <c>summary</c>.
    /// <c>included</c> — whether a capture of the station's window comes with the report.
    /// <c>captureNote</c> — null unless the capture had a problem.
    /// <c>message</c> — says the report waits for the person.
    /// An error object is returned instead for an unknown kind or an empty or over-long summary. A refusal object
    /// (<c>error</c>, <c>hint</c> and <c>reason</c>) is returned when the role signed in at the station lacks
    /// <see cref="LocalPermission.ReportsSend"/>, when the station has no window of its own, when its session
    /// cannot send, or when the form is open, busy, or holds a report the person is writing.</returns>
    /// <example><code>report_draft { "kind": "DriverRequest", "summary": "Need a driver for a Heidolph stirrer-hotplate", "details": "Make/model: Heidolph MR Hei-Tec. Protocol: serial RS232 9600 8N1 over a USB-serial adapter. Interface: one rotation-speed setpoint, starts and stops stirring, reports the actual speed." }</code></example>
    [McpServerTool(Name = "report_draft", Destructive = false, Idempotent = false, OpenWorld = false),
     Description("Opens the station's report form in its window, already filled in with a report to Fentatia that you wrote — a driver request, a bug or a suggestion — for the person at the station to read, correct and send. This tool NEVER sends: nothing reaches Fentatia until the person presses Send, and the outcome shows in the station's status bar, not in this answer. Like the title bar's report button, it first captures the window and offers that capture with the report, ticked. Offer it, and ask the person before calling it, when: the person needs equipment that no driver in driver_capabilities reaches (kind DriverRequest: make, model, protocol, interface and what was tried); a tool or the program fails in a way that looks like a defect of Fentatia Lab rather than of the input or of the plant (kind Bug: what was done, what was expected, what happened, and the error text); or the person asks for an improvement (kind Suggestion). Never put passwords, keys or tokens in it. A station not signed in to a Fentatia account sends the report without one, and the form tells the person Fentatia cannot reply to it. Refused with a reason and a hint, opening nothing, when the role signed in at the station does not hold Send reports to Fentatia (not_permitted), the station has no window of its own (no_station_window), its session cannot send, as in the demo profile (no_credential), the form is open or busy (form_busy), or it holds a report the person is writing (draft_in_progress).")]
    public async Task<object> ReportDraft(
        [Description("DriverRequest, Bug or Suggestion.")] string kind,
        [Description("One line, at most 120 characters: the form's Summary.")] string summary,
        [Description("Optional longer text, the form's Details: for a driver, the make, model, protocol, interface and what was tried; for a bug, the steps, what was expected and what happened.")] string? details = null) {
        var parsedKind = ParseKind(kind);
        if (parsedKind is not { } wanted) {
            return McpToolSupport.Error($"'{kind}' is not a kind of report.",
                "Use DriverRequest (a driver Fentatia Lab does not have), Bug (a defect of the program) or Suggestion (an improvement the person asked for).");
        }

        // The length limit applies to the trimmed summary. For example, 125 characters with 10
        // spaces around them passes as 115.
        var line = summary?.Trim() ?? string.Empty;
        if (line.Length == 0) {
            return McpToolSupport.Error("A report needs a summary.", "Write one line saying what the report is about; the rest goes in details.");
        }
        if (line.Length > SummaryMaxLength) {
            return McpToolSupport.Error($"The summary is {line.Length} characters long, and the form's Summary takes {SummaryMaxLength}.",
                "Shorten it to one line and put the rest in details.");
        }

        // The input is validated first, so a malformed call is answered with the input error even
        // at a station that would refuse the report anyway.
        if (Refusal() is { } refusal) {
            return refusal;
        }

        // Details that are blank or only whitespace are passed on as null rather than as an empty
        // string.
        var extra = string.IsNullOrWhiteSpace(details) ? null : details.Trim();
        if (!await _form.OpenAgentDraftAsync(_ui, wanted, line, extra)) {
            return FormInUse();
        }

        AppLog.For(LogSource.Agent)
            .Information("MCP report_draft: {Kind:l} {Summary} opened at the station for the person to read and send",
                ReportFormState.KindWords(wanted), line);
        return new {
            opened = true,
            sent = false,
            kind = wanted.ToString(),
            summary = line,
            included = _form.Capture is not null,
            captureNote = _form.CaptureProblem is { } note && note != ReportCaptureProblem.None ? note.ToString() : null,
            message = "The report form is open in the station's window with this text. Nothing has been sent: the person reads it, may correct it, and presses Send, and the outcome shows in the station's status bar, not here. Tell the person the report is waiting for them at the station.",
        };
    }

    /// <summary>Returns why no report may be opened at this station right now, or <c>null</c> if the draft can be
    /// opened.</summary>
    private object? Refusal() {
        // With no station-user session, the permission counts as not held, so the report is
        // refused.
        if (!StationReportAccess.IsOffered(_station?.Can(LocalPermission.ReportsSend) ?? false, false)) {
            return Refused("not_permitted", "The role signed in at the station does not send reports to Fentatia.",
                "An administrator can turn on Send reports to Fentatia for that role on the Users page. Until then, tell the person what you would have reported.");
        }

        // A missing UI service counts as having no window. Any refusal other than the two handled
        // here falls through to the form checks below.
        switch (StationReportAccess.RefusalOf(_ui?.HasWindow ?? false, _account)) {
            case ReportRefusal.NotStationScreen:
                return Refused("no_station_window",
                    "This station has no window of its own to open the report form in: it serves its pages to browsers only, and a report is written on the station's own screen.",
                    "Tell the person what to report; they can send it from the Account page of a station running the desktop app.");
            case ReportRefusal.NoCredential:
                return Refused("no_credential",
                    "This station's session cannot send a report to Fentatia: it is the demo profile's local session, which sends none, or a sign-in to the station's Fentatia account that holds no credential to send under.",
                    "Tell the person what you would have reported. On a station signed in to its account, they can sign in again on the Account page and then you can call report_draft again.");
        }

        // These checks run before opening the form, but OpenAgentDraftAsync can still report the
        // form as in use. That covers a person taking the form between the check and the open.
        if (_form.IsOpen || _form.IsCapturing || _form.IsSending) {
            return FormInUse();
        }

        // A draft is never allowed to overwrite text the person has typed, so this is refused
        // rather than replaced.
        if (_form.HoldsPersonsText) {
            return Refused("draft_in_progress", "The station's report form holds a report the person is writing, and a draft never replaces it.",
                "Ask the person to send or clear that report first, then call report_draft again.");
        }

        return null;
    }

    private static object FormInUse() =>
        Refused("form_busy", "The report form is open at the station, or a report is being captured or sent.",
            "Ask the person to send or close the form, then call report_draft again.");

    private static object Refused(string reason, string error, string hint) =>
        new { error, hint, reason };

    /// <summary>Reads the kind word whatever its capitalisation, ignoring any character that is not a letter.
    /// Returns <c>null</c> if the word names no kind.</summary>
    private static FeedbackKind? ParseKind(string text) {
        // Every non-letter is dropped before matching. So "Driver-Request", "driver_request" and
        // "DRIVER REQUEST" all give "driverrequest", and a null kind gives an empty word that
        // matches no kind.
        var word = new string(((text ?? string.Empty).Where(char.IsLetter).ToArray())).ToLowerInvariant();
        return word switch {
            "bug" => FeedbackKind.Bug,
            "suggestion" => FeedbackKind.Suggestion,
            "driverrequest" or "driver" => FeedbackKind.DriverRequest,
            _ => null,
        };
    }
}
