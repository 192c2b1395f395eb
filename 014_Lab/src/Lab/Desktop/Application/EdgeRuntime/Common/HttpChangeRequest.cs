using System.Net.Http;
using System.Net.Sockets;

namespace Lab.Desktop.Application.EdgeRuntime.Common;

/// <summary>
/// Sending HTTP requests that carry a change.
///
/// <para><see cref="SendRepeatableAsync" /> re-sends a request once, over a
/// fresh client, when the exchange ended before the peer answered; it never
/// re-sends after a response was received, and never after the caller
/// cancelled.</para>
/// </summary>
public static class HttpChangeRequest
{
    /// <summary>
    /// Sends <paramref name="request" /> over a client of its own, disposing
    /// the client once the send completes.
    /// </summary>
    public static async Task<HttpResponseMessage> SendOnOwnConnectionAsync(
        Func<HttpClient> newClient,
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(newClient);
        ArgumentNullException.ThrowIfNull(request);

        using var client = newClient();
        return await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends one request over the pooled client, repeating it exactly once
    /// over a fresh client when the exchange ended before the peer answered.
    ///
    /// <para>Each attempt uses a request built anew by
    /// <paramref name="createRequest" />. Only the first failed exchange is
    /// repeated, and only when <see cref="ClosedBeforeAnswer" /> holds and the
    /// caller has not cancelled.</para>
    /// </summary>
    /// <param name="createRequest">Builds the request for each attempt.</param>
    /// <param name="repeating">Called when the first exchange failed and the
    /// request is about to be repeated over a fresh client.</param>
    public static async Task<HttpResponseMessage> SendRepeatableAsync(
        HttpClient pooled,
        Func<HttpClient> newClient,
        Func<HttpRequestMessage> createRequest,
        Action repeating,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pooled);
        ArgumentNullException.ThrowIfNull(newClient);
        ArgumentNullException.ThrowIfNull(createRequest);
        ArgumentNullException.ThrowIfNull(repeating);

        try
        {
            // The first request is disposed with its attempt; a request cannot be sent twice, so
            // the repeat builds a new one.
            using var first = createRequest();
            return await pooled.SendAsync(first, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException failure)
        when (!cancellationToken.IsCancellationRequested && ClosedBeforeAnswer(failure))
        {
            // Only this filtered path reaches the repeat below; any other failure, cancellation or
            // received answer leaves the method before it.
            repeating();
        }

        // A fresh client, not the pooled one, so the repeat cannot land on another stale pooled
        // connection.
        using var fresh = newClient();
        using var again = createRequest();
        return await fresh.SendAsync(again, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether a failed exchange ended before the peer answered: no status
    /// was received and either the response ended early, or the error is
    /// unclassified and the connection was aborted, reset or shut down.
    /// </summary>
    /// <returns>Whether the exchange ended before the peer answered</returns>
    public static bool ClosedBeforeAnswer(HttpRequestException failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // A received status means the peer answered, so repeating could apply the change twice.
        if (failure.StatusCode.HasValue)
            return false;
        if (failure.HttpRequestError == HttpRequestError.ResponseEnded)
            return true;
        // Other classified errors (name resolution, connect, protocol) are not closures of a
        // reused connection.
        if (failure.HttpRequestError != HttpRequestError.Unknown)
            return false;
        // For unclassified errors only a socket abort, reset or shutdown anywhere in the chain
        // counts.
        for (var inner = failure.InnerException; inner != null; inner = inner.InnerException)
            if (inner is SocketException { SocketErrorCode: SocketError.ConnectionAborted or SocketError.ConnectionReset or SocketError.Shutdown })
                return true;
        return false;
    }
}
