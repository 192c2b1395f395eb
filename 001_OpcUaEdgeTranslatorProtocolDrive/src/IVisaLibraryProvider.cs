using System.Diagnostics.CodeAnalysis;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal interface IVisaLibraryProvider
{
    /// <summary>
    /// Gets the installed VISA library, returning <see langword="true"/> if it is available,
    /// otherwise <see langword="false"/> if it is not.
    /// </summary>
    /// <param name="library">If available, the loaded library; otherwise <see langword="null"/>.</param>
    /// <param name="reason">
    /// If the library is unavailable, the reason why it could not be loaded;
    /// otherwise <see langword="null"/>.
    /// </param>
    bool TryGet([NotNullWhen(true)] out IVisaLibrary? library, out string? reason);

    /// <summary>
    /// Checks whether a VISA library is installed right now.
    /// </summary>
    bool LookNow()
    {
        // The default only goes through TryGet, so it respects any retry wait an implementation
        // keeps; an implementation that needs an immediate recheck has to supply its own.
        return TryGet(out _, out _);
    }
}
