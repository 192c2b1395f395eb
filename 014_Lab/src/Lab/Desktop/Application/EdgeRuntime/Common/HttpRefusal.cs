using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Models;

namespace Lab.Desktop.Application.EdgeRuntime.Common;

/// <summary>
/// What an HTTP exchange that did not carry its outcome refuses, as one fact
/// every HTTP driver spells identically.
///
/// <para><see cref="Coded" /> labels the <b>status</b> a driver received —
/// <c>HTTP 503</c> — while <see cref="Describe" /> renders the status, its
/// reason phrase and the start of the body.</para>
///
/// <para>The rendered body is folded to one line, has credentials redacted
/// and is cut off at <b>MaximumBodyLength</b> characters.</para>
/// </summary>
public static class HttpRefusal
{
    /// <summary>The most characters of an answer's body that are rendered —
    /// whole, when it's shorter.</summary>
    public const int MaximumBodyLength = 200;

    /// <summary>The code a status was refused under: numeric status, no
    /// reason text.</summary>
    public static WriteRefusal Coded(HttpStatusCode status) =>
        WriteRefusal.Code("HTTP " + ((int)status).ToString(CultureInfo.InvariantCulture));

    /// <summary>What an answer with this status was refused, and why: its
    /// code, reason phrase and the start of the body the answer gave when
    /// that body can be read.</summary>
    public static async Task<string> DescribeAsync(
        HttpResponseMessage response, AssetCredentials? credentials, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(response);

        string? body = null;
        try
        {
            // A read cancelled by the caller still propagates; any other read failure leaves body
            // null.
            body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        when (!cancellationToken.IsCancellationRequested)
        {
            // The body is evidence, never a precondition for reporting the
            // status that was already received.
        }

        return Describe(response.StatusCode, response.ReasonPhrase, body, credentials);
    }

    /// <summary>The same sentence without the transport in the way — the
    /// reason phrase after the number, then the body's excerpt after a
    /// colon, each present only when it says something.</summary>
    public static string Describe(
        HttpStatusCode status,
        string? reasonPhrase,
        string? body,
        AssetCredentials? credentials)
    {
        var text = new StringBuilder("HTTP ").Append((int)status);

        var phrase = Excerpt(reasonPhrase, credentials);
        if (phrase.Length > 0)
            text.Append(' ').Append(phrase);

        var excerpt = Excerpt(body, credentials);
        if (excerpt.Length > 0)
            text.Append(": ").Append(excerpt);

        return text.ToString();
    }

    /// <summary>An answer's body (or a reason phrase) folded to one clean,
    /// redacted, bounded line; empty when the text carries nothing.</summary>
    public static string Excerpt(string? body, AssetCredentials? credentials = null)
    {
        if (string.IsNullOrEmpty(body)) return string.Empty;
        // Redacted before folding and again after: folding can join a secret that whitespace or
        // control characters had split, e.g. "pa\nss" becomes "pa ss"-adjacent text a second pass
        // can match.
        var cleaned = Fold(credentials?.Redact(body) ?? body);

        // Redacted once more after folding.
        if (credentials is not null) cleaned = credentials.Redact(cleaned);

        return Cut(cleaned);
    }

    private static string Fold(string text)
    {
        var line = new StringBuilder(text.Length);
        var gap = false;
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                // Whitespace before any text is dropped, and a run of gaps becomes one space only
                // when text follows, so the result has no leading or trailing space.
                gap = line.Length > 0;
                continue;
            }

            if (gap) { line.Append(' '); gap = false; }
            line.Append(character);
        }
        return line.ToString();
    }

    private static string Cut(string folded)
    {
        if (folded.Length <= MaximumBodyLength) return folded;

        // A 250-character line becomes the first 200, trimmed of a trailing space, plus an
        // ellipsis.
        var clean = folded[..MaximumBodyLength].TrimEnd(' ');

        // Ending mid-surrogate pair would leave a lone surrogate as the last
        // character.
        if (clean.Length > 0 && char.IsHighSurrogate(clean[^1])) clean = clean[..^1];
        return clean + '…';
    }
}
