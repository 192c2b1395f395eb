/*
 * Renders a fixed, animated view-editor illustration: a palette of widget kinds, a window titled
 * with the oven screen and a live badge, sample widgets over it, and a gauge being dragged from
 * the palette into the window. Every reading is a constant passed in here. The palette shows at
 * delay 0, the window at 120, and the widgets follow at rising delays up to 820.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Web.Components.WelcomeScenes;

public class ViewScene : WelcomeScene
{
    // What a view can hold, so the viewer sees the canvas is not limited to the three
    // controls and the sentences.
    private static readonly (string Glyph, string NameKey)[] Palette =
    [
        (char.ConvertFromUtf32(0xE953), "Kind_Gauge"),
        (char.ConvertFromUtf32(0xE635), "Kind_LineChart"),
        (char.ConvertFromUtf32(0xECC2), "Kind_Value"),
        (char.ConvertFromUtf32(0xF443), "Kind_Button"),
        (char.ConvertFromUtf32(0xEFEB), "Kind_Symbol"),
        (char.ConvertFromUtf32(0xE45E), "Kind_Led")
    ];

    /// <summary>
    /// Unit suffixes passed to Reading for the gauge and the power value.
    /// </summary>
    private const string Celsius = "°C";
    private const string Kilowatt = "kW";
    private const string Percent = "%";

    /// <summary>
    /// Components supplies the widget-kind names for both the palette and the dragged item; the
    /// other two localizers give the status, state and command labels.
    /// </summary>
    [Inject] private IStringLocalizer<Resources.ProcessStrings> ProcessText { get; set; } = default!;
    [Inject] private IStringLocalizer<Resources.ConnectorStrings> ConnectorText { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.DashboardStrings> Components { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "wel-art");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "wel-node wel-palette");
        // The palette has delay 0, so the kinds are visible before the window and its widgets come
        // in.
        __builder.AddAttribute(4, "style", WelcomeScene.At(4d, 10d, 26d, 80, 0));
        // Each palette entry reuses sequence numbers 5 to 11, as Blazor expects inside a loop;
        // with no keys, entries are matched by position, so reordering Palette re-renders the
        // items in place.
        foreach (var (paletteGlyph, nameKey) in Palette)
        {
        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "wel-palette-item");
        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "class", "ui-glyph wel-g");
        __builder.AddContent(9, paletteGlyph);
        __builder.CloseElement();
        __builder.OpenElement(10, "span");
        __builder.AddContent(11, Components[nameKey]);
        __builder.CloseElement();
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n\r\n    ");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "wel-node wel-window");
        __builder.AddAttribute(15, "style", WelcomeScene.At(34d, 4d, 122d, 92, 120));
        __builder.OpenElement(16, "span");
        __builder.AddAttribute(17, "class", "wel-window-bar");
        __builder.OpenElement(18, "span");
        __builder.AddAttribute(19, "class", "wel-node-title");
        __builder.OpenElement(20, "span");
        __builder.AddAttribute(21, "class", "ui-glyph wel-g");
        __builder.AddContent(22, NodeGlyphs.Screen);
        __builder.CloseElement();
        // The same Scene_ScreenOven title as the flagged screen in the validation scene.
        __builder.AddContent(23, L["Scene_ScreenOven"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\r\n            ");
        __builder.OpenElement(25, "span");
        __builder.AddAttribute(26, "class", "wel-badge ok");
        // A pulsing dot next to the connector's live label marks the window as connected.
        __builder.AddMarkupContent(27, "<span class=\"wel-dot ok wel-pulse\"></span>");
        __builder.AddContent(28, ConnectorText["TwoPoint_RowLive"]);
        __builder.CloseElement();
        __builder.CloseElement();
        // The grid span is decoration only; the window closes right after it, so the widgets below
        // are its siblings and are placed by their own At positions rather than inside the window.
        __builder.AddMarkupContent(29, "\r\n        <span class=\"wel-window-grid\"></span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(30, "\r\n\r\n    ");
        __builder.OpenElement(31, "div");
        __builder.AddAttribute(32, "class", "wel-widget");
        __builder.AddAttribute(33, "style", WelcomeScene.At(38d, 16d, 37d, 38, 300));
        // pathLength 100 normalizes the value arc so CSS can set its dash in percent whatever the
        // arc's real length; the needle is a separate group so it can be styled apart from the
        // arc.
        __builder.AddMarkupContent(34, "<svg class=\"wel-gauge\" viewBox=\"0 0 100 62\"><path class=\"wel-gauge-track\" d=\"M12 56 A38 38 0 0 1 88 56\"></path>\r\n            <path class=\"wel-gauge-value\" pathLength=\"100\" d=\"M12 56 A38 38 0 0 1 88 56\"></path>\r\n            <g class=\"wel-needle\"><path d=\"M50 56 L50 24\"></path><circle cx=\"50\" cy=\"56\" r=\"3.5\"></circle></g></svg>\r\n        ");
        __builder.OpenElement(35, "span");
        __builder.AddAttribute(36, "class", "wel-widget-value");
        __builder.AddContent(37, Reading(182, 0, Celsius));
        __builder.CloseElement();
        __builder.AddMarkupContent(38, "\r\n        ");
        __builder.OpenElement(39, "span");
        __builder.AddAttribute(40, "class", "wel-mono wel-sub");
        __builder.AddContent(41, L["Scene_TagOven"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(42, "\r\n\r\n    ");
        __builder.OpenElement(43, "div");
        __builder.AddAttribute(44, "class", "wel-widget wel-kpi");
        __builder.AddAttribute(45, "style", WelcomeScene.At(79d, 16d, 33d, 18, 420));
        __builder.OpenElement(46, "span");
        __builder.AddAttribute(47, "class", "wel-sub");
        __builder.AddContent(48, L["Scene_Power"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(49, "\r\n        ");
        __builder.OpenElement(50, "span");
        __builder.AddAttribute(51, "class", "wel-widget-value wel-live");
        // The only reading given a fractional value and a second argument of 1; the gauge and tank
        // pass whole numbers with 0.
        __builder.AddContent(52, Reading(12.6, 1, Kilowatt));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(53, "\r\n    ");
        __builder.OpenElement(54, "div");
        __builder.AddAttribute(55, "class", "wel-widget wel-led-row");
        __builder.AddAttribute(56, "style", WelcomeScene.At(79d, 38d, 33d, 16, 520));
        __builder.AddMarkupContent(57, "<span class=\"wel-led\"></span>\r\n        ");
        __builder.OpenElement(58, "span");
        __builder.AddContent(59, ProcessText["Histories_StateRunning"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(60, "\r\n\r\n    ");
        __builder.OpenElement(61, "div");
        __builder.AddAttribute(62, "class", "wel-widget wel-tank-box");
        __builder.AddAttribute(63, "style", WelcomeScene.At(116d, 16d, 36d, 38, 620));
        __builder.AddMarkupContent(64, "<span class=\"wel-tank\"><span class=\"wel-tank-fill\"></span></span>\r\n        ");
        __builder.OpenElement(65, "span");
        __builder.AddAttribute(66, "class", "wel-widget-value");
        __builder.AddContent(67, Reading(68, 0, "%"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(68, "\r\n\r\n    ");
        __builder.OpenElement(69, "div");
        __builder.AddAttribute(70, "class", "wel-widget");
        __builder.AddAttribute(71, "style", WelcomeScene.At(38d, 58d, 82d, 34, 720));
        // The faint curve is a static backdrop, while the wel-draw line has pathLength 1 so a CSS
        // dash animation can draw it from 0 to 1 regardless of its actual length.
        __builder.AddMarkupContent(72, "<svg class=\"wel-trend\" viewBox=\"0 0 200 60\" preserveAspectRatio=\"none\"><path class=\"wel-chart-grid\" d=\"M0 15 H200 M0 30 H200 M0 45 H200\"></path>\r\n            <path class=\"wel-chart-line faint\" d=\"M0 44 C 20 42, 30 46, 50 40 S 80 30, 100 34 S 140 40, 160 30 S 190 24, 200 26\"></path>\r\n            <path class=\"wel-chart-line wel-draw\" pathLength=\"1\" d=\"M0 30 C 15 26, 25 34, 40 28 S 70 14, 90 20 S 120 32, 140 22 S 175 10, 200 14\"></path></svg>");
        __builder.CloseElement();
        __builder.AddMarkupContent(73, "\r\n\r\n    ");
        __builder.OpenElement(74, "div");
        __builder.AddAttribute(75, "class", "wel-widget wel-btn-box");
        __builder.AddAttribute(76, "style", WelcomeScene.At(124d, 60d, 28d, 13, 820));
        __builder.OpenElement(77, "span");
        __builder.AddAttribute(78, "class", "wel-fake-btn accent");
        // The start command label shows the button a view can hold, matching the Kind_Button
        // palette entry.
        __builder.AddContent(79, ProcessText["Option_CommandStart"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(80, "\r\n\r\n    ");
        __builder.OpenElement(81, "div");
        __builder.AddAttribute(82, "class", "wel-drag");
        // The drag path is given as fixed percentages in CSS custom properties, not through At, so
        // it does not follow if the palette or widget positions above change.
        __builder.AddAttribute(83, "style", "--wel-from-x: 3.75%; --wel-from-y: 12%; --wel-to-x: 77.5%; --wel-to-y: 78%;");
        __builder.OpenElement(84, "span");
        __builder.AddAttribute(85, "class", "ui-glyph wel-g");
        // Glyph and label repeat the palette's first entry, so the dragged item reads as the gauge
        // taken from the palette.
        __builder.AddContent(86, WelcomeScene.Glyph(0xE953));
        __builder.CloseElement();
        __builder.OpenElement(87, "span");
        __builder.AddContent(88, Components["Kind_Gauge"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(89, "\r\n        ");
        __builder.OpenElement(90, "span");
        __builder.AddAttribute(91, "class", "ui-glyph wel-cursor");
        // The cursor sits inside the same wel-drag element, so it moves along with the dragged
        // item.
        __builder.AddContent(92, WelcomeScene.Glyph(0xE609));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
