/*
 * Draws a fixed logic diagram as one render tree: two temperature rows, an expression node, an
 * alarm card, a trigger, an action and a fan-speed row, all over a single SVG of wires. Every
 * value is a literal, and the literals agree with each other. The readings 182.4 and 181.4 average
 * to the 181.9 on the expression node. That is above the 180 limit in the alarm card, so the card
 * shows an active, unacknowledged state, and the action's 80 is the 80 % on the fan row. No frame
 * carries an event handler and no field changes, so every render replays the same frames.
 */
namespace Lab.Desktop.Web.Components.WelcomeScenes;

using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Web.Resources;
using SharedStrings = Lab.Desktop.Application.Resources.SharedStrings;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// Logic scene. Two temperature points feed an expression variable, an alarm watches their average, and a
/// timed trigger runs an action that sets the fan speed point. The alarm ring, the blinking badge and the
/// live values are the moving parts.
/// </summary>
public class LogicScene : WelcomeScene
{
  /// <summary>
  /// Blazor fills injected properties when it creates the component, before it renders, so the
  /// null-forgiving default is not what BuildRenderTree reads. SharedStrings here goes through the
  /// alias above, which takes precedence over the type of the same name in the imported
  /// Web.Resources namespace, so this is the Application-level localizer.
  /// </summary>
  [Inject]
  IStringLocalizer<SharedStrings> Vocabulary { get; set; } = default!;

  /// <summary>
  /// The Web.Resources namespace is spelled out because a bare SharedStrings would bind to the
  /// Application alias; this localizer gives the kind names for the trigger and action heads.
  /// </summary>
  [Inject]
  IStringLocalizer<Lab.Desktop.Web.Resources.SharedStrings> SharedText { get; set; } = default!;

  /// <summary>
  /// Gives the logic-area texts reused in the scene: the variable and alarm kind names and the
  /// acknowledge caption.
  /// </summary>
  [Inject]
  IStringLocalizer<LogicStrings> LogicText { get; set; } = default!;

  /// <summary>The unit suffix of a number.</summary>
  private const string Celsius = "°C";

  /// <summary>The unit suffix of a number.</summary>
  private const string Percent = "%";

  /// <summary>The expression label.</summary>
  private const string Expression = "(T1 + T2) / 2";

