/*
 * Each glyph is built once, when the type is first used, by passing its codepoint to Cp, and is
 * then held in a static readonly field. The node bar reads these fields as ready-made strings.
 * Fields do not depend on one another, so adding, moving or removing one leaves every other value
 * unchanged.
 */
namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Codepoints, as strings, for the fixed right-aligned node bar. Kept out of the .razor so the
/// source contains no raw Private Use Area characters.
///
/// Constructed from codepoints rather than written as a literal, and exposed as
/// <c>string</c> rather than <c>char</c>, so a codepoint outside the Basic Multilingual Plane
/// would fit as well.
/// </summary>
public static class NodeGlyphs
{
    /// <summary>
    /// char.ConvertFromUtf32 returns one char for a codepoint up to 0xFFFF and a surrogate pair
    /// above that, so a glyph's Length can be 1 or 2; treat each glyph as whole text and never
    /// index into it. The call throws for a value in the surrogate range or above 0x10FFFF. Because
    /// it runs inside static initializers, such a throw would surface as a
    /// TypeInitializationException the first time any glyph is read.
    /// </summary>
    private static string Cp(int codePoint) => char.ConvertFromUtf32(codePoint);

    // Runtime navigation
    public static readonly string Welcome = Cp(0xEF4F);
    /// <summary>
    /// Each field is assigned exactly once during type initialization and is readonly afterwards,
    /// so every reader gets the same string reference and nothing can reassign it at run time.
    /// </summary>
    public static readonly string Home = Cp(0xE99D);
    public static readonly string Histories = Cp(0xEA0A);
    public static readonly string Process = Cp(0xE0FB);
    public static readonly string Logic = Cp(0xE8D7);
    public static readonly string Connector = Cp(0xEA77);
    public static readonly string Events = Cp(0xE408);
    public static readonly string Validation = Cp(0xE4CC);
    public static readonly string Agent = Cp(0xE298);
    public static readonly string RemoteAccess = Cp(0xE983);
    public static readonly string Settings = Cp(0xEFDB);
    public static readonly string Users = Cp(0xED49);

    // Runtime assets
    public static readonly string SystemRoot = Cp(0xE06D);
    public static readonly string ServerRoot = Cp(0xEFD1);
    public static readonly string Variables = Cp(0xE2C0);
    public static readonly string ExpressionVariable = Cp(0xE326);
    public static readonly string MemoryVariable = Cp(0xF264);
    public static readonly string Alarm = Cp(0xE02B);
    public static readonly string AlarmActive = Cp(0xE035);
    public static readonly string Action = Cp(0xE8B7);
    public static readonly string Trigger = Cp(0xF43D);
    public static readonly string Assets = Cp(0xEB10);
    public static readonly string Images = Cp(0xEA2E);
    public static readonly string Icons = Cp(0xEA2C);
    public static readonly string Colors = Cp(0xE562);
    public static readonly string Symbols = Cp(0xEFEB);

    // Runtime communication
    public static readonly string ConnectionTypes = Cp(0xEB3A);

    // Shared semantics
    public static readonly string Folder = Cp(0xE8DF);
    /// <summary>
    /// Glyphs in this group are not tied to one surface. Renaming a field here breaks every
    /// reference to it, while changing its codepoint changes that glyph everywhere it is shown.
    /// </summary>
    public static readonly string Driver = Cp(0xEE6D);
    public static readonly string SerialLine = Cp(0xEFCD);
    public static readonly string MqttBroker = Cp(0xEFD3);
    public static readonly string ModbusServer = Cp(0xEFD7);
    public static readonly string OpcUaServer = Cp(0xEFD5);
    public static readonly string StationBroker = Cp(0xEF55);
    public static readonly string Device = Cp(0xE6A3);
    public static readonly string Model = Cp(0xEECD);
    public static readonly string Definition = Cp(0xEAB3);
    public static readonly string Setup = Cp(0xF5B9);
    public static readonly string Channels = Cp(0xEEC9);
    public static readonly string Aliases = Cp(0xF254);
    public static readonly string Metadata = Cp(0xE92B);
    public static readonly string Unit = Cp(0xE5F1);
    public static readonly string Binding = Cp(0xEB40);
    public static readonly string Screen = Cp(0xE67F);
    public static readonly string ContentView = Cp(0xE5C3);
    public static readonly string Procedure = Cp(0xE6F5);
    public static readonly string Datalog = Cp(0xE647);
    public static readonly string Recipe = Cp(0xECCE);
    public static readonly string Evaluation = Cp(0xE45C);
    public static readonly string Occurrence = Cp(0xE8AB);
    public static readonly string Templates = Cp(0xE26A);
    public static readonly string Report = Cp(0xE6E1);
    public static readonly string LabelTemplate = Cp(0xEEAD);
    public static readonly string Automation = Cp(0xE8BB);
    public static readonly string Productivity = Cp(0xF451);
    public static readonly string Commands = Cp(0xEE5F);
    public static readonly string Next = Cp(0xE125);

    // Binding source types (let the eye tell user/machine/external data apart)
    public static readonly string BooleanValue = Cp(0xF443);
    /// <summary>
    /// These glyphs only separate source types visually. A new source type needs its own field and
    /// codepoint, because reusing another type's glyph would make the two look the same in the bar.
    /// </summary>
    public static readonly string DateTimeValue = Cp(0xE348);
    public static readonly string NumericValue = Cp(0xECC2);
    public static readonly string TextValue = Cp(0xF347);
    public static readonly string UntypedValue = Cp(0xF245);
}
