using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// Turns away a request whose <c>Host</c> or <c>Origin</c> is not an address this station itself serves.
/// </summary>
/// <remarks>
/// <para>
/// The decision is left to <see cref="McpLocalRequestPolicy.Refuse"/>, given the request's Host, its
/// <c>Origin</c> header and the addresses this station publishes.
/// </para>
/// <para>
/// A refused request is logged and answered with status 403 and, when a localizer is available, a
/// short plain-text reason.
/// </para>
/// </remarks>
public sealed class RequestAuthorityMiddleware
{
    /// <summary>The resx key of the words a turned-away request is answered with.</summary>
    private const string RefusalKey = "Host_AddressRefused";

    private readonly Microsoft.AspNetCore.Http.RequestDelegate _next;
    private readonly IReadOnlyList<string> _published;

    /// <summary>A middleware that turns back any request not addressed as one of these.</summary>
    /// <param name="next">The pipeline a request that is entitled to the shell moves on through.</param>
    /// <param name="published">The addresses this station serves its shell at.</param>
    public RequestAuthorityMiddleware(Microsoft.AspNetCore.Http.RequestDelegate next, IReadOnlyList<string> published)
    {
        _next = next;
        _published = published;
    }

    /// <summary>Carries a request this station is entitled to, and turns any other back with a reason.</summary>
    public async Task InvokeAsync(Microsoft.AspNetCore.Http.HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Origin is read once and the same value goes both to the decision and to the log, so what
        // is logged is exactly what was judged.
        Microsoft.Extensions.Primitives.StringValues origin = context.Request.Headers.Origin;
        string? reason = McpLocalRequestPolicy.Refuse(
            context.Request.Host.Value, origin, _published);

        // A null reason is the only signal to pass the request on; any text, even an empty one,
        // refuses it.
        if (reason is null)
        {
            await _next(context);
            return;
        }

        // Host and Origin go through Describe before they are logged, so the raw header text is
        // not written as is.
        AppLog.For(LogSource.Web).Warning(
            "Web request refused: {Reason:l} (Host {Host:l}, Origin {Origin:l})",
            reason, McpLocalRequestPolicy.Describe(context.Request.Host.Value),
            McpLocalRequestPolicy.Describe(origin.ToString()));

        // Status and content type are set before any body is written, since once the body starts
        // the headers have gone out.
        context.Response.StatusCode = 403;
        context.Response.ContentType = "text/plain; charset=utf-8";

        // With no scope or no localizer registered the 403 goes out with an empty body rather than
        // failing.
        if (context.RequestServices?
            .GetService(typeof(IStringLocalizer<ShellStrings>)) is IStringLocalizer<ShellStrings> words)
        {
            await context.Response.WriteAsync(words[RefusalKey].Value);
        }
    }
}
