/*
 * Draws the settings welcome scene as a fixed illustration of five nodes: language chips, sample
 * date, time and number formats, light and dark theme miniatures, a branding preview, and a
 * backups node that ends in an update line. The language chips come from a static table built once
 * from the supported interface languages, and the chip matching the current UI language is marked.
 * Apart from localized text, only today's date and that marker change between renders; the time,
 * number and version shown are fixed samples. Text comes from two localizers: L from the
 * WelcomeScene base, and the injected settings strings for section and button labels.
 */
using System;
using System.Globalization;
using System.Linq;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.WelcomeScenes;

/// <summary>
/// "Configuration in one place": the interface languages, date/number formats, theme, branding,
/// backups and the update notice. Today's date comes off the same formatting the shell topbar uses.
/// </summary>
public class SettingsScene : WelcomeScene
{
    /// <summary>
    /// The SettingsStrings resource supplies the appearance, branding, backups and update captions,
    /// so those labels read the same as in the settings strings; scene-only captions still go
    /// through L.
    /// </summary>
    [Inject]
    private IStringLocalizer<SettingsStrings> SettingsText { get; set; } = null!;

    /// <summary>
    /// Reduces the UI culture to its two-letter code so it can be compared against Languages codes;
    /// for example, a UI culture of "de-AT" yields "de" and marks the "de" chip.
    /// </summary>
    private static string CurrentLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    /// <summary>Today's date formatted the way the topbar shows it.</summary>
    private string Today => DateTimeReadout.Date(DateTimeOffset.Now, Formats);

    /// <summary>
    /// A fixed version string passed as the format argument of the update headline; nothing here
    /// reads it from an update source.
    /// </summary>
    private const string NextVersion = "2026.14";

    /// <summary>
    /// Built once per type from InterfaceLanguages.Supported. Regional codes collapse to their
    /// two-letter language, and Distinct drops repeats, so "pt-BR" and "pt-PT" would give a single
    /// "pt" chip. Each caption is that language's native name, capitalized, for example "fr" gives
    /// "Français".
    /// </summary>
    private static readonly (string Code, string Caption)[] Languages =
        [.. InterfaceLanguages.Supported
            .Select(code => CultureInfo.GetCultureInfo(code).TwoLetterISOLanguageName)
            .Distinct()
            .Select(code => (Code: code, Caption: Capitalized(CultureInfo.GetCultureInfo(code).NativeName)))];

    /// <summary>
    /// Uppercases only the first character, using the invariant culture so the result does not
    /// depend on the current culture, and leaves the rest untouched; an empty name is returned as
    /// is instead of indexing past its end.
    /// </summary>
    private static string Capitalized(string name) =>
        name.Length == 0 ? name : char.ToUpper(name[0], CultureInfo.InvariantCulture) + name[1..];

