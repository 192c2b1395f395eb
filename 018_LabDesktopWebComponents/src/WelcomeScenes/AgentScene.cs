/*
 * Renders a static chat illustration: an assistant window joined by a horizontal wire to an
 * agent-access panel. Four timestamps (RequestAt, ReplyAt, QuestionAt, AnswerAt) set the bubble
 * delays. Trip derives each wire pulse's delay from a reply time, so the pulse delay plus its trip
 * length equals that reply's time. LineFrom, LineTo and LineAt are reused for the SVG path, the
 * chip label, the pulse track and the panel, which keeps those parts aligned from one set of
 * numbers. Tier produces the permission rows, each a name followed by an on or off switch.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.WelcomeScenes;

public class AgentScene : WelcomeScene
{
    /// <summary>
    /// Chip text shown both beside the wire and in the panel header; one constant keeps the two in
    /// step.
    /// </summary>
    private const string Mcp = "MCP";
    /// <summary>
    /// The four bubble times are 1200 apart: 200, 1400, 2600, 3800. Both reply times also feed
    /// Trip, so moving a reply moves its pulse with it.
    /// </summary>
    private const int RequestAt = 200;
    private const int ReplyAt = 1400;
    private const int QuestionAt = 2600;
    private const int AnswerAt = 3800;
    /// <summary>
    /// Length of one pulse trip. Trip subtracts it from each reply time and also emits it as
    /// --wel-trip. A value above 1400 would make the first pulse's delay negative.
    /// </summary>
    private const int TripMs = 700;
    /// <summary>
    /// Wire geometry in the SVG's 160 by 100 viewBox units. LineTo - LineFrom is 18, which matches
    /// the literal 18 passed with LineFrom to At for the label and track, so moving either end
    /// needs that 18 updated as well.
    /// </summary>
    private const double LineFrom = 93;
    private const double LineTo = 111;
    private const double LineAt = 50;
    /// <summary>
    /// Built once for the type. Invariant formatting keeps '.' as the decimal separator under any
    /// UI culture, so the path parses the same everywhere. With the current values it is
    /// "M93,50L111,50".
    /// </summary>
    private static readonly string LinePath = FormattableString.Invariant($"M{LineFrom},{LineAt}L{LineTo},{LineAt}");

    /// <summary>
    /// Injected before the first render; null! only silences nullable warnings. Supplies the four
    /// tier names.
    /// </summary>
    [Inject]
    private IStringLocalizer<AgentStrings> AgentText { get; set; } = null!;

    /// <summary>
    /// For ReplyAt 1400 this yields "--wel-delay:700ms;--wel-trip:700ms;". For AnswerAt 3800 it
    /// yields "--wel-delay:3100ms;--wel-trip:700ms;". In both cases delay plus trip equals the
    /// reply time.
    /// </summary>
    private static string Trip(int replyAt)
        => FormattableString.Invariant($"--wel-delay:{replyAt - TripMs}ms;--wel-trip:{TripMs}ms;");

    /// <summary>
    /// Returns a fragment instead of writing directly, so BuildRenderTree can pass it to
    /// AddContent. Each fragment renders in its own region, which is why its sequence numbers 117
    /// to 124 may overlap those in BuildRenderTree without clashing. It is static and captures only
    /// its two arguments.
    /// </summary>
    private static RenderFragment Tier(string name, bool on) => __builder =>
    {
        __builder.OpenElement(117, "span");
        __builder.AddAttribute(118, "class", "wel-tier");
        __builder.OpenElement(119, "span");
        __builder.AddContent(120, name);
        __builder.CloseElement();
        __builder.AddMarkupContent(121, "\r\n            ");
        __builder.OpenElement(122, "span");
        // Concatenating null adds nothing, so on gives "wel-switch on" and off gives "wel-switch "
        // with a trailing space, which a class list ignores.
        __builder.AddAttribute(123, "class", "wel-switch " + (on ? "on" : null));
        __builder.AddMarkupContent(124, "<span></span>");
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// Builds the scene in order: wire, assistant window, chip label, pulse track, agent panel.
    /// Unlike the account scene, the SVG here is built element by element so the path's d attribute
    /// can take the computed LinePath. Sequence numbers stay literal and each OpenElement has its
    /// CloseElement.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "wel-art");
        __builder.OpenElement(2, "svg");
        __builder.AddAttribute(3, "class", "wel-wires");
        __builder.AddAttribute(4, "viewBox", "0 0 160 100");
        __builder.AddAttribute(5, "preserveAspectRatio", "none");
        __builder.OpenElement(6, "path");
        __builder.AddAttribute(7, "class", "wel-wire wel-mcp-wire");
        __builder.AddAttribute(8, "d", LinePath);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\r\n\r\n    ");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "wel-node wel-app wel-assistant");
        // Assistant window: a title bar, four alternating ask and reply bubbles, and a compose
        // row.
        __builder.AddAttribute(12, "style", WelcomeScene.At(3d, 5d, 90d, 90d, 0));
        __builder.OpenElement(13, "span");
        __builder.AddAttribute(14, "class", "wel-app-bar wel-assistant-bar");
        __builder.OpenElement(15, "span");
        __builder.AddAttribute(16, "class", "wel-app-title");
        __builder.AddContent(17, L["Chat_AssistantTitle"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\r\n            ");
        __builder.OpenElement(19, "span");
        __builder.AddAttribute(20, "class", "wel-assistant-names");
        __builder.AddContent(21, L["Chat_AssistantNames"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\r\n        ");
        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "wel-conversation");
        __builder.OpenElement(25, "p");
        __builder.AddAttribute(26, "class", "wel-bubble wel-bubble-ask");
        // Each bubble passes one of the four time constants to Delay instead of a literal, so
        // retiming the chat is done in the constants alone.
        __builder.AddAttribute(27, "style", WelcomeScene.Delay(RequestAt));
        __builder.AddContent(28, L["Chat_Request"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(29, "\r\n            ");
        __builder.OpenElement(30, "p");
        __builder.AddAttribute(31, "class", "wel-bubble wel-bubble-reply");
        __builder.AddAttribute(32, "style", WelcomeScene.Delay(ReplyAt));
        __builder.AddMarkupContent(33, "<svg class=\"wel-reply-mark\" viewBox=\"0 0 20 20\"><path d=\"M4.5 10.5 L8.3 14.2 L15.5 6.3\"></path></svg>\r\n                ");
        __builder.OpenElement(34, "span");
        __builder.AddContent(35, L["Chat_Reply"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(36, "\r\n            ");
        __builder.OpenElement(37, "p");
        __builder.AddAttribute(38, "class", "wel-bubble wel-bubble-ask");
        __builder.AddAttribute(39, "style", WelcomeScene.Delay(QuestionAt));
        __builder.AddContent(40, L["Chat_Question"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(41, "\r\n            ");
        __builder.OpenElement(42, "p");
        __builder.AddAttribute(43, "class", "wel-bubble wel-bubble-reply");
        __builder.AddAttribute(44, "style", WelcomeScene.Delay(AnswerAt));
        __builder.OpenElement(45, "span");
        __builder.AddAttribute(46, "class", "ui-glyph wel-reply-help");
        // AppShell.HelpGlyph comes from the layout namespace. The answer bubble shows it where the
        // first reply shows an inline check path.
        __builder.AddContent(47, AppShell.HelpGlyph);
        __builder.CloseElement();
        __builder.AddMarkupContent(48, "\r\n                ");
        __builder.OpenElement(49, "span");
        __builder.AddContent(50, L["Chat_Answer"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\r\n        ");
        __builder.OpenElement(52, "span");
        __builder.AddAttribute(53, "class", "wel-compose");
        __builder.OpenElement(54, "span");
        __builder.AddAttribute(55, "class", "wel-compose-hint");
        __builder.AddContent(56, L["Chat_TypeHint"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(57, "\r\n            ");
        // Static send arrow written as raw markup. No event attribute is attached, so the compose
        // row is display-only.
        __builder.AddMarkupContent(58, "<svg class=\"wel-compose-send\" viewBox=\"0 0 20 20\"><path d=\"M10 15 V5 M5.5 9.5 L10 5 L14.5 9.5\"></path></svg>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(59, "\r\n\r\n    ");
        __builder.OpenElement(60, "span");
        __builder.AddAttribute(61, "class", "wel-mcp-label");
        // Label and track both start at LineFrom with 18. The track shares LineAt with the SVG
        // path, while the label uses 43.
        __builder.AddAttribute(62, "style", WelcomeScene.At(LineFrom, 43d, 18d, default(System.Nullable<double>), 400));
        __builder.OpenElement(63, "span");
        __builder.AddAttribute(64, "class", "wel-chip");
        __builder.AddContent(65, Mcp);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(66, "\r\n    ");
        __builder.OpenElement(67, "span");
        __builder.AddAttribute(68, "class", "wel-mcp-track");
        __builder.AddAttribute(69, "style", WelcomeScene.At(LineFrom, LineAt, 18d, default(System.Nullable<double>), 400));
        __builder.OpenElement(70, "span");
        __builder.AddAttribute(71, "class", "wel-mcp-pulse");
        // Two pulses share one track, one timed from ReplyAt and one from AnswerAt. The request
        // and question bubbles get no pulse.
        __builder.AddAttribute(72, "style", Trip(ReplyAt));
        __builder.CloseElement();
        __builder.AddMarkupContent(73, "\r\n        ");
        __builder.OpenElement(74, "span");
        __builder.AddAttribute(75, "class", "wel-mcp-pulse");
        __builder.AddAttribute(76, "style", Trip(AnswerAt));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(77, "\r\n\r\n    ");
        __builder.OpenElement(78, "div");
        __builder.AddAttribute(79, "class", "wel-node wel-app wel-station");
        // The panel starts at LineTo, where the wire ends, and has 500 as its last argument.
        __builder.AddAttribute(80, "style", WelcomeScene.At(LineTo, 25d, 46d, 50d, 500));
        __builder.OpenElement(81, "span");
        __builder.AddAttribute(82, "class", "wel-app-bar");
        __builder.AddMarkupContent(83, "<svg class=\"wel-brand-mark\" viewBox=\"0 0 100 100\"><path d=\"M69.3,27 A30,30 0 1 0 80,50 L56,50\"></path></svg>\r\n            ");
        __builder.OpenElement(84, "span");
        __builder.AddAttribute(85, "class", "wel-app-title wel-wordmark");
        // Written literally rather than localized, so this wordmark reads the same in every
        // culture.
        __builder.AddContent(86, "Fentatia Lab");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(87, "\r\n        ");
        __builder.OpenElement(88, "div");
        __builder.AddAttribute(89, "class", "wel-app-body");
        __builder.OpenElement(90, "span");
        __builder.AddAttribute(91, "class", "wel-node-head wel-spread");
        __builder.OpenElement(92, "span");
        __builder.AddAttribute(93, "class", "wel-node-title");
        __builder.OpenElement(94, "span");
        __builder.AddAttribute(95, "class", "ui-glyph wel-g");
        __builder.AddContent(96, NodeGlyphs.Agent);
        __builder.CloseElement();
        __builder.AddContent(97, L["Scene_AgentAccess"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(98, "\r\n                ");
        __builder.OpenElement(99, "span");
        __builder.AddAttribute(100, "class", "wel-chip");
        __builder.AddContent(101, Mcp);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(102, "\r\n            ");
        // Permission rows in fixed order. Read and Configure get true and Operate and Restore get
        // false, so only the first two switches carry the on class.
        __builder.AddContent(103, Tier(AgentText["Tier_Read"], true));
        __builder.AddMarkupContent(104, "\r\n            ");
        __builder.AddContent(105, Tier(AgentText["Tier_Configure"], true));
        __builder.AddMarkupContent(106, "\r\n            ");
        __builder.AddContent(107, Tier(AgentText["Tier_Operate"], false));
        __builder.AddMarkupContent(108, "\r\n            ");
        __builder.AddContent(109, Tier(AgentText["Tier_Restore"], false));
        __builder.CloseElement();
        __builder.AddMarkupContent(110, "\r\n        ");
        __builder.OpenElement(111, "span");
        __builder.AddAttribute(112, "class", "wel-line wel-app-foot");
        __builder.OpenElement(113, "span");
        __builder.AddAttribute(114, "class", "ui-glyph wel-g-sub");
        __builder.AddContent(115, NodeGlyphs.Events);
        __builder.CloseElement();
        // Panel footer with the events glyph and the recorded text. The closes that follow end the
        // footer, the panel and finally the outer div.
        __builder.AddContent(116, L["Scene_Recorded"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
