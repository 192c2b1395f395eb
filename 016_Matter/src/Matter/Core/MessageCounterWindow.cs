namespace Matter.Core;

/// <summary>
/// Duplicate detection of received message counters (Matter Core spec §4.6.5): the largest counter seen and a
/// bitmap of the 32 counters below it. On a secure session a counter older than the window is a duplicate; on the
/// unsecured session a counter outside the window starts the window again, since the peer may have restarted.
/// </summary>
internal sealed class MessageCounterWindow
{
    private const int WindowSize = 32;

    private readonly bool _secure;
    private bool _started;
    private uint _maximum;
    private uint _seen;

    internal MessageCounterWindow(bool secure)
    {
        _secure = secure;
    }

    /// <summary>Records the counter and tells whether it is new; false for a duplicate.</summary>
    internal bool Accept(uint counter)
    {
        if (!_started)
        {
            Restart(counter);
            return true;
        }

        // The distance wraps, so a counter just past 2^32 - 1 still counts as ahead of the maximum.
        var ahead = unchecked(counter - _maximum);
        if (counter == _maximum)
        {
            return false;
        }

        if (ahead is > 0 and < 0x8000_0000)
        {
            // The old maximum moves to bit ahead - 1; a jump past the window forgets everything.
            _seen = ahead > WindowSize ? 0
                : ahead == WindowSize ? 1u << (WindowSize - 1)
                : (_seen << (int)ahead) | (1u << ((int)ahead - 1));
            _maximum = counter;
            return true;
        }

        var behind = unchecked(_maximum - counter);
        if (behind <= WindowSize)
        {
            var bit = 1u << ((int)behind - 1);
            if ((_seen & bit) != 0)
            {
                return false;
            }

            _seen |= bit;
            return true;
        }

        if (_secure)
        {
            return false;
        }

        Restart(counter);
        return true;
    }

    private void Restart(uint counter)
    {
        _started = true;
        _maximum = counter;
        _seen = 0;
    }
}
