using System;
using System.Text;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// How a Siemens string's text is held, and what stands in the way of saying so.
    /// </summary>
    internal static class S7StringText
    {
        /// <summary>
        /// Code page 1252, with encoding that refuses rather than substitutes.
        /// </summary>
        static readonly Encoding CodePage = CodePagesEncodingProvider.Instance.GetEncoding(
            1252,
            EncoderFallback.ExceptionFallback,
            DecoderFallback.ReplacementFallback
        )
            ?? throw new InvalidOperationException("The runtime does not provide code page 1252.");

        /// <summary>The first character of <paramref name="text"/> the code page cannot hold.</summary>
        /// <returns>
        /// The character and its scalar, or <c>null</c> when every character has a byte of its own.
        /// </returns>
        internal static (string Text, int Scalar)? FirstOutsideCodePage(string text)
        {
            // Only encoding throws here; decoding substitutes a replacement character instead of
            // failing.
            try
            {
                // Counting bytes runs the whole encoder without building the output.
                CodePage.GetByteCount(text);
                return null;
            }
            catch (EncoderFallbackException failure)
            {
                // A surrogate pair comes back as two halves and is reported as one character with
                // its full scalar above U+FFFF.
                if (failure.CharUnknownHigh != default && failure.CharUnknownLow != default)
                {
                    var pair = new string([failure.CharUnknownHigh, failure.CharUnknownLow]);
                    return (pair, char.ConvertToUtf32(failure.CharUnknownHigh, failure.CharUnknownLow));
                }

                // A lone surrogate arrives only in the high field, so that field is the fallback
                // when no single character is set.
                var single = failure.CharUnknown != default ? failure.CharUnknown : failure.CharUnknownHigh;
                return (single.ToString(), single);
            }
        }

        /// <summary>The log form of a character the code page cannot hold.</summary>
        internal static string Name((string Text, int Scalar) outside) =>
            FormattableString.Invariant($"'{outside.Text}' (U+{outside.Scalar:X4})");

        /// <summary>
        /// Throws EncoderFallbackException for any character outside code page 1252; callers can
        /// check first with FirstOutsideCodePage.
        /// </summary>
        internal static byte[] Encode(string text) => CodePage.GetBytes(text);

        /// <summary>
        /// Never throws on content; bytes without a mapping become a replacement character.
        /// </summary>
        internal static string Decode(ReadOnlySpan<byte> bytes) => CodePage.GetString(bytes);
    }
}
