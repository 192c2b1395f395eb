namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>The line's reader: the one thread that takes bytes off the port.</summary>
internal sealed partial class GenericSerialLine
{
    /// <summary>
    /// Reads the port until the line is shut down, routes what arrives and lets every session
    /// emit a silence-ended message. A port that failed is opened again once its retry time has
    /// come.
    /// </summary>
    private void ReadLoop()
    {
        var buffer = new byte[4096];
        while (!_stop.IsSet)
        {
            IGenericSerialPort? port;
            lock (_gate)
            {
                port = _port;
                if (port is null && _time.GetUtcNow() >= _retryAt)
                {
                    try
                    {
                        OpenCore();
                        port = _port;
                    }
                    catch (IOException)
                    {
                        // Fault has scheduled the next attempt.
                    }
                }
            }

            if (port is null)
            {
                _stop.Wait(ReadWait);
                continue;
            }

            try
            {
                var read = port.Read(buffer, ReadWait);
                if (read > 0)
                {
                    Route(buffer.AsSpan(0, read));
                }
            }
            catch (IOException exception)
            {
                Invalidate(port, exception.Message);
                continue;
            }
            catch (ObjectDisposedException)
            {
                // Shut down while reading.
                continue;
            }

            foreach (GenericDeviceSession session in Sessions())
            {
                session.Tick();
            }
        }
    }
}
