using System.Diagnostics.CodeAnalysis;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The VISA library provider the driver uses: it looks for an installed VISA
/// implementation natively on the computer, and remembers (for a while) that there is
/// none, so a missing instrument driver does not reload the library on every call.
/// </summary>
internal sealed class NativeVisaLibraryProvider : IVisaLibraryProvider
{
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private IVisaLibrary? _library;
    private string? _reason;
    /// <summary>
    /// MinValue lets the first TryGet load at once.
    /// </summary>
    private DateTimeOffset _nextAttempt = DateTimeOffset.MinValue;

    public NativeVisaLibraryProvider(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    public bool TryGet([NotNullWhen(true)] out IVisaLibrary? library, out string? reason)
    {
        lock (_gate)
        {
            // A loaded library is kept for good; only its absence is retried.
            if (_library == null && _time.GetUtcNow() >= _nextAttempt)
            {
                // This is set before loading, so a failed attempt at t=0 is not repeated before
                // t=30 s.
                _nextAttempt = _time.GetUtcNow() + RetryInterval;
                _library = NativeVisaLibrary.TryLoad(out _reason);
            }

            library = _library;
            reason = _library == null ? _reason : null;
            return library is not null;
        }
    }

    public bool LookNow()
    {
        lock (_gate)
        {
            if (_library == null)
            {
                // Loads regardless of the wait, then restarts the 30 s window.
                _nextAttempt = _time.GetUtcNow() + RetryInterval;
                _library = NativeVisaLibrary.TryLoad(out _reason);
            }
            return _library is not null;
        }
    }
}
