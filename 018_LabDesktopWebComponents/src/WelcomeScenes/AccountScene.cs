/*
 * Renders a fixed, non-interactive illustration for the account welcome scene. It contains a
 * license card joined by an arrow to a device frame, a licensed badge, an offline card with a
 * strip of day cells and a perpetual mark, a free-tier card with a countdown ring, and a feedback
 * card. All text comes from localizers or constants, so the output changes only with the current
 * culture's resources. Each positioned block passes WelcomeScene.At a last argument that rises
 * down the markup: 0, 200, 400, 500, 700, 900. The Delay values on inner elements fill in between
 * those numbers.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.WelcomeScenes;

public class AccountScene : WelcomeScene
{
    /// <summary>
    /// Shown verbatim inside the free-tier ring. It is a constant string and is not computed from a
    /// clock, so the figure is the same on every render.
    /// </summary>
    private const string Countdown = "59:41";
    /// <summary>
    /// Printed as the perpetual row's mark. As a plain string it goes through AddContent, which
    /// HTML-encodes it rather than treating it as markup.
    /// </summary>
    private const string Forever = "∞";

    /// <summary>
    /// Set by component dependency injection before the first render. The null! initializer only
    /// silences nullable warnings, so the property holds null until injection runs. Here it
    /// supplies the shell's strings, used only for the free-tier status label.
    /// </summary>
    [Inject]
    private IStringLocalizer<ShellStrings> RailText { get; set; } = null!;

    /// <summary>
    /// Account-specific strings: the subscription section name (used twice), the active status, the
    /// perpetual title and the feedback heading.
    /// </summary>
    [Inject]
    private IStringLocalizer<AccountStrings> AccountText { get; set; } = null!;

    /// <summary>
    /// Builds the whole scene in one pass with the RenderTreeBuilder API. Sequence numbers are
    /// literal per call site and unique within the method, and the differ matches frames across
    /// renders by them, so they must never be computed at run time. Every OpenElement is paired
    /// with a CloseElement, and that pairing alone defines the nesting.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "wel-art");
        // AddMarkupContent writes raw, unescaped markup, so the wire and its arrowhead marker go
        // out as one static block. marker-end refers to the marker by id, so renaming either one
        // loses the arrowhead, and SVG ids share the page-wide id space. The viewBox is 160 by 100
        // and preserveAspectRatio none stretches it to the container. The line runs from 52 to 61:
        // 52 is the license card's 4 + 48 and 61 sits just before the monitor's 62, so moving
        // those cards means editing these numbers too.
        __builder.AddMarkupContent(2, "<svg class=\"wel-wires\" viewBox=\"0 0 160 100\" preserveAspectRatio=\"none\"><defs><marker id=\"wel-head-account\" viewBox=\"0 0 6 6\" refX=\"5\" refY=\"3\" markerWidth=\"4\" markerHeight=\"4\" orient=\"auto\"><path class=\"wel-arrowhead\" d=\"M0,0 L6,3 L0,6 z\"></path></marker></defs>\r\n        <path class=\"wel-wire wel-flow\" d=\"M52 26 L 61 26\" marker-end=\"url(#wel-head-account)\"></path></svg>\r\n\r\n    ");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "wel-node wel-license");
        // License card, the first block, with 0 as its last At argument. It holds a brand-mark
        // head, the email line and a subscription row with an active badge.
        __builder.AddAttribute(5, "style", WelcomeScene.At(4d, 14d, 48d, 24d, 0));
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "wel-node-head");
        __builder.AddMarkupContent(8, "<svg class=\"wel-brand-mark\" viewBox=\"0 0 100 100\"><path d=\"M69.3,27 A30,30 0 1 0 80,50 L56,50\"></path></svg>\r\n            ");
        __builder.AddContent(9, L["Scene_FentatiaAccount"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\r\n        ");
        __builder.OpenElement(11, "span");
        __builder.AddAttribute(12, "class", "wel-mono wel-sub");
        __builder.AddContent(13, L["Scene_Email"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\r\n        ");
        __builder.OpenElement(15, "span");
        __builder.AddAttribute(16, "class", "wel-line wel-spread");
        __builder.OpenElement(17, "span");
        __builder.AddContent(18, AccountText["Section_Subscription"]);
        __builder.CloseElement();
        __builder.OpenElement(19, "span");
        __builder.AddAttribute(20, "class", "wel-badge ok");
        __builder.AddContent(21, AccountText["Status_Active"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\r\n    ");
        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "wel-device-frame wel-monitor");
        // Device frame holding only a check glyph. Glyph receives a numeric code and its result
        // goes through AddContent, so it is inserted as text rather than markup.
        __builder.AddAttribute(25, "style", WelcomeScene.At(62d, 11d, 36d, 28d, 200));
        __builder.OpenElement(26, "span");
        __builder.AddAttribute(27, "class", "wel-mini wel-mini-check");
        __builder.OpenElement(28, "span");
        __builder.AddAttribute(29, "class", "ui-glyph");
        __builder.AddContent(30, WelcomeScene.Glyph(59015));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\r\n    ");
        __builder.OpenElement(32, "span");
        __builder.AddAttribute(33, "class", "wel-badge ok wel-center");
        // Passes default(double?), which is null, as the fourth numeric argument, where every
        // other block in this scene passes a number.
        __builder.AddAttribute(34, "style", WelcomeScene.At(56d, 43d, 48d, default(System.Nullable<double>), 400));
        __builder.OpenElement(35, "span");
        __builder.AddAttribute(36, "class", "ui-glyph");
        __builder.AddContent(37, WelcomeScene.Glyph(58462));
        __builder.CloseElement();
        __builder.AddContent(38, L["Scene_Licensed"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(39, "\r\n\r\n    ");
        __builder.OpenElement(40, "div");
        __builder.AddAttribute(41, "class", "wel-node wel-offline");
        __builder.AddAttribute(42, "style", WelcomeScene.At(106d, 6d, 50d, 44d, 500));
        __builder.OpenElement(43, "span");
        __builder.AddAttribute(44, "class", "wel-node-head wel-head-wrap");
        __builder.OpenElement(45, "span");
        __builder.AddAttribute(46, "class", "ui-glyph wel-g");
        __builder.AddContent(47, WelcomeScene.Glyph(58688));
        __builder.CloseElement();
        __builder.OpenElement(48, "span");
        __builder.AddAttribute(49, "class", "wel-head-text");
        __builder.AddContent(50, L["Scene_OfflineDays"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\r\n        ");
        __builder.OpenElement(52, "span");
        __builder.AddAttribute(53, "class", "wel-line");
        __builder.AddContent(54, AccountText["Section_Subscription"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(55, "\r\n        ");
        __builder.OpenElement(56, "span");
        __builder.AddAttribute(57, "class", "wel-days");
        // Thirteen identical day cells. Sequence numbers 58 to 60 repeat on every iteration, which
        // is the expected pattern for loops: the differ pairs repeated frames by position. Cell d
        // gets 600 + d * 90, so day 0 gets 600, day 6 gets 1140 and day 12 gets 1680. These stay
        // below the 1800 and 1900 used by the perpetual elements further down. Raising the count
        // above 14 pushes the last cells to 1860 or more.
        for (int day = 0; day < 13; day++)
        {
            __builder.OpenElement(58, "span");
            __builder.AddAttribute(59, "class", "wel-day");
            __builder.AddAttribute(60, "style", WelcomeScene.Delay(600 + day * 90));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(61, "\r\n        ");
        __builder.OpenElement(62, "span");
        __builder.AddAttribute(63, "class", "wel-days-scale");
        __builder.OpenElement(64, "span");
        __builder.AddAttribute(65, "class", "wel-mono");
        // Scale labels under the strip. Number receives 1 and 90 with a second argument of 0,
        // independent of the loop count of 13, so changing the loop leaves these labels unchanged.
        __builder.AddContent(66, Number(1d, 0));
        __builder.CloseElement();
        __builder.OpenElement(67, "span");
        __builder.AddAttribute(68, "class", "wel-mono");
        __builder.AddContent(69, Number(90d, 0));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(70, "\r\n        ");
        __builder.OpenElement(71, "span");
        __builder.AddAttribute(72, "class", "wel-line wel-spread");
        __builder.OpenElement(73, "span");
        __builder.AddContent(74, AccountText["Perpetual_Title"]);
        __builder.CloseElement();
        __builder.OpenElement(75, "span");
        __builder.AddAttribute(76, "class", "wel-forever-mark");
        // The mark takes 1900 while the wel-forever element below takes 1800, so the element later
        // in the markup has the smaller value.
        __builder.AddAttribute(77, "style", WelcomeScene.Delay(1900));
        __builder.AddContent(78, Forever);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(79, "\r\n        ");
        __builder.OpenElement(80, "span");
        __builder.AddAttribute(81, "class", "wel-forever");
        __builder.AddAttribute(82, "style", WelcomeScene.Delay(1800));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(83, "\r\n\r\n    ");
        __builder.OpenElement(84, "div");
        __builder.AddAttribute(85, "class", "wel-node wel-free");
        // Free-tier card. Its ring is two circles of radius 16 in a 40 by 40 viewBox. The value
        // circle sets pathLength 100, so dash lengths styled on it are measured against 100 rather
        // than the real circumference.
        __builder.AddAttribute(86, "style", WelcomeScene.At(4d, 55d, 74d, 32d, 700));
        __builder.OpenElement(87, "span");
        __builder.AddAttribute(88, "class", "wel-countdown");
        __builder.AddMarkupContent(89, "<svg viewBox=\"0 0 40 40\"><circle class=\"wel-ring-track\" cx=\"20\" cy=\"20\" r=\"16\"></circle>\r\n                <circle class=\"wel-ring-value\" cx=\"20\" cy=\"20\" r=\"16\" pathLength=\"100\"></circle></svg>\r\n            ");
        __builder.OpenElement(90, "span");
        __builder.AddAttribute(91, "class", "wel-mono");
        __builder.AddContent(92, Countdown);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(93, "\r\n        ");
        __builder.OpenElement(94, "span");
        __builder.AddAttribute(95, "class", "wel-free-text");
        __builder.OpenElement(96, "span");
        __builder.AddAttribute(97, "class", "wel-node-head");
        __builder.OpenElement(98, "span");
        __builder.AddAttribute(99, "class", "ui-glyph wel-g");
        // NodeGlyphs.Trigger and the RailText key come from outside this scene. Changing that
        // shell string also changes this card's label.
        __builder.AddContent(100, NodeGlyphs.Trigger);
        __builder.CloseElement();
        __builder.AddContent(101, RailText["Status_Free"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(102, "\r\n            ");
        __builder.OpenElement(103, "span");
        __builder.AddAttribute(104, "class", "wel-sub");
        __builder.AddContent(105, L["Scene_FreeLine"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(106, "\r\n\r\n    ");
        __builder.OpenElement(107, "div");
        __builder.AddAttribute(108, "class", "wel-node wel-feedback");
        // Feedback card. It reuses the free card's third and fourth numbers (74, 32), and its 900
        // is the largest last argument in the scene.
        __builder.AddAttribute(109, "style", WelcomeScene.At(82d, 55d, 74d, 32d, 900));
        __builder.OpenElement(110, "span");
        __builder.AddAttribute(111, "class", "wel-node-head");
        __builder.OpenElement(112, "span");
        __builder.AddAttribute(113, "class", "ui-glyph wel-g");
        __builder.AddContent(114, WelcomeScene.Glyph(60851));
        __builder.CloseElement();
        __builder.AddContent(115, AccountText["Section_Feedback"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(116, "\r\n        ");
        __builder.OpenElement(117, "span");
        __builder.AddAttribute(118, "class", "wel-feedback-body");
        __builder.OpenElement(119, "span");
        __builder.AddAttribute(120, "class", "wel-mini wel-shot");
        __builder.OpenElement(121, "span");
        __builder.AddAttribute(122, "class", "ui-glyph");
        __builder.AddContent(123, WelcomeScene.Glyph(61341));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(124, "\r\n            ");
        __builder.OpenElement(125, "span");
        __builder.AddAttribute(126, "class", "wel-sub");
        __builder.AddContent(127, L["Scene_WithCapture"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // Closes the outer wel-art div opened first, which wraps every element built above.
        __builder.CloseElement();
    }
}
