/*
 * Checks two contracts the drivers rely on. AssetTag.ReadAddressOnce must run a parser once per
 * distinct address string, run it again when Address changes, and never keep a failure.
 * RefusedTagAddressLog must tie a read refusal to the address the tag held when refused, while a
 * write refusal only yields a sentence. Each test counts parser calls, or asks Explain before and
 * after the address changes.
 */
using Lab.Desktop.Application.EdgeRuntime.Common;
using Opc.Ua.Edge.Translator.Models;

namespace Lab.Tests.Application;

public class DriverContractTests
{
    [Fact]
    public void AddressIsParsedOncePerAddressAndAgainWhenItChanges()
    {
        var tag = new AssetTag { Name = "Level", Address = "/Level?min=0" };
        int parses = 0;
        // The parser counts its calls and upper-cases its input, so getting the same value twice
        // with the count still at 1 shows the first result was reused.
        Func<string, string> parse = address => { parses++; return address.ToUpperInvariant(); };

        Assert.Equal("/LEVEL?MIN=0", tag.ReadAddressOnce(parse));
        Assert.Equal("/LEVEL?MIN=0", tag.ReadAddressOnce(parse));
        Assert.Equal(1, parses);

        tag.Address = "/Level?min=5";
        Assert.Equal("/LEVEL?MIN=5", tag.ReadAddressOnce(parse));
        Assert.Equal(2, parses);
    }

    [Fact]
    public void AddressThatFailsToParseIsTriedAgain()
    {
        var tag = new AssetTag { Name = "Level", Address = "bad" };
        int parses = 0;
        // The parser throws on every call, so the second Throws passes only if the failure was not
        // cached; the count of 2 confirms it.
        Func<string, int> parse = address => { parses++; throw new FormatException("no"); };

        Assert.Throws<FormatException>(() => tag.ReadAddressOnce(parse));
        Assert.Throws<FormatException>(() => tag.ReadAddressOnce(parse));
        Assert.Equal(2, parses);
    }

    [Fact]
    public void RefusedReadIsExplainedOnlyWhileTheTagKeepsItsAddress()
    {
        var log = new RefusedTagAddressLog("Simulated");
        var tag = new AssetTag { Name = "Mode", Address = "/Mode?kind=Nope" };

        Assert.Null(log.Explain(tag));
        log.RefuseRead(tag, "'Nope' is not a signal this station generates.");

        var refusal = log.Explain(tag);
        Assert.NotNull(refusal);
        Assert.Contains("Simulated", refusal!.Cause);
        Assert.Contains("'Nope' is not a signal", refusal.Cause);
        Assert.False(refusal.StillWaiting);

        // Changing Address alone, with no call to the log, is expected to make Explain answer null
        // again.
        tag.Address = "/Mode?kind=Sine";
        Assert.Null(log.Explain(tag));
    }

    [Fact]
    public void RefusedWriteAnswersTheSentenceWithoutKeepingAReadRefusal()
    {
        var log = new RefusedTagAddressLog("Modbus RTU");
        var tag = new AssetTag { Name = "Setpoint", Address = "40001" };

        string sentence = log.RefuseWrite(tag, "the register is read-only.");

        Assert.Contains("Modbus RTU", sentence);
        Assert.Contains("40001", sentence);
        Assert.EndsWith("the register is read-only.", sentence);
        // The write refusal is only returned as text, so the tag has no recorded refusal
        // afterwards.
        Assert.Null(log.Explain(tag));
    }
}
