using System;
using System.IO;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Raised when NETDAQ's instrument toolbox refuses an operation. Carries the
    /// function name and the C-side return code so that
    /// <see cref="NetDaqErrors.IsConnectionLost"/> can decide whether to rebuild the
    /// session entirely.
    /// </summary>
    internal sealed class NetDaqException(string message, Exception? inner) : IOException(message, inner)
    {
        /// <summary>
        /// Delegates to the primary constructor with no inner exception.
        /// </summary>
        public NetDaqException(string message)
            : this(message, null)
        {
        }

        /// <summary>A toolbox call that answered an error status, with the toolbox's text for it.</summary>
        public NetDaqException(string function, int code, string detail)
            : this(System.FormattableString.Invariant(
                $"Fluke's library refused {function}: {detail} ({NetDaqErrors.NameOf(code)} {code})"), null)
        {
            Function = function;
            Code = code;
        }

        public string Function { get; } = string.Empty;
        public int Code { get; }

        /// <summary>
        /// Set through an object initializer only; it defaults to false when the caller does not
        /// set it.
        /// </summary>
        public bool PrerequisiteMissing { get; init; }
    }
}
