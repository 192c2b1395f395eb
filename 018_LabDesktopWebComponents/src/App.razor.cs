/*
 * Renders the entire HTML document for the app from C#. The html element carries the theme and
 * shell attributes. The head holds stylesheets, an inline theme script and an interactive
 * HeadOutlet. The body holds the interactive Routes component, an error bar, a reconnect dialog
 * and the page scripts. Attribute values come from injected services through the small properties
 * at the bottom, and the injected localizer supplies every visible string. Each stylesheet and
 * script URL except blazor.web.js carries AssetStamp.Value as its v query, so changing that one
 * value changes all of those URLs together.
 */
using Microsoft.AspNetCore.Components;
using Lab.Desktop.Web.Hosting;

namespace Lab.Desktop.Web.Components;

/// <summary>
/// A plain ComponentBase whose markup is written as BuildRenderTree calls, so the document's shape
/// lives in that one method and its computed values in the properties below it.
/// </summary>
public class App : ComponentBase
{
    // The root document of the Blazor Web App. Everything below it is rendered by Blazor.

    private const string AttemptCounter = "<span id=\"components-reconnect-current-attempt\">1</span>";
    /// <summary>
    /// The three counter spans are never rendered on their own. They are passed as format arguments
    /// into the localized reconnect sentences, so each translation decides where they sit. Their
    /// ids let a script find them in the page, and the digits inside are only what renders first.
    /// </summary>
    private const string MaxRetriesCounter = "<span id=\"components-reconnect-max-retries\">30</span>";
    private const string SecondsCounter = "<span id=\"components-seconds-to-next-attempt\">0</span>";

    /// <summary>
    /// The integer on each call is the frame's sequence number, which Blazor uses to match frames
    /// between renders. They are literals that rise in source order, and a new call needs its own
    /// unused literal. Every OpenElement and OpenComponent must be closed in the same nesting, or
    /// the tree is malformed.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The doctype lies outside the html element, so it can only be added as raw markup, and it
        // must be the first output for the browser to use standards mode.
        __builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");