    /// <summary>
    /// The scene's art: language chips, the date, time and number formats, the theme samples,
    /// the branding preview, the backups and the update line.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Every element below keeps a fixed sequence number for its source position, which the
        // renderer uses to match frames between renders, so renumbering or reordering these calls
        // changes how updates are diffed.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "wel-art");

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "wel-node");
        // Each of the five nodes gets its style from At; the last argument steps 0, 150, 300, 420,
        // 540 down the file, in the same order the nodes are drawn.
        __builder.AddAttribute(4, "style", At(4, 12, 80, 31, 0));
        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "wel-node-head");
        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "class", "ui-glyph wel-g");
        __builder.AddContent(9, Glyph(0xF453));
        __builder.CloseElement();
        __builder.AddContent(10, L["Scene_Language"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n        ");
        __builder.OpenElement(12, "span");
        __builder.AddAttribute(13, "class", "wel-langs");

        // Pairs each language with its position so the stagger can grow with the index; the loop
        // body reuses sequence numbers 14 to 17 on every pass, as repeated content requires.
        foreach ((var language, var index) in Languages.Select((language, index) => (language, index)))
        {
            __builder.OpenElement(14, "span");
            // Concatenating null adds nothing, so a non-current chip gets the class "wel-chip "
            // and only the current language gets "wel-chip current".
            __builder.AddAttribute(15, "class", "wel-chip " + ((language.Code == CurrentLanguage) ? "current" : null));
            // The chips stagger 60 apart starting at 150: index 0 gives 150, index 1 gives 210,
            // index 2 gives 270.
            __builder.AddAttribute(16, "style", Delay(150 + index * 60));
            __builder.AddContent(17, language.Caption);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\r\n    ");
        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "wel-node");
        __builder.AddAttribute(21, "style", At(88, 12, 68, 31, 150));
        __builder.OpenElement(22, "span");
        __builder.AddAttribute(23, "class", "wel-node-head");
        __builder.OpenElement(24, "span");
        __builder.AddAttribute(25, "class", "ui-glyph wel-g");
        __builder.AddContent(26, NodeGlyphs.DateTimeValue);
        __builder.CloseElement();
        __builder.AddContent(27, L["Scene_DatesNumbers"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\r\n        ");
        __builder.OpenElement(29, "span");
        __builder.AddAttribute(30, "class", "wel-format");
        __builder.OpenElement(31, "span");
        __builder.AddAttribute(32, "class", "ui-glyph wel-g-sub");
        __builder.AddContent(33, Glyph(0xE32C));
        __builder.CloseElement();
        __builder.OpenElement(34, "span");
        __builder.AddAttribute(35, "class", "wel-mono");
        // Read on every render from DateTimeOffset.Now through the shared DateTimeReadout
        // formatting, so it follows both the clock and the Formats setting.
        __builder.AddContent(36, Today);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(37, "\r\n        ");
        __builder.OpenElement(38, "span");
        __builder.AddAttribute(39, "class", "wel-format");
        __builder.OpenElement(40, "span");
        __builder.AddAttribute(41, "class", "ui-glyph wel-g-sub");
        __builder.AddContent(42, Glyph(0xE504));
        __builder.CloseElement();
        __builder.OpenElement(43, "span");
        __builder.AddAttribute(44, "class", "wel-mono");
        // A fixed sample time and, below it, a fixed sample number with two decimals, showing the
        // active formats rather than live values.
        __builder.AddContent(45, TimeOfDay(14, 5, 9));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(46, "\r\n        ");
        __builder.OpenElement(47, "span");
        __builder.AddAttribute(48, "class", "wel-format");
        __builder.OpenElement(49, "span");
        __builder.AddAttribute(50, "class", "ui-glyph wel-g-sub");
        __builder.AddContent(51, NodeGlyphs.NumericValue);
        __builder.CloseElement();
        __builder.OpenElement(52, "span");
        __builder.AddAttribute(53, "class", "wel-mono");
        __builder.AddContent(54, Number(1234.56, 2));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(55, "\r\n\r\n    ");
        __builder.OpenElement(56, "div");
        __builder.AddAttribute(57, "class", "wel-node");
        // The three lower nodes share the same last four At arguments apart from their delay, and
        // their first arguments step 4, 56, 108.
        __builder.AddAttribute(58, "style", At(4, 49, 48, 40, 300));
        __builder.OpenElement(59, "span");
        __builder.AddAttribute(60, "class", "wel-node-head");
        __builder.OpenElement(61, "span");
        __builder.AddAttribute(62, "class", "ui-glyph wel-g");
        __builder.AddContent(63, Glyph(0xE562));
        __builder.CloseElement();
        __builder.AddContent(64, SettingsText["Appearance_Section"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\r\n        ");
        __builder.OpenElement(66, "span");
        __builder.AddAttribute(67, "class", "wel-themes");
        __builder.OpenElement(68, "span");
        __builder.AddAttribute(69, "class", "wel-theme");
        // Each theme tile puts a miniature window from ThemeSample before its caption; the two
        // tiles differ only in the theme name passed in and the caption key.
        __builder.AddContent(70, ThemeSample("light"));
        __builder.OpenElement(71, "span");
        __builder.AddContent(72, SettingsText["Appearance_ThemeLight"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(73, "\r\n            ");
        __builder.OpenElement(74, "span");
        __builder.AddAttribute(75, "class", "wel-theme");
        __builder.AddContent(76, ThemeSample("dark"));
        __builder.OpenElement(77, "span");
        __builder.AddContent(78, SettingsText["Appearance_ThemeDark"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(79, "\r\n    ");
        __builder.OpenElement(80, "div");
        __builder.AddAttribute(81, "class", "wel-node");
        __builder.AddAttribute(82, "style", At(56, 49, 48, 40, 420));
        __builder.OpenElement(83, "span");
        __builder.AddAttribute(84, "class", "wel-node-head");
        __builder.OpenElement(85, "span");
        __builder.AddAttribute(86, "class", "ui-glyph wel-g");
        __builder.AddContent(87, Glyph(0xECE6));
        __builder.CloseElement();
        __builder.AddContent(88, SettingsText["Branding_Section"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(89, "\r\n        ");
        __builder.OpenElement(90, "span");
        __builder.AddAttribute(91, "class", "wel-brand-bar");
        __builder.OpenElement(92, "span");
        __builder.AddAttribute(93, "class", "wel-logo-slot");
        __builder.OpenElement(94, "span");
        __builder.AddAttribute(95, "class", "ui-glyph");
        __builder.AddContent(96, Glyph(0xEA2E));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(97, "\r\n            ");
        __builder.OpenElement(98, "span");
        __builder.AddContent(99, L["Scene_YourLogo"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(100, "\r\n        ");
        __builder.OpenElement(101, "span");
        __builder.AddAttribute(102, "class", "wel-sheet");
        __builder.OpenElement(103, "span");
        __builder.AddAttribute(104, "class", "wel-sheet-head");
        __builder.OpenElement(105, "span");
        __builder.AddAttribute(106, "class", "wel-logo-slot small");
        __builder.OpenElement(107, "span");
        __builder.AddAttribute(108, "class", "ui-glyph");
        __builder.AddContent(109, Glyph(0xEA2E));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(110, "<span class=\"wel-sheet-line wide\"></span>");
        __builder.CloseElement();
        // The sheet under the brand bar repeats the logo slot in its small form beside placeholder
        // lines, so the logo appears both in the bar and on the sheet.
        __builder.AddMarkupContent(111, "\r\n            <span class=\"wel-sheet-line\"></span>\r\n            <span class=\"wel-sheet-line short\"></span>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(112, "\r\n    ");
        __builder.OpenElement(113, "div");
        __builder.AddAttribute(114, "class", "wel-node");
        __builder.AddAttribute(115, "style", At(108, 49, 48, 40, 540));
        __builder.OpenElement(116, "span");
        __builder.AddAttribute(117, "class", "wel-node-head");
        __builder.OpenElement(118, "span");
        __builder.AddAttribute(119, "class", "ui-glyph wel-g");
        __builder.AddContent(120, Glyph(0xEA0A));
        __builder.CloseElement();
        __builder.AddContent(121, SettingsText["Backups_Section"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(122, "\r\n        ");
        // Three empty snapshot blocks, the last marked "current", added as one static markup
        // string because they carry no data.
        __builder.AddMarkupContent(123, "<span class=\"wel-snapshots\"><span class=\"wel-snap\"></span><span class=\"wel-snap\"></span><span class=\"wel-snap current\"></span></span>\r\n        ");
        __builder.OpenElement(124, "span");
        __builder.AddAttribute(125, "class", "wel-chip");
        __builder.OpenElement(126, "span");
        __builder.AddAttribute(127, "class", "ui-glyph");
        __builder.AddContent(128, Glyph(0xE0C5));
        __builder.CloseElement();
        __builder.AddContent(129, SettingsText["Backups_Restore"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(130, "\r\n        ");
        __builder.OpenElement(131, "span");
        __builder.AddAttribute(132, "class", "wel-line wel-update");
        __builder.OpenElement(133, "span");
        __builder.AddAttribute(134, "class", "ui-glyph");
        __builder.AddContent(135, Glyph(0xE0DB));
        __builder.CloseElement();
        __builder.OpenElement(136, "span");
        // The localizer indexer with an argument formats NextVersion into the headline text.
        __builder.AddContent(137, SettingsText["Updates_HeadlineReady", NextVersion]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Static because it uses only its argument. Its sequence numbers continue from the main tree,
    /// and the only per-call difference is the data-theme attribute, which is set to the name
    /// passed in.
    /// </summary>
    private static RenderFragment ThemeSample(string theme) => __builder =>
    {
        __builder.OpenElement(138, "span");
        __builder.AddAttribute(139, "class", "wel-theme-window");
        __builder.AddAttribute(140, "data-theme", theme);
        __builder.AddMarkupContent(141, "<span class=\"wel-theme-bar\"></span>\r\n            <span class=\"wel-theme-card\"></span>\r\n            <span class=\"wel-theme-card short\"></span>");
        __builder.CloseElement();
    };
}
