/*
 * Draws a welcome-screen picture of remote access: a station frame with a QR and address block, a
 * hub, and a tablet and an office PC that wires lead to. Everything in the QR block follows one
 * derived State string taken from the Reach parameter. That string chooses between a fixed
 * placeholder QR drawing, a PNG QR of the station's network URL, the address text and a status
 * badge. The same string is also appended to the address node's CSS classes. BuildRenderTree
 * writes the whole tree directly with RenderTreeBuilder, and the three device screens come from
 * static fragments of fixed SVG markup.
 */
using Lab.Desktop.Web.Components.RemoteAccess;
using Lab.Desktop.Web.Net;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.WelcomeScenes;

/// <summary>The Remote layer: the station, then three screens at once in three places.</summary>
public class RemoteAccessScene : WelcomeScene
{
    // "illustrative" shows a sample address and a placeholder QR, so the picture never
    // pretends a website is open when it is not.
    internal const string IllustrativeState = "illustrative";
    /// <summary>
    /// These state strings are appended verbatim to the address node's class list in
    /// BuildRenderTree, so changing a value also changes the CSS class that styling has to match.
    /// </summary>
    internal const string OnState = "on";
    internal const string OffState = "off";
    internal const string NoAddressState = "no-address";
    /// <summary>
    /// Used only in the illustrative state and never derived from Reach.
    /// </summary>
    private const string IllustrativeAddress = "192.168.0.5:18760";

    /// <summary>
    /// One QR generator per component instance; Png asks it for an image on every read in the on
    /// and off states.
    /// </summary>
    private readonly StationQrCode _qr = new();

    /// <summary>
    /// Null is allowed and is treated like an illustrative reach, so the scene still renders
    /// without any station data.
    /// </summary>
    [Parameter] public StationWebAddress? Reach { get; set; }

    [Inject] private IStringLocalizer<UsersStrings> UsersText { get; set; } = null!;
    /// <summary>
    /// The two RemoteAccessStrings types share a simple name but sit in different namespaces, hence
    /// the qualified names; null! only quiets nullability, since injection sets these properties
    /// before rendering.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.RemoteAccessStrings> RemoteLayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<Resources.RemoteAccessStrings> RemoteText { get; set; } = null!;

    private string State
    {
        get
        {
            var reach = Reach;
            // Checked in order: illustrative wins even when a URL is present, then a missing
            // NetworkUrl gives no-address whatever Listening says, and only after that does
            // Listening pick on or off. Example: NetworkUrl set and Listening false gives off.
            if (reach is null || reach.Illustrative)
                return IllustrativeState;
            return reach.NetworkUrl is null ? NoAddressState : reach.Listening ? OnState : OffState;
        }
    }

    /// <summary>The QR code for the station's network address; null when the scene is
    /// illustrative or the station has no network address.</summary>
    private byte[]? Png => State is OnState or OffState ? _qr.For(Reach!.NetworkUrl) : null;

    /// <summary>
    /// A fixed SVG path on a 21 by 21 grid, matching the viewBox it is drawn in; it is used only in
    /// the illustrative state and never depends on Reach.
    /// </summary>
    private string QrPath =>
        "M0 0h7v7h-7z M1 1v5h5v-5z M2 2h3v3h-3z M14 0h7v7h-7z M15 1v5h5v-5z M16 2h3v3h-3z M0 14h7v7h-7z M1 15v5h5v-5z M2 16h3v3h-3z M8 0h2v2h-2z M11 1h2v3h-2z M8 4h3v2h-3z M9 8h3v2h-3z M13 8h2v2h-2z M16 8h3v2h-3z M8 11h2v3h-2z M11 12h3v2h-3z M15 11h2v2h-2z M18 12h3v2h-3z M8 16h2v2h-2z M11 15h2v4h-2z M14 15h3v2h-3z M18 16h2v3h-2z M14 19h3v2h-3z M8 19h2v2h-2z M0 8h2v2h-2z M3 9h3v2h-3z";

