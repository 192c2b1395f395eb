/*
 * Renders a fixed, animated validation illustration: three area nodes where only the process area
 * is marked clean, a scan bar, and a findings panel listing two broken items and then a resolved
 * line. Area and Finding return render fragments that the main tree inserts, and each uses its own
 * block of sequence numbers. Timing comes from rising delay values passed to WelcomeScene.At and
 * WelcomeScene.Delay, so the areas appear first and the panel rows follow one by one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.WelcomeScenes;

public class ValidationScene : WelcomeScene
{
    /// <summary>
    /// Used only for the mark on an area that is not clean; clean areas get the same glyph as the
    /// resolved line at the bottom of the panel.
    /// </summary>
    private const int WarningGlyph = 0xF51F;

    [Inject] private IStringLocalizer<Resources.LogicStrings> LogicText { get; set; } = default!;
    [Inject] private IStringLocalizer<Resources.ValidationStrings> ValidationText { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are literals tied to each source position so Blazor's diff can match
    /// elements between renders; new elements need new fixed numbers, not shifted or computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "wel-art");
        // Two caution wires, one for each area that is not clean, share one arrowhead marker, and
        // the second gets a negative animation delay so the flows run out of step. The marker is
        // referenced through url(#...), so its id has to stay unique among everything rendered
        // with it.
        __builder.AddMarkupContent(2, "<svg class=\"wel-wires\" viewBox=\"0 0 160 100\" preserveAspectRatio=\"none\"><defs><marker id=\"wel-head-validation\" viewBox=\"0 0 6 6\" refX=\"5\" refY=\"3\" markerWidth=\"4\" markerHeight=\"4\" orient=\"auto\"><path class=\"wel-arrowhead caution\" d=\"M0,0 L6,3 L0,6 z\"></path></marker></defs>\r\n        <path class=\"wel-wire caution wel-flow\" d=\"M44 49.5 C 49 49.5, 49 38, 55 38\" marker-end=\"url(#wel-head-validation)\"></path>\r\n        <path class=\"wel-wire caution wel-flow\" d=\"M44 66.5 C 49 66.5, 49 50.5, 55 50.5\" marker-end=\"url(#wel-head-validation)\" style=\"animation-delay:-.6s\"></path></svg>\r\n\r\n    ");
        __builder.OpenElement(3, "span");
        __builder.AddAttribute(4, "class", "wel-cap");
        __builder.AddAttribute(5, "style", WelcomeScene.At(4d, 18d, 40d, null, 0));
        __builder.AddContent(6, L["Scene_CheckedOnItsOwn"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\r\n    ");
        // Area always returns a delegate, so this pattern check always passes; the three calls
        // differ in glyph, label, y (steps of 17) and delay (steps of 150), and only the first is
        // clean.
        if (Area(Lab.Desktop.Application.Shell.NodeGlyphs.Process, ValidationText["Group_Process"], 25d, clean: true, 100) is { } __fragment)
        {
        __builder.AddContent(8, __fragment);
        }
        __builder.AddMarkupContent(9, "\r\n    ");
        if (Area(Lab.Desktop.Application.Shell.NodeGlyphs.Logic, ValidationText["Group_Logic"], 42d, clean: false, 250) is { } __fragment_1)
        {
        __builder.AddContent(10, __fragment_1);
        }
        __builder.AddMarkupContent(11, "\r\n    ");
        if (Area(Lab.Desktop.Application.Shell.NodeGlyphs.ContentView, ValidationText["Group_Dashboards"], 59d, clean: false, 400) is { } __fragment_2)
        {
        __builder.AddContent(12, __fragment_2);
        }
        __builder.AddMarkupContent(13, "\r\n    ");
        __builder.OpenElement(14, "span");
        __builder.AddAttribute(15, "class", "wel-scan");
        // Uses the same first and third At arguments as the three area nodes, keeping the scan bar
        // on their column.
        __builder.AddAttribute(16, "style", WelcomeScene.At(4d, 24d, 40d, 51, 0));
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\r\n\r\n    ");
        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "wel-node wel-findings");
        // The panel starts at delay 500, after the last area at 400, and its rows follow at 700,
        // 900 and 1100.
        __builder.AddAttribute(20, "style", WelcomeScene.At(56d, 24d, 100d, 43, 500));
        __builder.OpenElement(21, "span");
        __builder.AddAttribute(22, "class", "wel-node-head wel-spread");
        __builder.OpenElement(23, "span");
        __builder.AddAttribute(24, "class", "wel-node-title");
        __builder.AddMarkupContent(25, "<span class=\"wel-dot caution\"></span>");
        // The count 2 is a literal matching the two Finding calls below; adding or removing a
        // finding means changing it too.
        __builder.AddContent(26, ValidationText["Status_ToRepair", 2]);
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\r\n            ");
        __builder.OpenElement(28, "span");
        __builder.AddAttribute(29, "class", "wel-chip");
        __builder.OpenElement(30, "span");
        __builder.AddAttribute(31, "class", "ui-glyph");
        __builder.AddContent(32, WelcomeScene.Glyph(0xE0BD));
        __builder.CloseElement();
        __builder.AddContent(33, ValidationText["Status_Rescan"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(34, "\r\n        ");
        // The localized tag name is passed as the format argument of Scene_ReadsMissing, so the
        // problem line names the missing tag.
        if (Finding(Lab.Desktop.Application.Shell.NodeGlyphs.Alarm, L["Scene_AlarmPressure"], L["Scene_ReadsMissing", L["Scene_TagPressure"]], 700) is { } __fragment_3)
        {
        __builder.AddContent(35, __fragment_3);
        }
        __builder.AddMarkupContent(36, "\r\n        ");
        if (Finding(Lab.Desktop.Application.Shell.NodeGlyphs.Screen, L["Scene_ScreenOven"], L["Scene_ReadsMissing", L["Scene_TagT3"]], 900) is { } __fragment_4)
        {
        __builder.AddContent(37, __fragment_4);
        }
        __builder.AddMarkupContent(38, "\r\n        ");
        __builder.OpenElement(39, "span");
        __builder.AddAttribute(40, "class", "wel-finding wel-finding-ok");
        __builder.AddAttribute(41, "style", WelcomeScene.Delay(1100));
        __builder.OpenElement(42, "span");
        __builder.AddAttribute(43, "class", "ui-glyph wel-ok-mark");
        __builder.AddContent(44, WelcomeScene.Glyph(0xE45E));
        __builder.CloseElement();
        __builder.AddMarkupContent(45, "\r\n            ");
        __builder.OpenElement(46, "span");
        __builder.AddContent(47, L["Scene_RestResolves"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Builds one area node: a header with the group glyph and name, then a mark whose CSS class
    /// and glyph both switch on clean. The fixed At arguments keep every area the same size; only y
    /// and delay vary per call.
    /// </summary>
    private RenderFragment Area(string glyph, string name, double y, bool clean, int delay) => __builder2 =>
    {
        __builder2.OpenElement(48, "div");
        __builder2.AddAttribute(49, "class", "wel-node wel-area");
        __builder2.AddAttribute(50, "style", WelcomeScene.At(4d, y, 40d, 13, delay));
        __builder2.OpenElement(51, "span");
        __builder2.AddAttribute(52, "class", "wel-node-head");
        __builder2.OpenElement(53, "span");
        __builder2.AddAttribute(54, "class", "ui-glyph wel-g");
        __builder2.AddContent(55, glyph);
        __builder2.CloseElement();
        __builder2.AddContent(56, name);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(57, "\r\n            ");
        __builder2.OpenElement(58, "span");
        __builder2.AddAttribute(59, "class", "ui-glyph " + (clean ? "wel-ok-mark" : "wel-warn-mark"));
        __builder2.AddContent(60, WelcomeScene.Glyph(clean ? 0xE45E : WarningGlyph));
        __builder2.CloseElement();
        __builder2.CloseElement();
    };

    /// <summary>
    /// Builds one finding row: the glyph, the owner in bold above the problem text, and a
    /// link-styled span labeled by LogicText's Grid_Open with an arrow glyph.
    /// </summary>
    private RenderFragment Finding(string glyph, string owner, string problem, int delay) => __builder2 =>
    {
        __builder2.OpenElement(61, "span");
        __builder2.AddAttribute(62, "class", "wel-finding");
        __builder2.AddAttribute(63, "style", WelcomeScene.Delay(delay));
        __builder2.OpenElement(64, "span");
        __builder2.AddAttribute(65, "class", "ui-glyph wel-g");
        __builder2.AddContent(66, glyph);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(67, "\r\n            ");
        __builder2.OpenElement(68, "span");
        __builder2.AddAttribute(69, "class", "wel-finding-text");
        __builder2.OpenElement(70, "strong");
        __builder2.AddContent(71, owner);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(72, "\r\n                ");
        __builder2.OpenElement(73, "span");
        __builder2.AddAttribute(74, "class", "wel-sub");
        __builder2.AddContent(75, problem);
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(76, "\r\n            ");
        __builder2.OpenElement(77, "span");
        __builder2.AddAttribute(78, "class", "wel-link");
        __builder2.AddContent(79, (string)LogicText["Grid_Open"]);
        __builder2.OpenElement(80, "span");
        __builder2.AddAttribute(81, "class", "ui-glyph");
        __builder2.AddContent(82, WelcomeScene.Glyph(0xE13F));
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
    };
}
