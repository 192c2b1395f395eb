namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System.Globalization;

/// <summary>
/// An FINS end code, which is two bytes and says how a command ended (W227-E1-18 7-2).
/// </summary>
/// <remarks>
/// The main code's upper bit and the sub code's two upper bits are flags, and the codes are read
/// with them masked off. Only an end code of <c>0x0000</c> means the command completed. A route
/// fault from the network or unit relaying the frame (<c>0x01xx</c>, <c>0x02xx</c>, <c>0x03xx</c>,
/// <c>0x05xx</c>) is not a PLC refusal. Whoever is in the path reports these, so they mean nothing
/// about the PLC and must never be read as it having faulted.
/// </remarks>
internal readonly record struct FinsEndCode(byte Main, byte Sub)
{
    /// <summary>The whole end code, with the flag bits masked off.</summary>
    internal int Code => ((Main & 0x7F) << 8) | (Sub & 0x3F);

    /// <summary>Whether the command completed normally.</summary>
    internal bool IsNormal => Code == 0x0000;

    /// <summary>Whether the PLC answered but has nobody to talk to: no node, no unit, nothing to do.</summary>
    internal bool IsSilence => Code is 0x0102 or 0x0205;

    /// <summary>
    /// Whether it is a relaying network or unit that refused, not the addressed PLC. A route fault
    /// ends a frame that went out fine, so the PLC is not faulted, but neither is it anything to act
    /// on; a node must not read it as a scan failure it has to recover from.
    /// </summary>
    internal bool IsRouteFault => !IsSilence && (Main & 0x7F) is 0x01 or 0x02 or 0x03 or 0x05;

    /// <summary>The code as the manual writes it, in hex.</summary>
    internal string Text => "0x" + Code.ToString("X4", CultureInfo.InvariantCulture);

    /// <summary>The code and what it says, when the manual names it.</summary>
    internal string Describe()
    {
        // Describe is how a code reaches a message, so an unnamed code still shows its hex rather
        // than nothing.
        var meaning = Meaning();
        return meaning is null ? Text : $"{Text} ({meaning})";
    }

    /// <summary>
    /// The switch is on the masked code, so a response with a flag bit set still finds its name;
    /// 0x8101 is named as 0x0101.
    /// </summary>
    private string? Meaning() => Code switch
    {
        0x0000 => "normal completion",
        0x0001 => "service canceled",

        0x0101 => "local node not in network",
        0x0102 => "token timeout",
        0x0103 => "retries failed",
        0x0104 => "too many send frames",
        0x0105 => "node address range error",
        0x0106 => "node address duplication",

        0x0201 => "destination node not in network",
        0x0202 => "unit missing",
        0x0203 => "third node missing",
        0x0204 => "destination node busy",
        0x0205 => "response timeout",

        0x0301 => "communications controller error",
        0x0302 => "CPU unit error",
        0x0303 => "controller error",
        0x0304 => "unit number error",

        0x0401 => "undefined command",
        0x0402 => "not supported by model or version",

        0x0501 => "destination address setting error",
        0x0502 => "no routing tables",
        0x0503 => "routing table error",
        0x0504 => "too many relays",

        0x1001 => "command too long",
        0x1002 => "command too short",
        0x1003 => "elements and data do not match",
        0x1004 => "command format error",
        0x1005 => "header error",

        0x1101 => "area classification missing",
        0x1102 => "access size error",
        0x1103 => "address range error",
        0x1104 => "address range exceeded",
        0x1106 => "program missing",
        0x1109 => "relational error",
        0x110A => "duplicate data access",
        0x110B => "response too long",
        0x110C => "parameter error",

        0x2002 => "protected",
        0x2003 => "table missing",
        0x2004 => "data missing",
        0x2005 => "program missing",
        0x2006 => "file missing",
        0x2007 => "data mismatch",

        0x2101 => "read-only",
        0x2102 => "protected, cannot write data link table",
        0x2103 => "cannot register",
        0x2105 => "program missing",
        0x2106 => "file missing",
        0x2107 => "file name already exists",
        0x2108 => "cannot change",

        0x2201 => "not possible during execution",
        0x2202 => "not possible while running",
        0x2203 => "wrong PLC mode, in PROGRAM mode",
        0x2204 => "wrong PLC mode, in DEBUG mode",
        0x2205 => "wrong PLC mode, in MONITOR mode",
        0x2206 => "wrong PLC mode, in RUN mode",
        0x2207 => "specified node not polling node",
        0x2208 => "step cannot be executed",

        0x2301 => "file device missing",
        0x2302 => "memory missing",
        0x2303 => "clock missing",

        0x2401 => "table missing",

        0x2502 => "memory error",
        0x2503 => "I/O setting error",
        0x2504 => "too many I/O points",
        0x2505 => "CPU bus error",
        0x2506 => "I/O duplication",
        0x2507 => "I/O bus error",
        0x2509 => "SYSMAC BUS/2 error",
        0x250A => "CPU bus unit error",
        0x250D => "SYSMAC BUS number duplication",
        0x250F => "memory error",
        0x2510 => "SYSMAC BUS terminator missing",

        0x2601 => "no protection",
        0x2602 => "incorrect password",
        0x2604 => "protected",
        0x2605 => "service already executing",
        0x2606 => "service stopped",
        0x2607 => "no execution right",
        0x2608 => "settings not complete",
        0x2609 => "necessary items not set",
        0x260A => "number already defined",
        0x260B => "error will not clear",

        0x3001 => "no access right",

        0x4001 => "service aborted",

        _ => null
    };
}