    /// <summary>The address shown beside the QR: the sample one, the station's short network
    /// address, or none when there is no network address.</summary>
    private string? Address => State switch
    {
        IllustrativeState => IllustrativeAddress,
        OnState or OffState => Reach!.ShortNetworkAddress,
        _ => null
    };

    /// <summary>The badge beside the QR; none while the station is listening.</summary>
    private string? StateWord => State switch
    {
        IllustrativeState => L["Scene_WithRemoteAccessOn"],
        OffState => RemoteLayerText["Status_Off"],
        NoAddressState => RemoteLayerText["Status_NoNetwork"],
        _ => null
    };

    /// <summary>
    /// Each frame gets a literal sequence number that stays tied to its source position, which
    /// Blazor's diff uses to match frames across renders. The two QR branches take separate ranges
    /// (16–22 and 23–28) rather than sharing numbers, and 82–84 belong to the screen fragments.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "wel-art");
        // The wire end points line up with the At arguments used below: the station box ends at
        // 4+46=50, the hub spans 68 to 68+16=84, and the devices start near 104. The marker id is
        // referenced through url() in the same markup, so the two must change together.
        __builder.AddMarkupContent(2, "<svg class=\"wel-wires\" viewBox=\"0 0 160 100\" preserveAspectRatio=\"none\"><defs><marker id=\"wel-head-remote\" viewBox=\"0 0 6 6\" refX=\"5\" refY=\"3\" markerWidth=\"4\" markerHeight=\"4\" orient=\"auto\"><path class=\"wel-arrowhead\" d=\"M0,0 L6,3 L0,6 z\"></path></marker></defs>\r\n        <path class=\"wel-wire wel-flow\" d=\"M50 34 C 58 34, 60 50, 68 50\"></path>\r\n        <path class=\"wel-wire wel-flow\" d=\"M84 50 C 92 50, 94 26, 103 26\" marker-end=\"url(#wel-head-remote)\"></path>\r\n        <path class=\"wel-wire wel-flow\" d=\"M84 50 C 92 50, 94 74, 103 74\" marker-end=\"url(#wel-head-remote)\" style=\"animation-delay:-.6s\"></path></svg>\r\n\r\n    ");
        __builder.OpenElement(3, "span");
        __builder.AddAttribute(4, "class", "wel-cap");
        // The last At argument rises through the render order (0, 250, 350, 450, 550, 700), and
        // the fourth is null only for the text captions.
        __builder.AddAttribute(5, "style", Lab.Desktop.Web.Components.WelcomeScenes.WelcomeScene.At(4d, 3d, 46d, null, 0));
        __builder.AddContent(6, L["Scene_ThisStation"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\r\n    ");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "wel-device-frame wel-monitor");
        __builder.AddAttribute(10, "style", Lab.Desktop.Web.Components.WelcomeScenes.WelcomeScene.At(4d, 12d, 46d, 40d, 0));
        __builder.AddContent(11, MiniScreen());
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n    ");
        __builder.OpenElement(13, "div");
        // For example, a station with a URL that is not listening gets the classes "wel-node
        // wel-address off".
        __builder.AddAttribute(14, "class", "wel-node wel-address " + State);
        __builder.AddAttribute(15, "style", Lab.Desktop.Web.Components.WelcomeScenes.WelcomeScene.At(4d, 60d, 46d, 32d, 250));
        // The illustrative state draws the placeholder path as inline SVG. Every other state goes
        // through Png, which is null for no-address, so that state shows no QR at all.
        if (State == IllustrativeState)
        {
            __builder.OpenElement(16, "span");
            __builder.AddAttribute(17, "class", "wel-qr");
            __builder.AddAttribute(18, "data-theme", "light");
            __builder.OpenElement(19, "svg");
            __builder.AddAttribute(20, "viewBox", "0 0 21 21");
            __builder.OpenElement(21, "path");
            __builder.AddAttribute(22, "d", QrPath);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            // Read once into a local, so the same bytes serve both the null check and the data
            // URI.
            var pngData = Png;
            if (pngData is not null)
            {
                __builder.OpenElement(23, "span");
                __builder.AddAttribute(24, "class", "wel-qr");
                __builder.AddAttribute(25, "data-theme", "light");
                __builder.OpenElement(26, "img");
                // The PNG is embedded inline as a base64 data URI rather than fetched from a
                // separate URL.
                __builder.AddAttribute(27, "src", "data:image/png;base64," + System.Convert.ToBase64String(pngData));
                // The single-argument overload adds alt with no text value.
                __builder.AddAttribute(28, "alt");
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        // The text block renders in every state; only its address line and badge are optional.
        __builder.OpenElement(29, "span");
        __builder.AddAttribute(30, "class", "wel-address-text");
        __builder.OpenElement(31, "span");
        __builder.AddAttribute(32, "class", "wel-sub");
        __builder.AddContent(33, RemoteText["Remote_OpenElsewhereTitle"]);
        __builder.CloseElement();
        // The resulting combinations are: on shows the address and no badge; off shows the address
        // and the off badge; no-address shows only the no-network badge; illustrative shows the
        // sample address with the remote-access-on badge.
        string? address = Address;
        if (address is not null)
        {
            __builder.OpenElement(34, "span");
            __builder.AddAttribute(35, "class", "wel-mono wel-addr");
            __builder.AddContent(36, address);
            __builder.CloseElement();
        }
        string? stateWord = StateWord;
        if (stateWord is not null)
        {
            __builder.OpenElement(37, "span");
            __builder.AddAttribute(38, "class", "wel-badge");
            __builder.AddContent(39, stateWord);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\r\n\r\n    ");
        __builder.OpenElement(41, "div");
        __builder.AddAttribute(42, "class", "wel-hub-dot");
        // Sits between the wire ends at x 68 and 84 in the wire drawing above.
        __builder.AddAttribute(43, "style", Lab.Desktop.Web.Components.WelcomeScenes.WelcomeScene.At(68d, 42d, 16d, 16d, 350));
        __builder.OpenElement(44, "span");
        __builder.AddAttribute(45, "class", "ui-glyph");
        __builder.AddContent(46, Lab.Desktop.Web.Components.WelcomeScenes.WelcomeScene.Glyph(62821));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\r\n    ");
        __builder.OpenElement(48, "span");
        __builder.AddAttribute(49, "class", "wel-cap wel-cap-center wel-cap-wrap");
        __builder.AddAttribute(50, "style", Lab.Desktop.Web.Components.WelcomeScenes.WelcomeScene.At(52d, 62d, 36d, null, 450));
        __builder.AddContent(51, L["Scene_SameScreens"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(52, "\r\n\r\n    ");
        __builder.OpenElement(53, "div");
        __builder.AddAttribute(54, "class", "wel-device-frame wel-tablet");
        __builder.AddAttribute(55, "style", Lab.Desktop.Web.Components.WelcomeScenes.WelcomeScene.At(104d, 6d, 44d, 40d, 550));
        __builder.AddContent(56, RecipeScreen());
        __builder.AddMarkupContent(57, "\r\n        ");
        __builder.OpenElement(58, "span");
        __builder.AddAttribute(59, "class", "wel-device-label");
        __builder.OpenElement(60, "span");
        __builder.AddAttribute(61, "class", "ui-glyph");
        __builder.AddContent(62, Lab.Desktop.Web.Components.WelcomeScenes.WelcomeScene.Glyph(62013));
        __builder.CloseElement();
        __builder.AddContent(63, L["Scene_Tablet"]);
        __builder.OpenElement(64, "span");
        __builder.AddAttribute(65, "class", "wel-badge");
        // The indexer with an argument formats Device_SignsInAs with the role name, and that name
        // is itself looked up through the users localizer.
        __builder.AddContent(66, RemoteText["Device_SignsInAs", UsersText["Role_FactoryOperatorName"]]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(67, "\r\n    ");
        __builder.OpenElement(68, "div");
        __builder.AddAttribute(69, "class", "wel-device-frame wel-laptop");
        __builder.AddAttribute(70, "style", Lab.Desktop.Web.Components.WelcomeScenes.WelcomeScene.At(104d, 56d, 48d, 34d, 700));
        __builder.AddContent(71, TrendScreen());
        __builder.AddMarkupContent(72, "\r\n        ");
        __builder.OpenElement(73, "span");
        __builder.AddAttribute(74, "class", "wel-device-label");
        __builder.OpenElement(75, "span");
        __builder.AddAttribute(76, "class", "ui-glyph");
        __builder.AddContent(77, Lab.Desktop.Web.Components.WelcomeScenes.WelcomeScene.Glyph(60063));
        __builder.CloseElement();
        __builder.AddContent(78, L["Scene_OfficePc"]);
        __builder.OpenElement(79, "span");
        __builder.AddAttribute(80, "class", "wel-badge");
        // Same pattern as the tablet label, with the viewer role in place of the operator role.
        __builder.AddContent(81, RemoteText["Device_SignsInAs", UsersText["Role_FactoryViewerName"]]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Static and parameterless, so it holds only fixed markup; it uses sequence 82, which no frame
    /// in BuildRenderTree uses.
    /// </summary>
    private static RenderFragment MiniScreen() => __builder2 =>
    {
        __builder2.AddMarkupContent(82, "<span class=\"wel-mini\"><svg viewBox=\"0 0 120 70\"><rect class=\"wel-mini-card\" x=\"4\" y=\"4\" width=\"50\" height=\"34\" rx=\"3\"></rect>\r\n                <path class=\"wel-mini-gauge\" d=\"M14 32 A15 15 0 0 1 44 32\"></path>\r\n                <path class=\"wel-mini-gauge-value\" d=\"M14 32 A15 15 0 0 1 38 20\"></path>\r\n                <rect class=\"wel-mini-card\" x=\"60\" y=\"4\" width=\"56\" height=\"16\" rx=\"3\"></rect>\r\n                <rect class=\"wel-mini-bar\" x=\"66\" y=\"10\" width=\"30\" height=\"4\" rx=\"2\"></rect>\r\n                <rect class=\"wel-mini-card\" x=\"60\" y=\"22\" width=\"56\" height=\"16\" rx=\"3\"></rect>\r\n                <circle class=\"wel-mini-led\" cx=\"68\" cy=\"30\" r=\"3\"></circle>\r\n                <rect class=\"wel-mini-card\" x=\"4\" y=\"42\" width=\"112\" height=\"24\" rx=\"3\"></rect>\r\n                <path class=\"wel-mini-trend\" d=\"M8 60 C 20 52, 30 58, 42 50 S 64 46, 76 52 S 100 44, 112 46\"></path></svg></span>");
    };

    /// <summary>
    /// A fixed list drawing in the same 120 by 70 viewBox as the other screens, where one row
    /// carries wel-mini-current and different marker classes so styling can set it apart.
    /// </summary>
    private static RenderFragment RecipeScreen() => __builder2 =>
    {
        __builder2.AddMarkupContent(83, "<span class=\"wel-mini\"><svg viewBox=\"0 0 120 70\"><rect class=\"wel-mini-card\" x=\"4\" y=\"4\" width=\"112\" height=\"11\" rx=\"3\"></rect>\r\n                <rect class=\"wel-mini-bar\" x=\"9\" y=\"8\" width=\"38\" height=\"3\" rx=\"1.5\"></rect>\r\n                <circle class=\"wel-mini-led\" cx=\"109\" cy=\"9.5\" r=\"2.6\"></circle>\r\n                <rect class=\"wel-mini-card\" x=\"4\" y=\"18\" width=\"112\" height=\"9\" rx=\"2\"></rect>\r\n                <circle class=\"wel-mini-led\" cx=\"11\" cy=\"22.5\" r=\"2.4\"></circle>\r\n                <rect class=\"wel-mini-line\" x=\"18\" y=\"21\" width=\"54\" height=\"3\" rx=\"1.5\"></rect>\r\n                <rect class=\"wel-mini-card\" x=\"4\" y=\"29\" width=\"112\" height=\"9\" rx=\"2\"></rect>\r\n                <circle class=\"wel-mini-led\" cx=\"11\" cy=\"33.5\" r=\"2.4\"></circle>\r\n                <rect class=\"wel-mini-line\" x=\"18\" y=\"32\" width=\"40\" height=\"3\" rx=\"1.5\"></rect>\r\n                <rect class=\"wel-mini-card wel-mini-current\" x=\"4\" y=\"40\" width=\"112\" height=\"9\" rx=\"2\"></rect>\r\n                <circle class=\"wel-mini-ring\" cx=\"11\" cy=\"44.5\" r=\"2.4\"></circle>\r\n                <rect class=\"wel-mini-bar\" x=\"18\" y=\"43\" width=\"62\" height=\"3\" rx=\"1.5\"></rect>\r\n                <rect class=\"wel-mini-card\" x=\"4\" y=\"51\" width=\"112\" height=\"9\" rx=\"2\"></rect>\r\n                <circle class=\"wel-mini-pending\" cx=\"11\" cy=\"55.5\" r=\"2.4\"></circle>\r\n                <rect class=\"wel-mini-line\" x=\"18\" y=\"54\" width=\"46\" height=\"3\" rx=\"1.5\"></rect>\r\n                <rect class=\"wel-mini-line\" x=\"4\" y=\"63\" width=\"112\" height=\"3\" rx=\"1.5\"></rect>\r\n                <rect class=\"wel-mini-bar\" x=\"4\" y=\"63\" width=\"70\" height=\"3\" rx=\"1.5\"></rect></svg></span>");
    };

    /// <summary>
    /// Three small cards above a gridded chart with two trend lines; the extra class on the second
    /// line lets styling tell the two lines apart.
    /// </summary>
    private static RenderFragment TrendScreen() => __builder2 =>
    {
        __builder2.AddMarkupContent(84, "<span class=\"wel-mini\"><svg viewBox=\"0 0 120 70\"><rect class=\"wel-mini-card\" x=\"4\" y=\"4\" width=\"35\" height=\"13\" rx=\"3\"></rect>\r\n                <rect class=\"wel-mini-bar\" x=\"9\" y=\"9\" width=\"18\" height=\"3\" rx=\"1.5\"></rect>\r\n                <rect class=\"wel-mini-card\" x=\"42.5\" y=\"4\" width=\"35\" height=\"13\" rx=\"3\"></rect>\r\n                <rect class=\"wel-mini-bar\" x=\"47.5\" y=\"9\" width=\"22\" height=\"3\" rx=\"1.5\"></rect>\r\n                <rect class=\"wel-mini-card\" x=\"81\" y=\"4\" width=\"35\" height=\"13\" rx=\"3\"></rect>\r\n                <rect class=\"wel-mini-bar\" x=\"86\" y=\"9\" width=\"14\" height=\"3\" rx=\"1.5\"></rect>\r\n                <rect class=\"wel-mini-card\" x=\"4\" y=\"20\" width=\"112\" height=\"46\" rx=\"3\"></rect>\r\n                <path class=\"wel-mini-grid\" d=\"M10 32 H110 M10 44 H110 M10 56 H110\"></path>\r\n                <path class=\"wel-mini-trend\" d=\"M10 52 C 22 40, 30 48, 42 38 S 64 30, 76 36 S 98 26, 110 28\"></path>\r\n                <path class=\"wel-mini-trend wel-mini-trend-second\" d=\"M10 58 C 24 56, 34 50, 46 52 S 70 46, 82 48 S 100 42, 110 44\"></path></svg></span>");
    };
}
