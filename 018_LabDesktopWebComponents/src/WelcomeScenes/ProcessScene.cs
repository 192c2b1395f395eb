/*
 * Draws a fixed process diagram in three columns, each under a caption. The first column holds a
 * model card listing channels, recipes, evaluations and three procedure steps. The middle column
 * holds two bench cards: the first with a running badge and a chart, the second faint and ready.
 * The last holds a verdict card with its serial above an outputs card with report, label and
 * export chips. One SVG of wires, added first, links the model card to both benches, the first
 * bench to the verdict and the verdict to the outputs. All values are constants or localized
 * texts, and no frame has an event handler.
 */
namespace Lab.Desktop.Web.Components.WelcomeScenes;

using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Resources;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// Process scene. A model with its channels, recipes, evaluations and procedure steps runs on a bench, the
/// run ends in a verdict with its serial, and the results go out as a report, a label and data exports.
/// </summary>
public class ProcessScene : WelcomeScene
{
  /// <summary>
  /// The only localizer declared here; the other texts come from L and from the format constants.
  /// </summary>
  [Inject]
  IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> ProcessText { get; set; } = default!;

  /// <summary>The run serial.</summary>
  private const string Serial = "A12-0042";

  /// <summary>The PDF format.</summary>
  private const string Pdf = "PDF";

  /// <summary>The CSV format.</summary>
  private const string Csv = "CSV";

  /// <summary>The XLSX format.</summary>
  private const string Xlsx = "XLSX";

