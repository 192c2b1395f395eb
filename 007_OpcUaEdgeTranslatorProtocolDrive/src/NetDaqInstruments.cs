using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The instruments the toolbox has open, by base channel. Every call runs on the toolbox queue's
/// thread; the library is initialised and its channel file created by the first open.
/// </summary>
internal sealed class NetDaqInstruments
{
    /// <summary>The seconds the library waits for an instrument's answer.</summary>
    internal const uint AnswerTimeoutSeconds = 5;

    private readonly ConcurrentDictionary<uint, DateTimeOffset> _open = new();
    private readonly TimeProvider _time;
    private bool _initialised;

    public NetDaqInstruments(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Whether the instrument of a base channel is open.</summary>
    public bool IsOpen(uint baseChannel) => _open.ContainsKey(baseChannel);

    /// <summary>Records that an open instrument is in use.</summary>
    public void Touch(uint baseChannel)
    {
        if (_open.ContainsKey(baseChannel))
        {
            _open[baseChannel] = _time.GetUtcNow();
        }
    }

    /// <summary>
    /// Registers the instrument's address under its base channel, opens the connection and asks
    /// what the instrument is.
    /// </summary>
    public NetDaqModel Open(INetDaqToolbox toolbox, uint baseChannel, string host)
    {
        ArgumentNullException.ThrowIfNull(toolbox);
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        if (!_initialised)
        {
            var init = toolbox.LibInit(false);
            if (init != NetDaqErrors.AlreadyInitialized)
            {
                Fail(toolbox, "flkLibInit", init);
            }

            // The channel file may already exist; a fresh one is made only when none opens.
            var created = toolbox.CcfCreate();
            if (created != NetDaqErrors.CcfOpen)
            {
                Fail(toolbox, "flkCCFcreate", created);
            }

            Fail(toolbox, "flkCCFsetTCPport", toolbox.CcfSetTcpPort(NetDaqEndpoint.TcpPort));
            Fail(toolbox, "flkTimeoutSet", toolbox.TimeoutSet(AnswerTimeoutSeconds));
            _initialised = true;
        }

        // An instrument left open by an earlier connection is closed first, so the address below
        // takes effect.
        if (_open.ContainsKey(baseChannel))
        {
            Close(toolbox, baseChannel);
        }

        var address = Encoding.ASCII.GetBytes(AddressOf(host) + "\0");
        // The model registered with the address is kept when the channel file already holds this
        // address; the instrument's own answer below is what the driver goes by.
        var registered = new byte[64];
        uint model = 0;
        if (toolbox.CcfGetBcn(baseChannel, registered, out var known) >= 0
            && registered.AsSpan().StartsWith(address))
        {
            model = known;
        }

        Fail(toolbox, "flkCCFsetBCN", toolbox.CcfSetBcn(baseChannel, address, model));
        var opened = toolbox.CommOpen(baseChannel);
        if (opened != NetDaqErrors.CommOpen)
        {
            Fail(toolbox, "flkCommOpen", opened);
        }

        _open[baseChannel] = _time.GetUtcNow();
        try
        {
            var version = new byte[64];
            Fail(toolbox, "flkModel", toolbox.Model(baseChannel, out var code, version));
            return NetDaqModel.Of(code, version);
        }
        catch
        {
            Close(toolbox, baseChannel);
            throw;
        }
    }

    /// <summary>Closes the instrument's connection; an instrument not open is left as it is.</summary>
    public void Close(INetDaqToolbox toolbox, uint baseChannel)
    {
        ArgumentNullException.ThrowIfNull(toolbox);
        if (_open.TryRemove(baseChannel, out _))
        {
            // Closing an instrument whose connection already dropped answers an error that
            // changes nothing.
            toolbox.CommClose(baseChannel);
        }
    }

    /// <summary>Throws the toolbox's error for a negative status; any other status passes.</summary>
    public static void Fail(INetDaqToolbox toolbox, string function, int status)
    {
        if (status >= 0)
        {
            return;
        }

        var text = toolbox.ErrorText(status);
        throw new NetDaqException(function, status, text.Length == 0 ? "no description" : text);
    }

    /// <summary>The IPv4 address the library dials: a literal as it is, a name resolved.</summary>
    private static string AddressOf(string host)
    {
        if (IPAddress.TryParse(host, out var literal))
        {
            return literal.ToString();
        }

        var resolved = Dns.GetHostAddresses(host)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);
        return resolved?.ToString() ?? throw new NetDaqException(string.Create(CultureInfo.InvariantCulture,
            $"The host '{host}' has no IPv4 address, which Fluke's library dials."));
    }
}
