using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Http;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The HTTP-level verdict on who may talk to the agent's HTTP MCP endpoint — a local caller only.
///
/// A request is turned away unless its <c>Host</c> header names this machine.  An <c>Origin</c>
/// header, when the caller carries one, must name a page served from this machine as well, and a
/// request carrying more than one <c>Origin</c> header is refused outright.  A call without an
/// <c>Origin</c> header passes on the <c>Host</c> check alone.
///
/// A refused request is journaled and answered with 403.
/// </summary>
public sealed class McpLocalRequestMiddleware
{
    private readonly RequestDelegate _next;

    public McpLocalRequestMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // All Origin values are passed on, so a request with two Origin headers can be refused
        // rather than judged on one of them.
        var origin = context.Request.Headers.Origin;
        var refusal = McpLocalRequestPolicy.Refuse(
            context.Request.Host.Value,
            origin);
        if (refusal is null)
        {
            await _next(context);
            return;
        }

        // Header values go through Describe, so a refusal entry is at most 80 characters per
        // header and holds no control characters.
        Diagnostics.AppLog.For(Domain.Components.Communication.Primitives.LogSource.Server).Warning(
            "MCP request refused: {Reason:l} (Host {Host:l}, Origin {Origin:l})",
            refusal,
            McpLocalRequestPolicy.Describe(context.Request.Host.Value),
            McpLocalRequestPolicy.Describe(origin.ToString()));

        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        // The request never reaches the rest of the pipeline once refused.
        await context.Response.WriteAsync(McpLocalRequestPolicy.RefusalBody);
    }
}

/// <summary>
/// The arithmetic of <see cref="McpLocalRequestMiddleware"/>, apart from the pipe: whether a
/// request's <c>Host</c> names this machine, and why a request is turned away.
/// </summary>
public static class McpLocalRequestPolicy
{
    /// <summary>The reply given to a refused request — literal English on purpose (no localized string).</summary>
    public const string RefusalBody = "Forbidden: the agent endpoint only answers local callers.";

    /// <summary>The most characters of a refused header that reach the journal.</summary>
    private const int JournalLength = 80;

    /// <summary>
    /// Why a request with this <c>Host</c> and these <c>Origin</c> headers must not reach the MCP
    /// endpoint; empty means it may.  A request carrying more than one <c>Origin</c> header is
    /// refused outright.
    /// </summary>
    public static string? Refuse(string? host, IReadOnlyList<string> origins)
    {
        // Without published names only localhost and loopback addresses pass.
        return Refuse(host, origins, []);
    }

    /// <summary>
    /// <see cref="Refuse(string, IReadOnlyList{string})"/> widened by the names this machine
    /// publishes the listening host at (<paramref name="published"/>).
    /// </summary>
    public static string? Refuse(string? host, IReadOnlyList<string> origins, IReadOnlyList<string> published)
    {
        ArgumentNullException.ThrowIfNull(published);

        if (string.IsNullOrWhiteSpace(host))
        {
            return "the request names no host";
        }

        // Host is checked before Origin, so a foreign Host is refused even when the Origin is
        // local.
        if (!IsLocalAuthority(host, published))
        {
            return "the Host header is not local";
        }

        if (origins.Count > 1)
        {
            return "the request carries more than one Origin header";
        }

        var origin = origins.Count == 1 ? origins[0] : null;
        // A blank single Origin is treated as no Origin, passing on the Host check alone.
        if (string.IsNullOrWhiteSpace(origin))
        {
            return null;
        }

        if (!IsLocalOrigin(origin, published))
        {
            return "the Origin header is not local";
        }

        return null;
    }

    /// <summary>
    /// TRUE when an authority — a host alone or <c>host:port</c> — names this machine's
    /// loopback host.  See <see cref="IsLocalAuthority(string?, IReadOnlyList{string})"/> for
    /// the published-name form.
    /// </summary>
    public static bool IsLocalAuthority(string? authority)
    {
        return IsLocalAuthority(authority, []);
    }

    /// <summary>
    /// <see cref="IsLocalAuthority(string?)"/> widened by <paramref name="published"/> — the
    /// names this machine publishes the listening host at.  The loopback names — localhost,
    /// 127.0.0.1, ::1 — always qualify.
    /// </summary>
    public static bool IsLocalAuthority(string? authority, IReadOnlyList<string> published)
    {
        if (string.IsNullOrWhiteSpace(authority))
        {
            return false;
        }

        // HostString strips the port, so "localhost:5000" and "[::1]:5000" are judged by their
        // host part.
        return IsLocalName(new HostString(authority.Trim()).Host, published);
    }

    /// <summary>
    /// TRUE when an <c>Origin</c> header names a page served from this machine.
    /// </summary>
    public static bool IsLocalOrigin(string? origin)
    {
        return IsLocalOrigin(origin, []);
    }

    /// <summary>
    /// <see cref="IsLocalOrigin(string?)"/> widened by the names this machine publishes the
    /// listening host at; only an http or https origin qualifies.
    /// </summary>
    public static bool IsLocalOrigin(string? origin, IReadOnlyList<string> published)
    {
        // A value that does not parse as an absolute URI is not local, so an Origin like "null" is
        // refused.
        if (string.IsNullOrWhiteSpace(origin) || !Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        return (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            && IsLocalName(uri.Host, published);
    }

    /// <summary>
    /// One header value, flattened and truncated for the diagnostic journal — a control
    /// character must not reach the log reader; empty reads as such, so the entry still says
    /// the header was absent.
    /// </summary>
    public static string Describe(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "(none)";
        }

        var take = value.Length > JournalLength ? value[..JournalLength] : value;
        // Each control character becomes '?', keeping the entry on one line with the same length
        // as the truncated value.
        return string.Create(take.Length, take, static (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                span[i] = char.IsControl(source[i]) ? '?' : source[i];
            }
        });
    }

    /// <summary>
    /// TRUE when a host — with or without brackets around an IPv6 literal — names this
    /// machine's loopback host or one of its <paramref name="published"/> names.  Every side is
    /// <see cref="Bare"/>d and address names compare by value, not by written form.
    /// </summary>
    private static bool IsLocalName(string host, IReadOnlyList<string> published)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        var name = Bare(host);
        if (string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var isAddress = IPAddress.TryParse(name, out var address);
        if (isAddress && IPAddress.IsLoopback(address!))
        {
            return true;
        }

        foreach (var entry in published)
        {
            if (string.IsNullOrWhiteSpace(entry))
            {
                continue;
            }

            var candidate = Bare(entry);
            // When both sides are addresses they compare by value, so "::1" and "0:0:0:0:0:0:0:1"
            // match; otherwise names compare case-insensitively.
            var equal = isAddress && IPAddress.TryParse(candidate, out var other)
                ? address!.Equals(other!)
                : string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase);
            if (equal)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Trims the brackets RFC 2732 puts around an IPv6 literal.</summary>
    private static string Bare(string value)
    {
        var trimmed = value.Trim();
        // Only a matched pair of brackets is trimmed; a lone "[" is kept, and the length check
        // keeps "[" alone from being sliced.
        return trimmed.Length > 1 && trimmed[0] == '[' && trimmed[^1] == ']'
            ? trimmed[1..^1]
            : trimmed;
    }
}
