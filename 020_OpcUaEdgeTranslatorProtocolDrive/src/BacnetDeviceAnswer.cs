using System.Diagnostics.CodeAnalysis;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Recognises the BACnet stack's report of a confirmed request the device answered with an error, reject or abort, which comes
    /// back as a bare <c>Exception</c> whose message carries the reason the device gave.
    /// </summary>
    internal static class BacnetDeviceAnswer
    {
        /// <summary>
        /// True only for a bare Exception whose message starts with one of the stack's three answer
        /// prefixes; answer is then the whole message, unchanged.
        /// </summary>
        internal static bool TryRead(Exception failure, [NotNullWhen(true)] out string? answer)
        {
            ArgumentNullException.ThrowIfNull(failure);
            answer = null;

            // The stack builds these as a bare Exception, so the string is the only telling, so a derived type must not be read as
            // one of them: that class of exception has nothing to do with this device.
            if (failure.GetType() != typeof(Exception))
            {
                return false;
            }

            foreach (var prefix in Prefixes)
            {
                if (failure.Message.StartsWith(prefix, StringComparison.Ordinal))
                {
                    answer = failure.Message;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The stack's wording for each of the three answers, the same for every device.
        /// </summary>
        private static readonly string[] Prefixes =
        [
            "Error from device",
            "Reject from device",
            "Abort from device"
        ];

        /// <summary>
        /// The reason after the first colon, trimmed: "Reject from device: X" gives "X". With no
        /// colon, or nothing after it, the whole answer is returned, so the result is never empty
        /// for a non-empty answer.
        /// </summary>
        internal static string Code(string answer)
        {
            ArgumentNullException.ThrowIfNull(answer);

            var colon = answer.IndexOf(':', StringComparison.Ordinal);
            // Ordinal search, so the split does not depend on the current culture.
            var code = colon >= 0 ? answer[(colon + 1)..].Trim() : string.Empty;

            return code.Length > 0 ? code : answer;
        }
    }
}
