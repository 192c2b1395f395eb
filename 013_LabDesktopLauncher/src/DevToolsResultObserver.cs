using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Xilium.CefGlue;

namespace Lab.Desktop.Launcher;

public partial class MainWindow
{
    /// <summary>
    /// Receives <c>Page.captureScreenshot</c> responses on CEF's DevTools observer thread and
    /// completes the matching pending capture with the decoded PNG bytes.
    /// </summary>
    private sealed class DevToolsResultObserver(
        ConcurrentDictionary<int, TaskCompletionSource<byte[]?>> pending)
        : CefDevToolsMessageObserver
    {
        /// <summary>
        /// Raw messages are declined; results are taken from OnDevToolsMethodResult, which CEF
        /// calls with the id already parsed.
        /// </summary>
        protected override bool OnDevToolsMessage(
            global::Xilium.CefGlue.CefBrowser browser,
            IntPtr message,
            int messageSize)
        {
            // Not used — the result arrives through OnDevToolsMethodResult.
            return false;
        }

        protected override void OnDevToolsEvent(
            global::Xilium.CefGlue.CefBrowser browser,
            string method,
            IntPtr parameters,
            int parametersSize)
        {
        }

        protected override void OnDevToolsAgentAttached(global::Xilium.CefGlue.CefBrowser browser)
        {
        }

        protected override void OnDevToolsAgentDetached(global::Xilium.CefGlue.CefBrowser browser)
        {
        }

        /// <summary>
        /// Runs on a CEF thread; it only touches the concurrent pending map and completes a task
        /// whose continuations run asynchronously.
        /// </summary>
        protected override void OnDevToolsMethodResult(
            global::Xilium.CefGlue.CefBrowser browser,
            int messageId,
            bool success,
            IntPtr result,
            int resultSize)
        {
            // An id not in the map was already timed out, completed, or is some other DevTools
            // call; it is dropped.
            if (!pending.TryRemove(messageId, out TaskCompletionSource<byte[]?>? tcs))
            {
                return;
            }

            // Any failed or empty result completes with null, which the caller treats as a signal
            // to fall back to html2canvas.
            if (!success || result == IntPtr.Zero || resultSize <= 0)
            {
                tcs.TrySetResult(null);
                return;
            }

            // The result is the UTF-8 JSON response of the DevTools command.
            tcs.TrySetResult(ExtractPngBytes(Marshal.PtrToStringUTF8(result, resultSize)));
        }

        /// <summary>
        /// Parses the CDP <c>Page.captureScreenshot</c> result (<c>{"data":"&lt;base64&gt;"}</c>)
        /// and decodes its <c>data</c> payload.
        /// </summary>
        private static byte[]? ExtractPngBytes(string? json)
        {
            // Null or empty text yields null, the same answer as a failure.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            // Parse and decode errors are swallowed so the observer thread never throws; the
            // capture simply reports no bytes.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("data", out JsonElement data)
                    && data.ValueKind == JsonValueKind.String)
                {
                    string? base64 = data.GetString();
                    if (!string.IsNullOrEmpty(base64))
                    {
                        // The data field is plain base64 without a data-URL prefix, so it decodes
                        // directly.
                        return Convert.FromBase64String(base64);
                    }
                }
            }
            catch (JsonException)
            {
                // Malformed response — treated as failure by the caller.
            }
            catch (FormatException)
            {
                // Bad base64 — treated as failure by the caller.
            }

            return null;
        }
    }
}