        __builder.OpenElement(1, "html");
        __builder.AddAttribute(2, "lang", System.Globalization.CultureInfo.CurrentUICulture.Name);
        // The inline script below reads these three attributes from document.documentElement, so
        // they must stay on the html element. data-theme starts as the token derived from the
        // saved theme setting, and data-theme-seat selects which branch of the script applies.
        __builder.AddAttribute(3, "data-theme", ThemeToken);
__builder.AddAttribute(4, "data-os-theme", Marks.OsTheme);
__builder.AddAttribute(5, "data-theme-seat", ThemeSeat);
        // HostShellClass is null outside the host shell, and Blazor omits an attribute whose value
        // is null, so the element then has no class attribute at all.
        __builder.AddAttribute(6, "class", HostShellClass);
__builder.OpenElement(7, "head");
// A base href of '/' makes relative URLs resolve from the site root at any route depth.
__builder.AddMarkupContent(8, "<meta charset=\"utf-8\">\r\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\r\n    <base href=\"/\">\r\n    \r\n    ");
__builder.OpenElement(9, "link");
__builder.AddAttribute(10, "rel", "stylesheet");
// Under CSS cascade rules, a later stylesheet wins over an earlier one when selectors tie on
// specificity, so reordering these links can change which rule applies. The v query changes the
// URL without changing the file path.
__builder.AddAttribute(11, "href", "/css/base.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(12, "\r\n    ");
__builder.OpenElement(13, "link");
__builder.AddAttribute(14, "rel", "stylesheet");
__builder.AddAttribute(15, "href", "/css/shared.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(16, "\r\n    \r\n    ");
__builder.OpenElement(17, "link");
__builder.AddAttribute(18, "rel", "stylesheet");
__builder.AddAttribute(19, "href", "/css/appshell.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(20, "\r\n    ");
__builder.OpenElement(21, "link");
__builder.AddAttribute(22, "rel", "stylesheet");
__builder.AddAttribute(23, "href", "/css/connector.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(24, "\r\n    ");
__builder.OpenElement(25, "link");
__builder.AddAttribute(26, "rel", "stylesheet");
__builder.AddAttribute(27, "href", "/css/logic.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(28, "\r\n    ");
__builder.OpenElement(29, "link");
__builder.AddAttribute(30, "rel", "stylesheet");
__builder.AddAttribute(31, "href", "/css/process.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(32, "\r\n    ");
__builder.OpenElement(33, "link");
__builder.AddAttribute(34, "rel", "stylesheet");
__builder.AddAttribute(35, "href", "/css/histories.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(36, "\r\n    ");
__builder.OpenElement(37, "link");
__builder.AddAttribute(38, "rel", "stylesheet");
__builder.AddAttribute(39, "href", "/css/events.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(40, "\r\n    ");
__builder.OpenElement(41, "link");
__builder.AddAttribute(42, "rel", "stylesheet");
__builder.AddAttribute(43, "href", "/css/account.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(44, "\r\n    ");
__builder.OpenElement(45, "link");
__builder.AddAttribute(46, "rel", "stylesheet");
__builder.AddAttribute(47, "href", "/css/settings.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(48, "\r\n    ");
__builder.OpenElement(49, "link");
__builder.AddAttribute(50, "rel", "stylesheet");
__builder.AddAttribute(51, "href", "/css/agent.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(52, "\r\n    ");
__builder.OpenElement(53, "link");
__builder.AddAttribute(54, "rel", "stylesheet");
__builder.AddAttribute(55, "href", "/css/validation.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(56, "\r\n    ");
__builder.OpenElement(57, "link");
__builder.AddAttribute(58, "rel", "stylesheet");
__builder.AddAttribute(59, "href", "/css/welcome.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(60, "\r\n    ");
__builder.OpenElement(61, "link");
__builder.AddAttribute(62, "rel", "stylesheet");
__builder.AddAttribute(63, "href", "/css/home.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(64, "\r\n    ");
__builder.OpenElement(65, "link");
__builder.AddAttribute(66, "rel", "stylesheet");
__builder.AddAttribute(67, "href", "/css/dashboard.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(68, "\r\n    ");
__builder.OpenElement(69, "link");
__builder.AddAttribute(70, "rel", "stylesheet");
__builder.AddAttribute(71, "href", "/css/notfound.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(72, "\r\n    ");
__builder.OpenElement(73, "link");
__builder.AddAttribute(74, "rel", "stylesheet");
__builder.AddAttribute(75, "href", "/css/help.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(76, "\r\n    ");
__builder.OpenElement(77, "link");
__builder.AddAttribute(78, "rel", "stylesheet");
__builder.AddAttribute(79, "href", "/css/tour.css?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(80, "\r\n    \r\n    ");
// The theme script is a single raw markup block inside head, so it runs synchronously during
// parsing, before body content renders. It compares data-theme-seat with the literals 'network'
// and 'visitor', so ThemeSeatRule.SeatFor's output and those literals must agree. Example: with
// seat 'visitor', nothing stored and a server token of 'dark', data-theme becomes 'system' and the
// choice is recorded as 'system'. With no osResolved argument and no data-os-theme, it then
// settles on 'dark' or 'light' from prefers-color-scheme.
__builder.AddMarkupContent(81, @"<script>
        // Resolves the theme the served marks on the document element describe. Runs once at parse, before first
        // paint (no flash), and again after every enhanced page load (fentatiaTheme), which rewrites
        // data-theme with the served token. The server renders the station preference verbatim
        // (light|dark|system); 'system' has no CSS so it must be resolved here, against the OS
        // appearance the shell resolved for the webview, or — in a remote browser, which carries no
        // such mark — against the browser's own preference. osResolved is the appearance the shell
        // last pushed to this page, fresher than the mark a merged document carries.
        window.fentatiaSeedTheme = function (osResolved) {
            var el = document.documentElement;
            // Outside the station window a choice made in this browser is kept in it, so it is taken
            // from this browser's own storage when there is one. A network browser holding nothing
            // keeps the station's choice the server rendered; a visitor of the showcase holding
            // nothing starts on 'system', because there the server's choice speaks for nobody. Read
            // here rather than on the circuit's first render, which is after the page has painted.
            // Storage can be refused outright (a private window, blocked site data), and that browser
            // simply reads as one that has chosen nothing.
            var seat = el.getAttribute('data-theme-seat');
            if (seat === 'network' || seat === 'visitor') {
                var chosen = null;
                try { chosen = window.localStorage.getItem('fentatia-visitor-theme'); } catch (e) { }
                if (chosen === 'light' || chosen === 'dark' || chosen === 'system') {
                    el.setAttribute('data-theme', chosen);
                } else if (seat === 'visitor') {
                    el.setAttribute('data-theme', 'system');
                }
            }
            // The choice itself, kept beside the appearance it resolves to: a choice of 'system'
            // outside the station window follows this browser's scheme for as long as the page is open.
            el.setAttribute('data-theme-choice', el.getAttribute('data-theme'));
            if (el.getAttribute('data-theme') === 'system') {
                var os = (osResolved === 'light' || osResolved === 'dark')
                    ? osResolved
                    : el.getAttribute('data-os-theme');
                el.setAttribute('data-theme', (os === 'light' || os === 'dark') ? os
                    : (window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches
                        ? 'dark' : 'light'));
            }
        };
        window.fentatiaSeedTheme();
    </script>
    ");
// HeadOutlet renders head content that pages set, such as the title. Giving it InteractiveServer
// lets that content change on the circuit after the first render.
__builder.OpenComponent<Microsoft.AspNetCore.Components.Web.HeadOutlet>(82);
__builder.AddComponentRenderMode(Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer); 
__builder.CloseComponent();
__builder.CloseElement();
__builder.AddMarkupContent(83, "\r\n");
__builder.OpenElement(84, "body");
// Routes is the other interactive root, so every routed page runs over a server circuit. The
// markup around these two components is static and is not part of that circuit.
__builder.OpenComponent<Lab.Desktop.Web.Components.Routes>(85);
__builder.AddComponentRenderMode(Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer);
__builder.CloseComponent();
__builder.AddMarkupContent(86, "\r\n    \r\n    ");
// blazor-error-ui is the id Blazor's script reveals after an unhandled error, and the reload and
// dismiss class names inside it are the ones that script looks for.
__builder.OpenElement(87, "div");
__builder.AddAttribute(88, "id", "blazor-error-ui");
__builder.AddContent(89, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Circuit_ErrorNotice"]);
__builder.AddMarkupContent(90, "\r\n        ");
__builder.OpenElement(91, "a");
__builder.AddAttribute(92, "href");
__builder.AddAttribute(93, "class", "reload");
__builder.AddContent(94, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Circuit_Reload"]);
__builder.CloseElement();
__builder.AddMarkupContent(95, "\r\n        ");
__builder.OpenElement(96, "span");
__builder.AddAttribute(97, "class", "dismiss");
// A title attribute takes a string, so the LocalizedString is cast here. The content calls pass
// the LocalizedString itself, which renders its text escaped.
__builder.AddAttribute(98, "title", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Circuit_Dismiss"]);
__builder.AddMarkupContent(99, "✕");
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(100, "\r\n    \r\n    ");
__builder.OpenElement(101, "div");
// components-reconnect-modal is the id Blazor's script looks for when a page supplies its own
// reconnect display. Its four reconnect-state panels are all rendered at once and differ only by
// their reconnect-when-* class, so nothing in this method picks the one that shows.
__builder.AddAttribute(102, "id", "components-reconnect-modal");
__builder.AddAttribute(103, "role", "alert");
__builder.OpenElement(104, "div");
__builder.AddAttribute(105, "class", "reconnect-card");
// aria-hidden keeps the icon character out of what screen readers announce.
__builder.AddMarkupContent(106, "<span class=\"ui-glyph reconnect-mark\" aria-hidden=\"true\">&#xEE75;</span>\r\n\r\n            ");
__builder.OpenElement(107, "div");
__builder.AddAttribute(108, "class", "reconnect-state reconnect-when-trying");
__builder.OpenElement(109, "h2");
__builder.AddAttribute(110, "class", "reconnect-title");
__builder.AddContent(111, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_TryingTitle"]);
__builder.CloseElement();
__builder.AddMarkupContent(112, "\r\n                ");
__builder.OpenElement(113, "p");
__builder.AddAttribute(114, "class", "reconnect-body");
__builder.AddContent(115, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_TryingBody"]);
__builder.CloseElement();
__builder.AddMarkupContent(116, "\r\n                ");
__builder.OpenElement(117, "p");
__builder.AddAttribute(118, "class", "reconnect-progress");
// The formatted Reconnect_Attempt string is cast to MarkupString, so the span tags reach the page
// as elements rather than escaped text. The translated sentence around them is inserted as markup
// too, so a '<' or '&' in a translation is read as HTML.
__builder.AddContent(119, (MarkupString)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_Attempt", AttemptCounter, MaxRetriesCounter].Value);
__builder.OpenElement(120, "span");
__builder.AddAttribute(121, "class", "reconnect-countdown");
// The countdown span is present from the start but carries the hidden attribute, so only the
// attempt line shows until something removes that attribute.
__builder.AddAttribute(122, "hidden");
__builder.AddContent(123, (MarkupString)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_NextIn", SecondsCounter].Value);
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(124, "\r\n\r\n            ");
__builder.OpenElement(125, "div");
__builder.AddAttribute(126, "class", "reconnect-state reconnect-when-failed");
__builder.OpenElement(127, "h2");
__builder.AddAttribute(128, "class", "reconnect-title");
__builder.AddContent(129, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_FailedTitle"]);
__builder.CloseElement();
__builder.AddMarkupContent(130, "\r\n                ");
__builder.OpenElement(131, "p");
__builder.AddAttribute(132, "class", "reconnect-body");
__builder.AddContent(133, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_FailedBody"]);
__builder.CloseElement();
__builder.AddMarkupContent(134, "\r\n                ");
__builder.OpenElement(135, "div");
__builder.AddAttribute(136, "class", "reconnect-actions");
__builder.OpenElement(137, "button");
__builder.AddAttribute(138, "type", "button");
__builder.AddAttribute(139, "class", "ui-btn ui-btn-accent");
// No click handler is bound in this render. Each button carries only its data-reconnect-action
// value (retry, reload or resume), and the reload value and label recur in three panels.
__builder.AddAttribute(140, "data-reconnect-action", "retry");
__builder.AddContent(141, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_TryAgain"]);
__builder.CloseElement();
__builder.AddMarkupContent(142, "\r\n                    ");
__builder.OpenElement(143, "button");
__builder.AddAttribute(144, "type", "button");
__builder.AddAttribute(145, "class", "ui-btn ui-btn-default");
__builder.AddAttribute(146, "data-reconnect-action", "reload");
__builder.AddContent(147, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_ReloadScreen"]);
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(148, "\r\n\r\n            ");
__builder.OpenElement(149, "div");
__builder.AddAttribute(150, "class", "reconnect-state reconnect-when-paused");
__builder.OpenElement(151, "h2");
__builder.AddAttribute(152, "class", "reconnect-title");
__builder.AddContent(153, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_PausedTitle"]);
__builder.CloseElement();
__builder.AddMarkupContent(154, "\r\n                ");
__builder.OpenElement(155, "p");
__builder.AddAttribute(156, "class", "reconnect-body");
__builder.AddContent(157, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_PausedBody"]);
__builder.CloseElement();
__builder.AddMarkupContent(158, "\r\n                ");
__builder.OpenElement(159, "p");
// The resume-failed note is rendered alongside the paused message, with no condition here deciding
// whether it shows.
__builder.AddAttribute(160, "class", "reconnect-body reconnect-resume-note");
__builder.AddContent(161, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_ResumeFailed"]);
__builder.CloseElement();
__builder.AddMarkupContent(162, "\r\n                ");
__builder.OpenElement(163, "div");
__builder.AddAttribute(164, "class", "reconnect-actions");
__builder.OpenElement(165, "button");
__builder.AddAttribute(166, "type", "button");
__builder.AddAttribute(167, "class", "ui-btn ui-btn-accent");
__builder.AddAttribute(168, "data-reconnect-action", "resume");
__builder.AddContent(169, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_Resume"]);
__builder.CloseElement();
__builder.AddMarkupContent(170, "\r\n                    ");
__builder.OpenElement(171, "button");
__builder.AddAttribute(172, "type", "button");
__builder.AddAttribute(173, "class", "ui-btn ui-btn-default");
__builder.AddAttribute(174, "data-reconnect-action", "reload");
__builder.AddContent(175, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_ReloadScreen"]);
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(176, "\r\n\r\n            ");
__builder.OpenElement(177, "div");
// The rejected panel offers only a reload button, with no retry or resume.
__builder.AddAttribute(178, "class", "reconnect-state reconnect-when-rejected");
__builder.OpenElement(179, "h2");
__builder.AddAttribute(180, "class", "reconnect-title");
__builder.AddContent(181, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_RejectedTitle"]);
__builder.CloseElement();
__builder.AddMarkupContent(182, "\r\n                ");
__builder.OpenElement(183, "p");
__builder.AddAttribute(184, "class", "reconnect-body");
__builder.AddContent(185, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_RejectedBody"]);
__builder.CloseElement();
__builder.AddMarkupContent(186, "\r\n                ");
__builder.OpenElement(187, "div");
__builder.AddAttribute(188, "class", "reconnect-actions");
__builder.OpenElement(189, "button");
__builder.AddAttribute(190, "type", "button");
__builder.AddAttribute(191, "class", "ui-btn ui-btn-accent");
__builder.AddAttribute(192, "data-reconnect-action", "reload");
__builder.AddContent(193, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Reconnect_ReloadScreen"]);
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(194, "\r\n    \r\n    ");
// Scripts without async or defer run in document order, so each can use globals defined by those
// above it. The ECharts library precedes the two chart scripts, and the CodeMirror bundle precedes
// codeeditor.js.
__builder.OpenElement(195, "script");
__builder.AddAttribute(196, "src", "/lib/echarts.min.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(197, "\r\n    ");
__builder.OpenElement(198, "script");
__builder.AddAttribute(199, "src", "/js/fentatia-echarts.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(200, "\r\n    ");
__builder.OpenElement(201, "script");
__builder.AddAttribute(202, "src", "/js/echart-behaviors.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(203, "\r\n    ");
__builder.OpenElement(204, "script");
__builder.AddAttribute(205, "src", "/js/symbol.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(206, "\r\n    ");
__builder.OpenElement(207, "script");
__builder.AddAttribute(208, "src", "/js/editor.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(209, "\r\n    ");
__builder.OpenElement(210, "script");
__builder.AddAttribute(211, "src", "/js/scroll-spy.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(212, "\r\n    ");
__builder.OpenElement(213, "script");
__builder.AddAttribute(214, "src", "/js/clipboard.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(215, "\r\n    ");
__builder.OpenElement(216, "script");
__builder.AddAttribute(217, "src", "/js/download.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(218, "\r\n    ");
__builder.OpenElement(219, "script");
__builder.AddAttribute(220, "src", "/js/settings.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(221, "\r\n    \r\n    ");
__builder.OpenElement(222, "script");
__builder.AddAttribute(223, "src", "/js/help.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(224, "\r\n    \r\n    ");
__builder.OpenElement(225, "script");
__builder.AddAttribute(226, "src", "/js/tour.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(227, "\r\n    ");
__builder.OpenElement(228, "script");
__builder.AddAttribute(229, "src", "/js/master-detail.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(230, "\r\n    ");
__builder.OpenElement(231, "script");
__builder.AddAttribute(232, "src", "/js/assets.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(233, "\r\n    \r\n    ");
__builder.OpenElement(234, "script");
__builder.AddAttribute(235, "src", "/js/grid.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(236, "\r\n    \r\n    ");
__builder.OpenElement(237, "script");
__builder.AddAttribute(238, "src", "/js/focus.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(239, "\r\n    \r\n    ");
__builder.OpenElement(240, "script");
__builder.AddAttribute(241, "src", "/js/shell.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(242, "\r\n    \r\n    ");
__builder.OpenElement(243, "script");
__builder.AddAttribute(244, "src", "/js/device.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(245, "\r\n    \r\n    ");
__builder.OpenElement(246, "script");
__builder.AddAttribute(247, "src", "/js/popup-dismiss.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(248, "\r\n    \r\n    ");
__builder.OpenElement(249, "script");
__builder.AddAttribute(250, "src", "/js/modal.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(251, "\r\n    ");
__builder.OpenElement(252, "script");
__builder.AddAttribute(253, "src", "/js/context-menu.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(254, "\r\n    \r\n    ");
__builder.OpenElement(255, "script");
__builder.AddAttribute(256, "src", "/js/text-box.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(257, "\r\n    \r\n    ");
__builder.OpenElement(258, "script");
__builder.AddAttribute(259, "src", "/js/combo-box.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(260, "\r\n    \r\n    ");
__builder.OpenElement(261, "script");
__builder.AddAttribute(262, "src", "/js/events.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(263, "\r\n    \r\n    ");
__builder.OpenElement(264, "script");
__builder.AddAttribute(265, "src", "/lib/codemirror-bundle.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(266, "\r\n    ");
__builder.OpenElement(267, "script");
__builder.AddAttribute(268, "src", "/js/codeeditor.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
__builder.AddMarkupContent(269, "\r\n    \r\n    ");
__builder.OpenElement(270, "script");
// reconnect.js loads before blazor.web.js, so whatever it sets up at load exists before the
// framework script runs.
__builder.AddAttribute(271, "src", "/js/reconnect.js?v=" + Lab.Desktop.Web.Hosting.AssetStamp.Value);
__builder.CloseElement();
// blazor.web.js is the last element in body, so when it runs, the error bar, the reconnect dialog
// and every script above have already been parsed and executed.
__builder.AddMarkupContent(272, "\r\n    <script src=\"/_framework/blazor.web.js\"></script>");
__builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// The token is computed at render time from the saved setting. The inline script may replace
    /// it in the browser, so the server value is only the starting point.
    /// </summary>
    private string ThemeToken => Lab.Desktop.Application.Shell.StationTheme.PageTokenFor(Localization.Settings.Theme);

    /// <summary>
    /// The seat is found in two steps. KindFor combines whether the host runs as the visitor
    /// showcase with whether the client is marked as the host shell, and SeatFor turns that kind
    /// into the string the inline script tests.
    /// </summary>
    private string ThemeSeat => Lab.Desktop.Application.Shell.ThemeSeatRule.SeatFor(
        Lab.Desktop.Application.Shell.ThemeSeatRule.KindFor(Host.IsVisitorShowcase, Marks.IsHostShell));

    private string? HostShellClass => Marks.IsHostShell ? "host-shell" : null;

    /// <summary>
    /// All four services are set by property injection before the first render, which is why each
    /// is initialized with default! rather than checked for null.
    /// </summary>
    [Inject]
    private Microsoft.Extensions.Localization.IStringLocalizer<Lab.Desktop.Web.Resources.ShellStrings> L { get; set; } = default!;

    [Inject]
    private WebHostOptions Host { get; set; } = default!;

    [Inject]
    private ShellClientMarks Marks { get; set; } = default!;

    [Inject]
    private Lab.Desktop.Domain.Features.Settings.Abstractions.ILocalizationService Localization { get; set; } = default!;
}
