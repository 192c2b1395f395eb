/*
 * Draws the users welcome scene as three fixed nodes: a role matrix, a list of people with their
 * roles, and a PIN sign-in card with a keypad. The matrix header takes one column per entry in
 * Areas, and Role draws one row per call with one switch per flag in its grants array, so the flag
 * order must follow Areas. Person draws each entry in the people list. All names, roles and grants
 * are fixed samples; only the localized captions vary.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.WelcomeScenes;

/// <summary>
/// "Who gets to touch what": the role matrix over the four surface grants, people under those
/// roles, and the pin sign-in.
/// </summary>
public class UsersScene : WelcomeScene
{
    [Inject]
    private IStringLocalizer<UsersStrings> UsersText { get; set; } = null!;

    /// <summary>
    /// The ShellStrings resource provides the "Rail_" captions, so the matrix columns use the same
    /// words as the shell rail.
    /// </summary>
    [Inject]
    private IStringLocalizer<ShellStrings> RailText { get; set; } = null!;

    /// <summary>
    /// Sample names for the people list and the sign-in card; the first one is reused on the card.
    /// </summary>
    private static readonly string[] People = ["Ana", "Bruno", "Carla"];

    /// <summary>
    /// The four surface grants with the glyphs and rail captions the matrix header shows them by.
    /// </summary>
    private static readonly (string Glyph, string LocKey)[] Areas =
    [
        (NodeGlyphs.Connector, "Rail_Connector"),
        (NodeGlyphs.Logic, "Rail_Logic"),
        (NodeGlyphs.Process, "Rail_Process"),
        (NodeGlyphs.Screen, "Rail_View"),
    ];

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "wel-art");

        // Every element keeps a fixed sequence number for its source position; calls made inside
        // loops reuse the same numbers on each pass.
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "wel-node wel-matrix");
        __builder.AddAttribute(4, "style", At(4, 15, 94, 40, 0));
        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "wel-node-head");
        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "class", "ui-glyph wel-g");
        __builder.AddContent(9, Glyph(0xF003));
        __builder.CloseElement();
        __builder.AddContent(10, UsersText["Node_Roles"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n        ");
        __builder.OpenElement(12, "span");
        __builder.AddAttribute(13, "class", "wel-matrix-row wel-matrix-head");
        // An empty first cell in the header row lines the area columns up above the switch cells,
        // because each role row starts with its name cell.
        __builder.AddMarkupContent(14, "<span></span>");

        // The header shows one column for each Areas entry, in array order.
        foreach (var area in Areas)
        {
            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "wel-matrix-area");
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "ui-glyph");
            __builder.AddContent(19, area.Glyph);
            __builder.CloseElement();
            __builder.OpenElement(20, "span");
            __builder.AddContent(21, RailText[area.LocKey]);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\r\n        ");
        // Each flag lines up with an Areas entry in order; for example, the operator's [false,
        // false, true, true] turns on only the Process and View switches. The rows stagger at 200,
        // 350 and 500.
        __builder.AddContent(23, Role(UsersText["Role_FactoryAdminName"], [true, true, true, true], 200));
        __builder.AddMarkupContent(24, "\r\n        ");
        __builder.AddContent(25, Role(UsersText["Role_FactoryOperatorName"], [false, false, true, true], 350));
        __builder.AddMarkupContent(26, "\r\n        ");
        __builder.AddContent(27, Role(UsersText["Role_FactoryAnonymousName"], [false, false, false, true], 500));
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\r\n\r\n    ");
        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "wel-node");
        __builder.AddAttribute(31, "style", At(4, 61, 94, 18, 600));
        __builder.OpenElement(32, "span");
        __builder.AddAttribute(33, "class", "wel-node-head");
        __builder.OpenElement(34, "span");
        __builder.AddAttribute(35, "class", "ui-glyph wel-g");
        __builder.AddContent(36, NodeGlyphs.Users);
        __builder.CloseElement();
        __builder.AddContent(37, UsersText["Node_Users"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(38, "\r\n        ");
        __builder.OpenElement(39, "span");
        __builder.AddAttribute(40, "class", "wel-people");
        // Each person's role caption is looked up again from the users strings, so it matches the
        // row labels in the matrix.
        __builder.AddContent(41, Person(People[0], UsersText["Role_FactoryOperatorName"]));
        __builder.AddMarkupContent(42, "\r\n            ");
        __builder.AddContent(43, Person(People[1], UsersText["Role_FactoryAdminName"]));
        __builder.AddMarkupContent(44, "\r\n            ");
        __builder.AddContent(45, Person(People[2], UsersText["Role_FactoryOperatorName"]));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(46, "\r\n\r\n    ");
        __builder.OpenElement(47, "div");
        __builder.AddAttribute(48, "class", "wel-node wel-signin");
        __builder.AddAttribute(49, "style", At(104, 15, 52, 64, 300));
        __builder.OpenElement(50, "span");
        __builder.AddAttribute(51, "class", "wel-avatar");
        // The avatar shows the first character of the first sample name, added as a char.
        __builder.AddContent(52, People[0][0]);
        __builder.CloseElement();
        __builder.AddMarkupContent(53, "\r\n        ");
        __builder.OpenElement(54, "strong");
        __builder.AddAttribute(55, "class", "wel-signin-name");
        __builder.AddContent(56, People[0]);
        __builder.CloseElement();
        __builder.AddMarkupContent(57, "\r\n        ");
        __builder.OpenElement(58, "span");
        __builder.AddAttribute(59, "class", "wel-badge");
        __builder.AddContent(60, UsersText["Role_FactoryOperatorName"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(61, "\r\n        ");
        __builder.OpenElement(62, "span");
        __builder.AddAttribute(63, "class", "wel-sub");
        __builder.AddContent(64, L["Scene_SignInWithPin"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\r\n        ");
        __builder.OpenElement(66, "span");
        __builder.AddAttribute(67, "class", "wel-pin");
        // Four empty PIN dots, with the same sequence number on each pass.
        for (int i = 0; i < 4; i++)
        {
            __builder.AddMarkupContent(68, "<span class=\"wel-pin-dot\"></span>");
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(69, "\r\n        ");
        __builder.OpenElement(70, "span");
        __builder.AddAttribute(71, "class", "wel-keypad");
        // Keys 1 through 9 only; the loop value is added as content, so each key shows its digit.
        for (int j = 1; j <= 9; j++)
        {
            __builder.OpenElement(72, "span");
            __builder.AddAttribute(73, "class", "wel-key");
            __builder.AddContent(74, j);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(75, "\r\n        ");
        __builder.OpenElement(76, "span");
        __builder.AddAttribute(77, "class", "wel-line wel-sub");
        __builder.OpenElement(78, "span");
        __builder.AddAttribute(79, "class", "ui-glyph wel-g-sub");
        __builder.AddContent(80, Glyph(0xEB82));
        __builder.CloseElement();
        __builder.AddContent(81, L["Scene_KeptHere"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Draws a name cell followed by one switch per flag in grants, which needs four flags to fill
    /// the four header columns.
    /// </summary>
    private RenderFragment Role(string name, bool[] grants, int delay) => __builder =>
    {
        __builder.OpenElement(82, "span");
        __builder.AddAttribute(83, "class", "wel-matrix-row");
        __builder.AddAttribute(84, "style", Delay(delay));
        __builder.OpenElement(85, "span");
        __builder.AddAttribute(86, "class", "wel-matrix-role");
        __builder.AddContent(87, name);
        __builder.CloseElement();
        foreach (var granted in grants)
        {
            __builder.OpenElement(88, "span");
            __builder.AddAttribute(89, "class", "wel-matrix-cell");
            __builder.OpenElement(90, "span");
            // As in the language chips, null adds nothing, so a granted cell gets "wel-switch on"
            // and a denied one gets "wel-switch ".
            __builder.AddAttribute(91, "class", "wel-switch " + (granted ? "on" : null));
            __builder.AddMarkupContent(92, "<span></span>");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// Static and stateless. The name must be non-empty, because the small avatar takes its first
    /// character.
    /// </summary>
    private static RenderFragment Person(string name, string role) => __builder =>
    {
        __builder.OpenElement(93, "span");
        __builder.AddAttribute(94, "class", "wel-person");
        __builder.OpenElement(95, "span");
        __builder.AddAttribute(96, "class", "wel-avatar small");
        __builder.AddContent(97, name[0]);
        __builder.CloseElement();
        __builder.AddMarkupContent(98, "\r\n            ");
        __builder.OpenElement(99, "span");
        __builder.AddAttribute(100, "class", "wel-person-text");
        __builder.OpenElement(101, "strong");
        __builder.AddContent(102, name);
        __builder.CloseElement();
        __builder.OpenElement(103, "span");
        __builder.AddAttribute(104, "class", "wel-sub");
        __builder.AddContent(105, role);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    };
}
