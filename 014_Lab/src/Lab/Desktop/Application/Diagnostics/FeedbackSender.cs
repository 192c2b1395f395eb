using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lab.Desktop.Application.Auth;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Account.Primitives;
using Lab.Desktop.Domain.Features.Feedback;
using Lab.Desktop.Domain.Features.Feedback.Abstractions;
using Lab.Desktop.Domain.Features.Feedback.Primitives;
using Microsoft.Extensions.Localization;
using Serilog;

namespace Lab.Desktop.Application.Diagnostics;

/// <summary>
///     Ships an end-user's report to the feedback endpoint.
///     Token if there is one, anonymous otherwise → POST /api/v1/feedback. Losing a report must cost
///     the user nothing, so the caller gets an outcome instead of an exception.
/// </summary>
public sealed class FeedbackSender : IFeedbackService
{
    private readonly AccountOptions       _options;
    private readonly IAccountService      _account;
    private readonly IStringLocalizer<AccountStrings> _text;
    private readonly HttpClient           _httpClient;

    public FeedbackSender(AccountOptions options, IAccountService account, IStringLocalizer<AccountStrings> text,
        HttpClient? httpClient = null)
    {
        _options = options;
        _account = account;
        _text = text;
        // When no client is supplied, the sender creates its own and keeps it for its lifetime.
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task<FeedbackSendOutcome> SubmitAsync(FeedbackReport report, CancellationToken cancellationToken = default)
    {
        // Bug reports need no token and may go out even from a local session; every other kind is
        // refused below when no token can be had.
        var requiresToken = report.Kind != FeedbackKind.Bug;
        if (requiresToken && _account.IsLocalSession)
            return new FeedbackSendOutcome(Accepted: false, Error: _text["Report_DemoProfile"], CaptureDropped: false);

        var signedIn = _account.State is AccountState.SignedIn or AccountState.SignedInOffline;

        // An anonymous report never asks the account for a token, so it carries no identity even
        // when the user is signed in.
        var token = report.Anonymous ? null : await _account.GetAccessTokenAsync(cancellationToken);

        // The sign-in message applies only to a signed-in user whose token came back empty. A
        // signed-out user, or one asking to stay anonymous, goes on and posts with no
        // Authorization header.
        if (requiresToken && signedIn && !report.Anonymous && string.IsNullOrEmpty(token))
            return new FeedbackSendOutcome(Accepted: false, Error: _text["Report_SignInRequired"], CaptureDropped: false);

        // A capture the server cannot take is not worth sending alone: the report's message is
        // what the user wrote, the screenshot decoration. Shrink it down to the server's cap;
        // if it still will not fit, drop the whole report here rather than let the server refuse it.
        byte[]? capture = null;
        // Only non-bug reports carry a capture; a bug report's screenshot is never sent, so it can
        // never be the reason that report fails.
        if (requiresToken && report.Capture is { Length: > 0 } captureBytes)
        {
            // A capture already within the limits goes as is. Otherwise Fit tries to shrink it,
            // and a null result means no smaller PNG fits, so the whole report stops here.
            capture = FeedbackCaptureLimits.Fits(captureBytes) ? captureBytes : FeedbackCaptureFit.Fit(captureBytes)?.Png;
            if (capture is null)
                return new FeedbackSendOutcome(Accepted: false, Error: _text["Report_CaptureTooLarge"], CaptureDropped: false);
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_options.Authority), "/api/v1/feedback"));
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            request.Content = JsonContent.Create(new FeedbackBody(
                Kind: report.Kind.ToString(),
                Summary: report.Summary,
                Detail: report.Detail,
                AppVersion: report.AppVersion,
                Source: report.Source,
                OccurredAt: report.OccurredAt,
                Capture: capture));

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The body is read before the status is checked because both the success path and the
            // refusal path take their reason from it.
            var body = await ReadBodyAsync(response, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // The server may discard the capture and keep the report, and says so in the body.
                var wasDropped = capture is not null && ErrorOf(body, "capture") == "dropped";
                return new FeedbackSendOutcome(Accepted: true, Error: null, CaptureDropped: wasDropped);
            }

            return new FeedbackSendOutcome(Accepted: false, Error: MessageFor(response.StatusCode, ErrorOf(body, "error")), CaptureDropped: false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new FeedbackSendOutcome(Accepted: false, Error: null, CaptureDropped: false);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Warning(ex, "A report could not be sent to Fentatia.");

            // A null message here means the failure was not a reachability problem. The outcome
            // still reports the report as undelivered.
            return new FeedbackSendOutcome(Accepted: false, Error: GetUnreachableMessage(ex, _text), CaptureDropped: false);
        }
    }

    /// <summary>
    ///     Why a report could not be delivered, when the exception says plainly that the server
    ///     could not be reached. Those are the failure a user owns: their network, or the server
    ///     being down. Anything else is ours.
    /// </summary>
    internal static string? GetUnreachableMessage(Exception ex, IStringLocalizer<AccountStrings> text)
    {
        // The framework's own reason travels as inner exceptions; walking them is how 'the
        // network is down' is told apart from 'we did not expect this'.
        for (var inner = ex; inner is not null; inner = inner.InnerException)
        {
            // The first match anywhere in the chain wins. A TimeoutException wrapped inside a
            // cancellation therefore still reads as unreachable.
            if (inner is HttpRequestException or System.Net.Sockets.SocketException or TimeoutException)
                return text["Report_ServerUnreachable"].Value;
        }

        return null;
    }

    private string MessageFor(HttpStatusCode status, string? error)
        => status switch
        {
            HttpStatusCode.BadRequest when error == "capture_not_png" => _text["Report_CaptureNotPng"],
            HttpStatusCode.BadRequest when error == "invalid_body" => _text["Report_InvalidBody"],
            HttpStatusCode.Unauthorized => _text["Report_SignInRequired"],
            HttpStatusCode.RequestEntityTooLarge when error == "capture_too_large" => _text["Report_CaptureTooLarge"],
            HttpStatusCode.RequestEntityTooLarge => _text["Report_BodyTooLarge"],
            HttpStatusCode.TooManyRequests => _text["Report_TooMany"],
            _ => _text["Report_ServerRefused", (int)status],
        };

    /// <summary>
    ///     The server answers naming a stable reason per refusal. That reason
    ///     is what picks the dialog's sentence — an oversize capture and an oversize report are
    ///     the same 413 on the wire, and nobody should be told their whole report is too large
    ///     for a picture.
    /// </summary>
    private static async Task<string?> ReadBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // A body that cannot be read turns into null, and the status code alone then picks the
            // message.
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    private static string? ErrorOf(string? body, string name)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only a string property counts. A number, an object or a null value yields no reason
            // at all.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }
        catch (JsonException)
        {
            // Not JSON (a proxy's HTML page, say) — fall through to the generic message.
        }

        return null;
    }

    /// <summary>The request body posted to the feedback endpoint; the capture is left out when there is none.</summary>
    private sealed record FeedbackBody(
        string    Kind,
        string?   Summary,
        string?   Detail,
        string?   AppVersion,
        string?   Source,
        DateTimeOffset OccurredAt,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] byte[]? Capture
    );
}