  /// <inheritdoc />
  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    // Sequence numbers run 0 to 149 in source order, and Blazor's diff matches frames by them, so
    // each call keeps its own literal; OpenElement and CloseElement calls must stay balanced.
    __builder.OpenElement(0, "div");
    __builder.AddAttribute(1, "class", "wel-art");
    // Wire ends follow the card arguments. The first two wires start at 46 = 4 + 42 from the model
    // card's call. The bench wire starts at 108 = 57 + 51. The dashed wire ends at y 70.5 = 64 +
    // 13 / 2, taken from the faint second bench's call At(57, 64, 51, 13). The marker id is not
    // the logic scene's, because ids are shared across the page.
    __builder.AddMarkupContent(2, "<svg class=\"wel-wires\" viewBox=\"0 0 160 100\" preserveAspectRatio=\"none\"><defs><marker id=\"wel-head-process\" viewBox=\"0 0 6 6\" refX=\"5\" refY=\"3\" markerWidth=\"4\" markerHeight=\"4\" orient=\"auto\"><path class=\"wel-arrowhead\" d=\"M0,0 L6,3 L0,6 z\"></path></marker></defs>\r\n        <path class=\"wel-wire wel-flow\" d=\"M46 30 C 51 30, 51 34, 56 34\" marker-end=\"url(#wel-head-process)\"></path>\r\n        <path class=\"wel-wire wel-dashed\" d=\"M46 46 C 51 46, 51 70.5, 56 70.5\" marker-end=\"url(#wel-head-process)\"></path>\r\n        <path class=\"wel-wire wel-flow\" d=\"M108 33 L 116 33\" marker-end=\"url(#wel-head-process)\"></path>\r\n        <path class=\"wel-wire wel-flow\" d=\"M136 50 L 136 57\" marker-end=\"url(#wel-head-process)\"></path></svg>\r\n\r\n    ");
    __builder.OpenElement(3, "span");
    __builder.AddAttribute(4, "class", "wel-cap");
    // At is called with three arguments here and with null in fourth place just below, so its
    // trailing parameters are optional and the fourth accepts null.
    __builder.AddAttribute(5, "style", 
# nullable disable
        At(4, 7, 42)
# nullable restore
        );
    __builder.AddContent(6, 
# nullable disable
                           ProcessText["Verb_Model"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(7, "\r\n    ");
    __builder.OpenElement(8, "span");
    __builder.AddAttribute(9, "class", "wel-cap");
    // Each caption shares its first and third numbers with the card under it, 4/42, 57/51 and
    // 117/39, so moving a column means changing both calls.
    __builder.AddAttribute(10, "style", 
# nullable disable
        At(57, 7, 51, null, 250)
# nullable restore
        );
    __builder.AddContent(11, 
# nullable disable
                            ProcessText["Units_SectionTitle"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(12, "\r\n    ");
    __builder.OpenElement(13, "span");
    __builder.AddAttribute(14, "class", "wel-cap");
    __builder.AddAttribute(15, "style", 
# nullable disable
        At(117, 7, 39, null, 500)
# nullable restore
        );
    __builder.AddContent(16, 
# nullable disable
                            ProcessText["RunState_Verdict"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(17, "\r\n\r\n    ");
    __builder.OpenElement(18, "div");
    __builder.AddAttribute(19, "class", "wel-node");
    // The model card holds a head, three group lines, a divider and the procedure with its steps,
    // all closed together after the steps.
    __builder.AddAttribute(20, "style", 
# nullable disable
        At(4, 14, 42, 40, 80)
# nullable restore
        );
    __builder.OpenElement(21, "span");
    __builder.AddAttribute(22, "class", "wel-node-head");
    __builder.OpenElement(23, "span");
    __builder.AddAttribute(24, "class", "ui-glyph wel-g");
    __builder.AddContent(25, 
# nullable disable
                      NodeGlyphs.Model
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(26, 
# nullable disable
                         L["Scene_ModelTensile"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(27, "\r\n        ");
    __builder.OpenElement(28, "span");
    __builder.AddAttribute(29, "class", "wel-line");
    __builder.OpenElement(30, "span");
    __builder.AddAttribute(31, "class", "ui-glyph wel-g-sub");
    __builder.AddContent(32, 
# nullable disable
                            NodeGlyphs.Channels
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(33, 
# nullable disable
        ProcessText["Channels_Title"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(34, "\r\n        ");
    __builder.OpenElement(35, "span");
    __builder.AddAttribute(36, "class", "wel-line");
    __builder.OpenElement(37, "span");
    __builder.AddAttribute(38, "class", "ui-glyph wel-g-sub");
    __builder.AddContent(39, 
# nullable disable
                            NodeGlyphs.Recipe
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(40, 
# nullable disable
                       ProcessText["Group_Recipes"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(41, "\r\n        ");
    __builder.OpenElement(42, "span");
    __builder.AddAttribute(43, "class", "wel-line");
    __builder.OpenElement(44, "span");
    __builder.AddAttribute(45, "class", "ui-glyph wel-g-sub");
    __builder.AddContent(46, 
# nullable disable
                            NodeGlyphs.Evaluation
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(47, 
# nullable disable
        ProcessText["Group_Evaluations"]
# nullable restore
    );
    __builder.CloseElement();
    // The divider is raw markup in the same frame as the whitespace, so it takes no sequence
    // number of its own.
    __builder.AddMarkupContent(48, "\r\n        <span class=\"wel-divider\"></span>\r\n        ");
    __builder.OpenElement(49, "span");
    __builder.AddAttribute(50, "class", "wel-line");
    __builder.OpenElement(51, "span");
    __builder.AddAttribute(52, "class", "ui-glyph wel-g-sub");
    __builder.AddContent(53, 
# nullable disable
                            NodeGlyphs.Procedure
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(54, 
# nullable disable
        ProcessText["Verb_Procedure"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(55, "\r\n        ");
    __builder.OpenElement(56, "span");
    // Each step gets its own class, s1 to s3, in clamp, pull, release order.
    __builder.AddAttribute(57, "class", "wel-steps");
    __builder.OpenElement(58, "span");
    __builder.AddAttribute(59, "class", "wel-step s1");
    __builder.AddContent(60, 
# nullable disable
                             L["Scene_StepClamp"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(61, "\r\n            ");
    __builder.OpenElement(62, "span");
    __builder.AddAttribute(63, "class", "wel-step s2");
    __builder.AddContent(64, 
# nullable disable
                             L["Scene_StepPull"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(65, "\r\n            ");
    __builder.OpenElement(66, "span");
    __builder.AddAttribute(67, "class", "wel-step s3");
    __builder.AddContent(68, 
# nullable disable
                             L["Scene_StepRelease"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(69, "\r\n\r\n    ");
    __builder.OpenElement(70, "div");
    __builder.AddAttribute(71, "class", "wel-node");
    __builder.AddAttribute(72, "style", 
# nullable disable
        At(57, 14, 51, 40, 320)
# nullable restore
        );
    __builder.OpenElement(73, "span");
    __builder.AddAttribute(74, "class", "wel-node-head wel-spread");
    __builder.OpenElement(75, "span");
    __builder.AddAttribute(76, "class", "wel-node-title");
    __builder.OpenElement(77, "span");
    __builder.AddAttribute(78, "class", "ui-glyph wel-g");
    __builder.AddContent(79, 
# nullable disable
                      NodeGlyphs.Unit
# nullable restore
    );
    __builder.CloseElement();
    // The bench number is an argument, 1 here and 2 on the second card, so both cards share the
    // one Scene_Bench entry.
    __builder.AddContent(80, 
# nullable disable
          L["Scene_Bench", 1]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(81, "\r\n            ");
    __builder.OpenElement(82, "span");
    __builder.AddAttribute(83, "class", "wel-badge ok");
    // The status dot is raw markup placed before the localized running text inside the same badge.
    __builder.AddMarkupContent(84, "<span class=\"wel-dot ok wel-pulse\"></span>");
    __builder.AddContent(85, 
# nullable disable
                                 ProcessText["Histories_StateRunning"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(86, "\r\n        ");
    // The chart is raw SVG with a 100 by 40 viewBox and no aspect lock; grid lines sit at y 10, 20
    // and 30, and the curve starts and ends at y 38.
    __builder.AddMarkupContent(87, "<svg class=\"wel-chart\" viewBox=\"0 0 100 40\" preserveAspectRatio=\"none\"><path class=\"wel-chart-grid\" d=\"M0 10 H100 M0 20 H100 M0 30 H100\"></path>\r\n            <path class=\"wel-chart-line wel-draw\" d=\"M2 38 C 10 36, 16 22, 24 15 C 32 9, 40 7, 50 6.5 C 60 6, 68 6.4, 74 7.5 C 80 9, 84 14, 88 30 L 92 38\"></path></svg>");
    __builder.CloseElement();
    __builder.AddMarkupContent(88, "\r\n    ");
    __builder.OpenElement(89, "div");
    // wel-faint, and a badge without ok, set this bench apart from the running one; unlike the
    // first bench, it has no chart.
    __builder.AddAttribute(90, "class", "wel-node wel-faint");
    __builder.AddAttribute(91, "style", 
# nullable disable
        At(57, 64, 51, 13, 420)
# nullable restore
        );
    __builder.OpenElement(92, "span");
    __builder.AddAttribute(93, "class", "wel-node-head wel-spread");
    __builder.OpenElement(94, "span");
    __builder.AddAttribute(95, "class", "wel-node-title");
    __builder.OpenElement(96, "span");
    __builder.AddAttribute(97, "class", "ui-glyph wel-g");
    __builder.AddContent(98, 
# nullable disable
                      NodeGlyphs.Unit
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(99, 
# nullable disable
          L["Scene_Bench", 2]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(100, "\r\n            ");
    __builder.OpenElement(101, "span");
    __builder.AddAttribute(102, "class", "wel-badge");
    __builder.AddContent(103, 
# nullable disable
                               ProcessText["Automation_Ready"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(104, "\r\n\r\n    ");
    __builder.OpenElement(105, "div");
    __builder.AddAttribute(106, "class", "wel-node wel-verdict");
    // Its fifth number, 900, follows the benches' 320 and 420, and the outputs card's 1100 comes
    // last.
    __builder.AddAttribute(107, "style", 
# nullable disable
        At(117, 14, 39, 36, 900)
# nullable restore
        );
    __builder.OpenElement(108, "span");
    __builder.AddAttribute(109, "class", "wel-verdict-mark");
    __builder.OpenElement(110, "span");
    __builder.AddAttribute(111, "class", "ui-glyph");
    __builder.AddContent(112, 
# nullable disable
                      Glyph(0xE45E)
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(113, 
# nullable disable
        ProcessText["Histories_VerdictOk"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(114, "\r\n        ");
    __builder.OpenElement(115, "span");
    __builder.AddAttribute(116, "class", "wel-mono wel-sub");
    // The serial is a constant shown as is, not localized or derived from the run.
    __builder.AddContent(117, 
# nullable disable
       Serial
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(118, "\r\n    ");
    __builder.OpenElement(119, "div");
    __builder.AddAttribute(120, "class", "wel-node");
    // Same first and third numbers as the verdict card; the vertical wire runs from y 50 = 14 + 36
    // of the verdict call down to 57, one short of the 58 given here.
    __builder.AddAttribute(121, "style", 
# nullable disable
        At(117, 58, 39, 25, 1100)
# nullable restore
        );
    __builder.OpenElement(122, "span");
    __builder.AddAttribute(123, "class", "wel-line");
    __builder.OpenElement(124, "span");
    __builder.AddAttribute(125, "class", "ui-glyph wel-g-sub");
    __builder.AddContent(126, 
# nullable disable
                            NodeGlyphs.Report
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(127, 
# nullable disable
        ProcessText["RunReport_Title"]
# nullable restore
    );
    __builder.OpenElement(128, "span");
    __builder.AddAttribute(129, "class", "wel-chip wel-push");
    // The PDF chip sits inside the report line after its text and is the only chip with wel-push.
    __builder.AddContent(130, 
# nullable disable
        Pdf
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(131, "\r\n        ");
    __builder.OpenElement(132, "span");
    __builder.AddAttribute(133, "class", "wel-line");
    __builder.OpenElement(134, "span");
    __builder.AddAttribute(135, "class", "ui-glyph wel-g-sub");
    __builder.AddContent(136, 
# nullable disable
                            NodeGlyphs.LabelTemplate
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(137, 
# nullable disable
                       ProcessText["Verb_Label"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(138, "\r\n        ");
    __builder.OpenElement(139, "span");
    __builder.AddAttribute(140, "class", "wel-line");
    __builder.OpenElement(141, "span");
    __builder.AddAttribute(142, "class", "ui-glyph wel-g-sub");
    // The export line has no text of its own, only a glyph and the CSV and XLSX chips, unlike the
    // report and label lines.
    __builder.AddContent(143, 
# nullable disable
                            Glyph(0xF1B5)
# nullable restore
    );
    __builder.CloseElement();
    __builder.OpenElement(144, "span");
    __builder.AddAttribute(145, "class", "wel-chip");
    // Format names are literal constants, not passed through a localizer, so they read the same in
    // every language.
    __builder.AddContent(146, 
# nullable disable
      Csv
# nullable restore
    );
    __builder.CloseElement();
    __builder.OpenElement(147, "span");
    __builder.AddAttribute(148, "class", "wel-chip");
    __builder.AddContent(149, 
# nullable disable
       Xlsx
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.CloseElement();
    // Closes the outer wel-art div; the two closes before it end the export line and the outputs
    // card.
    __builder.CloseElement();
  }
}