  /// <inheritdoc />
  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    // Blazor's diff matches frames by these sequence numbers, so each call keeps its own literal
    // and they rise in source order, 0 to 115 here; every OpenElement needs its CloseElement, and
    // this outer div stays open until the last call.
    __builder.OpenElement(0, "div");
    __builder.AddAttribute(1, "class", "wel-art");
    // The SVG goes in as one raw markup frame. Its viewBox is 160 by 100 with preserveAspectRatio
    // none, so the wires stretch with the container. Element ids are shared across the page, so
    // this marker id is not the one the process scene uses. The -.6s animation-delay starts the
    // second wire part-way through its animation, putting the two input wires out of step. Wire
    // ends follow the node arguments: the first wire starts at x 42 = 4 + 38 and y 23 = 17 + 12 /
    // 2.
    __builder.AddMarkupContent(2, "<svg class=\"wel-wires\" viewBox=\"0 0 160 100\" preserveAspectRatio=\"none\"><defs><marker id=\"wel-head-logic\" viewBox=\"0 0 6 6\" refX=\"5\" refY=\"3\" markerWidth=\"4\" markerHeight=\"4\" orient=\"auto\"><path class=\"wel-arrowhead\" d=\"M0,0 L6,3 L0,6 z\"></path></marker></defs>\r\n        <path class=\"wel-wire wel-flow\" d=\"M42 23 C 48 23, 49 29, 55 29\" marker-end=\"url(#wel-head-logic)\"></path>\r\n        <path class=\"wel-wire wel-flow\" d=\"M42 39 C 48 39, 49 33, 55 33\" marker-end=\"url(#wel-head-logic)\" style=\"animation-delay:-.6s\"></path>\r\n        <path class=\"wel-wire wel-flow\" d=\"M101 31 L 111 31\" marker-end=\"url(#wel-head-logic)\"></path>\r\n        <path class=\"wel-wire wel-flow\" d=\"M42 76 L 55 76\" marker-end=\"url(#wel-head-logic)\"></path>\r\n        <path class=\"wel-wire wel-flow\" d=\"M101 76 L 111 76\" marker-end=\"url(#wel-head-logic)\"></path></svg>\r\n\r\n    ");
    __builder.OpenElement(3, "div");
    __builder.AddAttribute(4, "class", "wel-node wel-point-row");
    // The fifth numbers passed to At rise in document order: 0, 100, 250, 450, 600, 700 and 800.
    __builder.AddAttribute(5, "style", 
# nullable disable
        At(4, 17, 38, 12, 0)
# nullable restore
        );
    __builder.OpenElement(6, "span");
    __builder.AddAttribute(7, "class", "wel-mono wel-addr");
    __builder.AddContent(8, 
# nullable disable
        L["Scene_TagT1"]
# nullable restore
        );
    __builder.CloseElement();
    __builder.AddMarkupContent(9, "\r\n        ");
    __builder.OpenElement(10, "span");
    __builder.AddAttribute(11, "class", "wel-val");
    // 182.4 is one of the two inputs to the 181.9 shown on the expression node, so changing it
    // means changing that reading too.
    __builder.AddContent(12, 
# nullable disable
                  Reading(182.4, 1, Celsius)
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(13, "\r\n    ");
    __builder.OpenElement(14, "div");
    __builder.AddAttribute(15, "class", "wel-node wel-point-row");
    // Same first and third numbers as the T1 row, so both rows share one column; the second wire
    // starts at y 39 = 33 + 12 / 2.
    __builder.AddAttribute(16, "style", 
# nullable disable
        At(4, 33, 38, 12, 100)
# nullable restore
        );
    __builder.OpenElement(17, "span");
    __builder.AddAttribute(18, "class", "wel-mono wel-addr");
    __builder.AddContent(19, 
# nullable disable
        L["Scene_TagT2"]
# nullable restore
        );
    __builder.CloseElement();
    __builder.AddMarkupContent(20, "\r\n        ");
    __builder.OpenElement(21, "span");
    __builder.AddAttribute(22, "class", "wel-val");
    __builder.AddContent(23, 
# nullable disable
                  Reading(181.4, 1, Celsius)
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(24, "\r\n\r\n    ");
    __builder.OpenElement(25, "div");
    __builder.AddAttribute(26, "class", "wel-node");
    __builder.AddAttribute(27, "style", 
# nullable disable
        At(56, 13, 45, 36, 250)
# nullable restore
        );
    __builder.OpenElement(28, "span");
    __builder.AddAttribute(29, "class", "wel-node-head");
    __builder.OpenElement(30, "span");
    __builder.AddAttribute(31, "class", "ui-glyph wel-g");
    __builder.AddContent(32, 
# nullable disable
                        NodeGlyphs.ExpressionVariable
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(33, 
# nullable disable
                         LogicText["UsedBy_KindVariable"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(34, "\r\n        ");
    __builder.OpenElement(35, "span");
    __builder.AddAttribute(36, "class", "wel-mono wel-addr");
    __builder.AddContent(37, 
# nullable disable
        L["Scene_OvenAverage"]
# nullable restore
        );
    __builder.CloseElement();
    __builder.AddMarkupContent(38, "\r\n        ");
    __builder.OpenElement(39, "span");
    __builder.AddAttribute(40, "class", "wel-code");
    // The expression is a literal, not localized, and its result is shown just below: (182.4 +
    // 181.4) / 2 = 363.8 / 2 = 181.9.
    __builder.AddContent(41, 
# nullable disable
                 Expression
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(42, "\r\n        ");
    __builder.OpenElement(43, "span");
    __builder.AddAttribute(44, "class", "wel-big wel-live");
    // 181.9 is not a separate reading but the average of the two rows, and it must stay above the
    // alarm's 180 for the alarm card to make sense.
    __builder.AddContent(45, 
# nullable disable
                  Reading(181.9, 1, Celsius)
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(46, "\r\n\r\n    ");
    __builder.OpenElement(47, "div");
    __builder.AddAttribute(48, "class", "wel-node wel-alarm");
    __builder.AddAttribute(49, "style", 
# nullable disable
        At(112, 11, 44, 40, 450)
# nullable restore
        );
    __builder.OpenElement(50, "span");
    __builder.AddAttribute(51, "class", "wel-node-head");
    __builder.OpenElement(52, "span");
    __builder.AddAttribute(53, "class", "ui-glyph wel-g wel-ring");
    __builder.AddContent(54, 
# nullable disable
                               NodeGlyphs.AlarmActive
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(55, 
# nullable disable
                         LogicText["UsedBy_KindAlarm"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(56, "\r\n        ");
    __builder.OpenElement(57, "strong");
    __builder.AddAttribute(58, "class", "wel-alarm-name");
    __builder.AddContent(59, 
# nullable disable
        L["Scene_AlarmHigh"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(60, "\r\n        ");
    __builder.OpenElement(61, "span");
    __builder.AddAttribute(62, "class", "wel-code");
    // The condition is built from three frames: the localized average name, a literal " > " and
    // the limit, so its word order is fixed here and not by the translation.
    __builder.AddContent(63, 
# nullable disable
                 L["Scene_OvenAverage"]
# nullable restore
    );
    __builder.AddContent(64, " > ");
    // With a limit of 180 and an average of 181.9 the condition holds, which matches the
    // ActiveUnacked badge below; a limit above 181.9 would contradict it.
    __builder.AddContent(65, 
# nullable disable
                                    Number(180, 0)
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(66, "\r\n        ");
    __builder.OpenElement(67, "span");
    __builder.AddAttribute(68, "class", "wel-badge critical wel-blink");
    // The state name goes through Vocabulary, the Application-level localizer, not SharedText.
    __builder.AddContent(69, 
# nullable disable
        AlarmStateNames.For(AlarmState.ActiveUnacked, Vocabulary)
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(70, "\r\n        ");
    __builder.OpenElement(71, "span");
    // A span styled as a button, with no handler attached, so clicking it does nothing and the
    // badge stays as it is.
    __builder.AddAttribute(72, "class", "wel-fake-btn");
    __builder.AddContent(73, 
# nullable disable
                             LogicText["Toolbar_Acknowledge"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(74, "\r\n\r\n    ");
    __builder.OpenElement(75, "div");
    __builder.AddAttribute(76, "class", "wel-node");
    __builder.AddAttribute(77, "style", 
# nullable disable
        At(4, 66, 38, 20, 600)
# nullable restore
        );
    __builder.OpenElement(78, "span");
    __builder.AddAttribute(79, "class", "wel-node-head");
    __builder.OpenElement(80, "span");
    __builder.AddAttribute(81, "class", "ui-glyph wel-g");
    __builder.AddContent(82, 
# nullable disable
                      NodeGlyphs.Trigger
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(83, 
# nullable disable
                       SharedText["Kind_Trigger"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(84, "\r\n        ");
    __builder.OpenElement(85, "span");
    __builder.AddAttribute(86, "class", "wel-sub");
    // The 5 is passed as an argument to the Scene_EverySeconds entry, not written into its text.
    __builder.AddContent(87, 
# nullable disable
          L["Scene_EverySeconds", 5]
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(88, "\r\n    ");
    __builder.OpenElement(89, "div");
    __builder.AddAttribute(90, "class", "wel-node");
    __builder.AddAttribute(91, "style", 
# nullable disable
        At(56, 66, 45, 20, 700)
# nullable restore
        );
    __builder.OpenElement(92, "span");
    __builder.AddAttribute(93, "class", "wel-node-head");
    __builder.OpenElement(94, "span");
    __builder.AddAttribute(95, "class", "ui-glyph wel-g");
    __builder.AddContent(96, 
# nullable disable
                      NodeGlyphs.Action
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddContent(97, 
# nullable disable
                       SharedText["Kind_Action"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(98, "\r\n        ");
    __builder.OpenElement(99, "span");
    __builder.AddAttribute(100, "class", "wel-code");
    // Built like the alarm condition: localized point name, literal " = ", then Number(80, 0);
    // that 80 is the value the fan row shows as 80 %.
    __builder.AddContent(101, 
# nullable disable
                 L["Scene_FanSpeed"]
# nullable restore
    );
    __builder.AddContent(102, " = ");
    __builder.AddContent(103, 
# nullable disable
                              Number(80, 0)
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(104, "\r\n    ");
    __builder.OpenElement(105, "div");
    __builder.AddAttribute(106, "class", "wel-node wel-point-row");
    __builder.AddAttribute(107, "style", 
# nullable disable
        At(112, 70, 44, 12, 800)
# nullable restore
        );
    __builder.OpenElement(108, "span");
    __builder.AddAttribute(109, "class", "wel-mono wel-addr");
    __builder.AddContent(110, 
# nullable disable
        L["Scene_FanSpeed"]
# nullable restore
    );
    __builder.CloseElement();
    __builder.AddMarkupContent(111, "\r\n        ");
    __builder.OpenElement(112, "span");
    __builder.AddAttribute(113, "class", "wel-val wel-live");
    // This is the only inner span with its own style; its 1200 is above every fifth At number in
    // the scene, including this row's 800.
    __builder.AddAttribute(114, "style", 
# nullable disable
      Delay(1200)
# nullable restore
      );
    // Zero decimals and the Percent suffix; the 80 must match the action's value above.
    __builder.AddContent(115, 
# nullable disable
                  Reading(80, 0, Percent)
# nullable restore
    );
    __builder.CloseElement();
    __builder.CloseElement();
    // Closes the outer wel-art div opened first; frames added after this would fall outside the
    // art container.
    __builder.CloseElement();
  }
}
