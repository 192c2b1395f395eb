/*
 * Renders a fixed, animated picture for the welcome screen: three pieces of equipment on the left,
 * each wired through a protocol driver to a tag that shows a raw count beside its scaled value,
 * with a connector box behind the drivers and tags and a column on the right listing where the
 * tags are shared. BuildRenderTree draws the SVG wire layer first, then the captions, then inserts
 * the fragments returned by Device, Driver and Tag with AddContent, and finishes with the
 * right-hand boxes. The class has no mutable fields, so the output depends only on the injected
 * localizers and inherited helpers.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using StationBrokerStrings = Lab.Desktop.Application.Resources.StationBrokerStrings;

namespace Lab.Desktop.Web.Components.WelcomeScenes;

/// <summary>Connector — equipment reaches the node through its drivers, readings become scaled tags, and the tags are shared onward.</summary>
public class ConnectorScene : WelcomeScene
{
    /// <summary>
    /// Set by Blazor's dependency injection after construction and before the first render; the
    /// null! initializer only silences the nullable warning, so these must not be read from a
    /// constructor.
    /// </summary>
    [Inject]
    private IStringLocalizer<ShellStrings> RailText { get; set; } = null!;

    /// <summary>
    /// Each localizer reads keys from a different resource set, so moving a caption to another
    /// resource file means switching the localizer used for it below.
    /// </summary>
    [Inject]
    private IStringLocalizer<StationBrokerStrings> BrokerText { get; set; } = null!;

    [Inject]
    private IStringLocalizer<LogicStrings> LogicText { get; set; } = null!;

    [Inject]
    private IStringLocalizer<ConnectorStrings> ConnectorText { get; set; } = null!;
    /// <summary>
    /// Protocol names and units are written as fixed text and never go through a localizer, unlike
    /// the captions.
    /// </summary>
    private const string SiemensS7 = "Siemens S7";
    private const string ModbusTcp = "Modbus TCP";
    private const string Mqtt = "MQTT";
    private const string Celsius = "°C";
    private const string Kilowatt = "kW";
    private const string Percent = "%";
    /// <summary>
    /// Times and Divided end with a space so that the factor appended after them reads as an
    /// operator, a space, then the number.
    /// </summary>
    private const string Times = "× ";
    private const string Divided = "÷ ";

    /// <summary>
    /// Uses the invariant culture so raw counts do not vary with the UI culture; Tag receives them
    /// already formatted as strings.
    /// </summary>
    private static string Raw(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns a fragment instead of writing into the caller's builder, so each call has its own
    /// sequence numbers starting at 0. Only glyph, name, y and delay differ between devices; the
    /// other At arguments are the same for every device.
    /// </summary>
    private RenderFragment Device(string glyph, string name, double y, int delay) =>
        builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "wel-node wel-device");
            builder.AddAttribute(2, "style", At(4, y, 29, 16, delay));
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "wel-node-head");
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "ui-glyph wel-g");
            builder.AddContent(7, glyph);
            builder.CloseElement();
            builder.AddContent(8, name);
            builder.CloseElement();
            builder.CloseElement();
        };

    /// <summary>
    /// Builds one driver badge: the shared driver glyph followed by the protocol label. As in
    /// Device, only y and delay vary per call.
    /// </summary>
    private RenderFragment Driver(string protocol, double y, int delay) =>
        builder =>
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "wel-driver");
            builder.AddAttribute(2, "style", At(42, y, 22, 9, delay));
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "ui-glyph");
            builder.AddContent(5, NodeGlyphs.Driver);
            builder.CloseElement();
            builder.OpenElement(6, "span");
            builder.AddContent(7, protocol);
            builder.CloseElement();
            builder.CloseElement();
        };

    /// <summary>
    /// Builds one tag card with two rows: the name with its scaling rule, then the raw reading, an
    /// arrow glyph and the scaled value. The caller passes raw and value already formatted; nothing
    /// here derives value from raw or scaling, so keeping them consistent is the caller's job.
    /// </summary>
    private RenderFragment Tag(string name, string scaling, string raw, string value, double y, int delay) =>
        builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "wel-tag");
            builder.AddAttribute(2, "style", At(69, y, 51, 18, delay));

            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "wel-tag-name");
            builder.AddMarkupContent(5, "<span class=\"wel-dot ok\"></span>");
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "wel-mono");
            builder.AddContent(8, name);
            builder.CloseElement();
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "wel-scale wel-mono");
            builder.AddContent(11, scaling);
            builder.CloseElement();
            builder.CloseElement();
            // Newline text nodes between the inline spans give them whitespace, so they do not
            // render run together.
            builder.AddMarkupContent(12, "\n");

            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "wel-tag-reading");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "wel-raw wel-mono");
            builder.AddContent(17, L["Scene_Raw", raw].Value);
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n");
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "ui-glyph wel-tag-arrow");
            builder.AddContent(21, Glyph(57663));
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "wel-val wel-live");
            // The value's delay is three times the card's, e.g. 520 for the oven tag becomes 1560.
            builder.AddAttribute(25, "style", Delay(delay * 3));
            builder.AddContent(26, value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        };

    /// <summary>
    /// Emits the whole scene inside one wel-art container, in this order: SVG wires, captions,
    /// devices, connector hub, drivers, tags and the two right-hand boxes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wel-art");

        builder.OpenElement(2, "svg");
        builder.AddAttribute(3, "class", "wel-wires");
        // With preserveAspectRatio none, the 160×100 user space is stretched to the container in
        // each direction independently, so the path coordinates below are in these units, not
        // pixels.
        builder.AddAttribute(4, "viewBox", "0 0 160 100");
        builder.AddAttribute(5, "preserveAspectRatio", "none");
        // Defines the arrowhead marker that every wire references by id through marker-end.
        // Renaming it means changing each url(#wel-head-connector) below, including the two in the
        // raw markup after the loop.
        builder.AddMarkupContent(6, "<defs><marker id=\"wel-head-connector\" viewBox=\"0 0 6 6\" refX=\"5\" refY=\"3\" markerWidth=\"4\" markerHeight=\"4\" orient=\"auto\"><path class=\"wel-arrowhead\" d=\"M0,0 L6,3 L0,6 z\"></path></marker></defs>");
        // One entry per equipment row: the first item is the wire's y (30, 53, 76) and the second
        // its animation delay in seconds. Negative CSS delays start the flow animation part-way
        // through its cycle, so the three rows run out of phase instead of pulsing together.
        foreach (var source in new[] { (30, 0.0), (53, -0.4), (76, -0.8) })
        {
            // Formatted with the invariant culture so -0.4 is never written as -0,4 under a
            // comma-decimal culture, which CSS would not accept.
            var animationDelay = "animation-delay:" + source.Item2.ToString(System.Globalization.CultureInfo.InvariantCulture) + "s";

            // Sequence numbers 7 to 17 repeat on every iteration. Blazor expects fixed literals
            // for each source position, so they must not be computed from the loop.
            builder.OpenElement(7, "path");
            builder.AddAttribute(8, "class", "wel-wire wel-flow");
            // First segment of the row, from x 33 to x 42; y is a positive int, so plain
            // concatenation needs no culture handling.
            builder.AddAttribute(9, "d", "M33 " + source.Item1 + " L 42 " + source.Item1);
            builder.AddAttribute(10, "marker-end", "url(#wel-head-connector)");
            builder.AddAttribute(11, "style", animationDelay);
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n");
            builder.OpenElement(13, "path");
            builder.AddAttribute(14, "class", "wel-wire wel-flow");
            // Second segment of the same row, from x 64 to x 68. It shares the row's delay, so
            // both pieces of a row animate in step.
            builder.AddAttribute(15, "d", "M64 " + source.Item1 + " L 68 " + source.Item1);
            builder.AddAttribute(16, "marker-end", "url(#wel-head-connector)");
            builder.AddAttribute(17, "style", animationDelay);
            builder.CloseElement();
        }
        // Two fixed wires that belong to no row: a horizontal one at y 39 and a vertical one at x
        // 142. They have no inline delay.
        builder.AddMarkupContent(18, "<path class=\"wel-wire wel-flow\" d=\"M123 39 L 128 39\" marker-end=\"url(#wel-head-connector)\"></path>\n<path class=\"wel-wire wel-flow\" d=\"M142 57 L 142 65\" marker-end=\"url(#wel-head-connector)\"></path>");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "wel-cap");
        // The first At arguments here (4, 29) match those of every Device call, and the right-hand
        // caption's (128, 28) match the two right-hand boxes.
        builder.AddAttribute(22, "style", At(4, 15.5, 29, null, 0));
        builder.AddContent(23, L["Scene_Equipment"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n");
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "wel-cap");
        builder.AddAttribute(27, "style", At(128, 15.5, 28, null, 600));
        builder.AddContent(28, L["Scene_SharedOut"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n");

        // Devices at y 22, 45 and 68 with delays 80, 160 and 240. The wire rows (30, 53, 76),
        // drivers (25.5, 48.5, 71.5) and tags (21, 44, 67) use the same 23-unit spacing, so moving
        // one row means moving all four.
        builder.AddContent(30, Device(NodeGlyphs.Device, L["Scene_Plc"], 22, 80));
        builder.AddMarkupContent(31, "\n");
        builder.AddContent(32, Device(Glyph(59575), L["Scene_Meter"], 45, 160));
        builder.AddMarkupContent(33, "\n");
        builder.AddContent(34, Device(Glyph(62092), L["Scene_Probe"], 68, 240));
        builder.AddMarkupContent(35, "\n");

        // The hub gets a delay of 300, between the devices and the drivers. The drivers and tags
        // are positioned on their own rather than nested inside it.
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "wel-node wel-hub");
        builder.AddAttribute(38, "style", At(39, 6, 84, 87, 300));
        builder.OpenElement(39, "span");
        builder.AddAttribute(40, "class", "wel-node-head");
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "ui-glyph wel-g");
        builder.AddContent(43, NodeGlyphs.Connector);
        builder.CloseElement();
        builder.AddContent(44, RailText["Rail_Connector"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n");
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "wel-cap");
        builder.AddAttribute(48, "style", At(42, 15.5, 22, null, 340));
        builder.AddContent(49, ConnectorText["Drivers_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n");
        builder.OpenElement(51, "span");
        builder.AddAttribute(52, "class", "wel-cap");
        builder.AddAttribute(53, "style", At(69, 15.5, 51, null, 340));
        builder.AddContent(54, L["Scene_Tags"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n");

        // Drivers in the order S7, Modbus TCP, MQTT, so each protocol sits on the same row as the
        // device above it in the list.
        builder.AddContent(56, Driver(SiemensS7, 25.5, 380));
        builder.AddMarkupContent(57, "\n");
        builder.AddContent(58, Driver(ModbusTcp, 48.5, 440));
        builder.AddMarkupContent(59, "\n");
        builder.AddContent(60, Driver(Mqtt, 71.5, 500));
        builder.AddMarkupContent(61, "\n");

        // Each scaled value is a literal that matches its raw count and rule: 1824 × 0.1 = 182.4
        // °C, 12600 ÷ 1000 = 12.6 kW, 6800 ÷ 100 = 68 %. Changing a raw count means changing the
        // value by hand.
        builder.AddContent(62, Tag(L["Scene_TagOven"], Times + Number(0.1, 1), Raw(1824), Reading(182.4, 1, Celsius), 21, 520));
        builder.AddMarkupContent(63, "\n");
        builder.AddContent(64, Tag(L["Scene_TagPower"], Divided + Raw(1000), Raw(12600), Reading(12.6, 1, Kilowatt), 44, 600));
        builder.AddMarkupContent(65, "\n");
        builder.AddContent(66, Tag(L["Scene_TagLevel"], Divided + Raw(100), Raw(6800), Reading(68, 0, Percent), 67, 680));
        builder.AddMarkupContent(67, "\n");

        // Right-hand box listing the outputs the tags are shared through, one line each with an ok
        // dot. Its delay of 760 follows the last tag's 680.
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "wel-node");
        builder.AddAttribute(70, "style", At(128, 22, 28, 35, 760));
        builder.OpenElement(71, "span");
        builder.AddAttribute(72, "class", "wel-node-head");
        builder.OpenElement(73, "span");
        builder.AddAttribute(74, "class", "ui-glyph wel-g");
        builder.AddContent(75, NodeGlyphs.OpcUaServer);
        builder.CloseElement();
        builder.AddContent(76, ConnectorText["Tree_Servers"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n");
        builder.OpenElement(78, "span");
        builder.AddAttribute(79, "class", "wel-line");
        builder.AddMarkupContent(80, "<span class=\"wel-dot ok\"></span>");
        builder.AddContent(81, LogicText["UsedBy_KindOpcUaServer"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n");
        builder.OpenElement(83, "span");
        builder.AddAttribute(84, "class", "wel-line");
        builder.AddMarkupContent(85, "<span class=\"wel-dot ok\"></span>");
        builder.AddContent(86, LogicText["UsedBy_KindModbusServer"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(87, "\n");
        builder.OpenElement(88, "span");
        builder.AddAttribute(89, "class", "wel-line");
        builder.AddMarkupContent(90, "<span class=\"wel-dot ok\"></span>");
        builder.AddContent(91, BrokerText["Node_Name"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n");

        // Box for other systems, last in the delay sequence at 880.
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "wel-node wel-ghost");
        builder.AddAttribute(95, "style", At(128, 66, 28, 22, 880));
        builder.OpenElement(96, "span");
        builder.AddAttribute(97, "class", "wel-node-head");
        builder.OpenElement(98, "span");
        builder.AddAttribute(99, "class", "ui-glyph wel-g");
        builder.AddContent(100, Glyph(57461));
        builder.CloseElement();
        builder.AddContent(101, L["Scene_OtherSystems"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(102, "\n");
        builder.OpenElement(103, "span");
        builder.AddAttribute(104, "class", "wel-sub");
        builder.AddContent(105, L["Scene_OtherSystemsLine"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Closes the wel-art container opened at the start of the method.
        builder.CloseElement();
    }
}
