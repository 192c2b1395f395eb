/*
 * Renders the detail view of one local role as a Blazor component, building its render tree by
 * hand instead of from markup. OnParametersSet creates a LocalRoleEditorState the first time it
 * sees each role object. BuildRenderTree draws a header, then a read-only surface around two
 * editor cards (identity and permissions), and then either a walkup card or a holders card. Every
 * name, description or switch change goes straight to LocalUsers.SaveRoleAsync, and each outcome
 * is reported to the injected action feed. A switch flips the local editor state before the save
 * is awaited, and if the save throws, the state is rebuilt from the Role parameter.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
/// Detail panel for one local role: its name and description, the reach its permissions give,
/// one switch per permission grouped by area, and who holds it — or, for a walkup posture, where
/// it is in force. Every change is saved as soon as it is made.
/// </summary>
public class RoleDetailPanel : ComponentBase
{
    /// <summary>
    /// Glyph strings are built once from fixed code points and shared by every instance; they are
    /// passed as-is to the header and to Icon components.
    /// </summary>
    private static readonly string PersonGlyph = char.ConvertFromUtf32(0xED85);
    private static readonly string RoleGlyph = char.ConvertFromUtf32(0xEA81);
    private static readonly string WalkupGlyph = char.ConvertFromUtf32(0xEDFB);

    /// <summary>The role row in view.</summary>
    [Parameter, EditorRequired] public LocalRole Role { get; set; } = default!;

    /// <summary>The walkup posture this row was built from; null for an ordinary role.</summary>
    [Parameter] public StationPosture? Posture { get; set; }


    /// <summary>Locks the name, the description and every switch.</summary>
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>Why the panel is locked, shown by the read-only surface.</summary>
    [Parameter] public string? ReadOnlyReason { get; set; }

    /// <summary>
    /// A walkup row (Posture set) wears the walkup glyph; every other row, admin included, wears
    /// the role glyph.
    /// </summary>
    private string HeadGlyph => Posture is not null ? WalkupGlyph : RoleGlyph;
    /// <summary>
    /// The posture's detail takes priority, then the shown description, then a generic localized
    /// line. For example, an ordinary role with a description of "   " falls through to Role_Sub,
    /// because IsNullOrWhiteSpace treats whitespace as empty.
    /// </summary>
    private string HeadSub => Posture?.Detail ?? (string.IsNullOrWhiteSpace(RoleDescription) ? L["Role_Sub"].Value : RoleDescription!);

    /// <summary>
    /// Drives both the header badge and the permissions lead text.
    /// </summary>
    private bool IsAdmin => Role.Kind == LocalRoleKind.Admin;

    /// <summary>Shown name — localized for the built-ins, the stored name otherwise.</summary>
    private string RoleName => FactoryRoleText.NameOf(Role, L);
    /// <summary>Shown description — the factory line for the built-ins, the stored description otherwise.</summary>
    private string? RoleDescription => FactoryRoleText.DescriptionOf(Role, L);

    /// <summary>The editing state, built once per role; a different role object gets a fresh one.</summary>
    private LocalRoleEditorState _grid = default!;
    /// <summary>
    /// Holds the exact Role instance that _grid was built from, so OnParametersSet can tell a new
    /// role object from the same one passed in again.
    /// </summary>
    private LocalRole? _builtFrom;
    /// <summary>
    /// Blazor calls this before each render that follows new parameters. Rebuilding only on a new
    /// object keeps switch flips already made in _grid when the parent re-renders with the same
    /// Role.
    /// </summary>
    protected override void OnParametersSet()
    {
        // The check is by reference, not by Id. A reloaded row with the same Id but a new object
        // still gets a fresh editor state, which drops any local flips.
        if (ReferenceEquals(_builtFrom, Role)) return;
        _builtFrom = Role;
        // The editor is seeded from the role's stored state, with L passed in for its group and
        // item text.
        _grid = LocalRoleEditorState.ForExisting(Role, L);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Copied to a local so that the lambdas below capture the state as it is at this render,
        // not the field, which ToggleAsync may replace.
        var vm = _grid;
        // Skips the header and editor while no editor state exists yet; the walkup or holders card
        // below still renders.
        if (vm is not null)
        {
            // Sequence numbers are fixed per source position and must not be renumbered by
            // position at run time, since Blazor's diff matches frames by these numbers.
            builder.OpenComponent<PanelHeader>(0);
            builder.AddComponentParameter(1, "Glyph", HeadGlyph);
            builder.AddComponentParameter(2, "Title", RoleName);
            builder.AddComponentParameter(3, "Sub", HeadSub);
            builder.AddComponentParameter(4, "Pills", (RenderFragment)RenderPills);
            builder.CloseComponent();

            // The whole editor renders inside this surface, which receives the lock flag and its
            // reason; the holders and walkup cards below sit outside it.
            builder.OpenComponent<EngineeringReadOnlySurface>(5);
            builder.AddComponentParameter(6, "Locked", ReadOnly);
            builder.AddComponentParameter(7, "Reason", ReadOnlyReason);
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(inner => RenderEditor(inner, vm)));
            builder.CloseComponent();
        }

        // The two branches use different sequence numbers (9 and 11), so moving between a walkup
        // row and an ordinary row replaces the card instead of patching it.
        if (Posture is not null)
        {
            builder.OpenComponent<Card>(9);
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)RenderInForceFor);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<Card>(11);
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)RenderHeldBy);
            builder.CloseComponent();
        }
    }

    /// <summary>The header's badge: full access for the admin role, the posture's label for a walkup row.</summary>
    private void RenderPills(RenderTreeBuilder builder)
    {
        // Admin takes precedence over a posture label. An ordinary non-admin role with no posture
        // has a null pill, and the method returns without adding any markup.
        var pill = IsAdmin ? L["Badge_FullAccessLocked"].Value : Posture?.Label;
        if (pill is null) return;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "acct-badge acct-badge-outline");
        builder.AddContent(2, pill);
        builder.CloseElement();
    }

    /// <summary>
    /// Splits the editor into two cards, identity first, then permissions, both reading the same
    /// editor state passed down from BuildRenderTree.
    /// </summary>
    private void RenderEditor(RenderTreeBuilder builder, LocalRoleEditorState vm)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(inner => RenderIdentity(inner, vm)));
        builder.CloseComponent();

        builder.OpenComponent<Card>(2);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(inner => RenderPermissions(inner, vm)));
        builder.CloseComponent();
    }

    /// <summary>Name, description and the reach summary with its strip.</summary>
    private void RenderIdentity(RenderTreeBuilder builder, LocalRoleEditorState vm)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-field-stack acct-detail-field");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "input-label");
        builder.AddContent(4, L["Role_Name"].Value);
        builder.CloseElement();
        builder.OpenComponent<TextField>(5);
        // The field shows the display name, which is localized for built-in roles, so
        // CommitNameAsync compares against that same string to detect a real change.
        builder.AddComponentParameter(6, "Value", RoleName);
        // Edits reach the service only through CommitNameAsync, which does its own guard checks
        // before saving.
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, new Func<string, Task>(CommitNameAsync)));
        builder.AddComponentParameter(8, "CommitOnBlur", true);
        builder.AddComponentParameter(9, "AriaLabel", L["Role_Name"].Value);
        // Disabled when the editor forbids renaming or the whole panel is locked; either one alone
        // is enough.
        builder.AddComponentParameter(10, "Disabled", !vm.CanEditName || ReadOnly);
        builder.AddComponentParameter(11, "MaxLength", (int?)60);
        builder.CloseComponent();
        // The note renders under the name field only when the editor supplies one.
        var note = vm.FixedRoleNote;
        if (note is not null)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "field-description");
            builder.AddContent(14, note);
            builder.CloseElement();
        }
        builder.CloseElement();

        // When the editor hides the description, the whole block is left out, including its label
        // and hint.
        if (vm.ShowDescription)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "ui-field-stack acct-detail-field");
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "input-label");
            builder.AddContent(19, L["Role_Description"].Value);
            builder.CloseElement();
            builder.OpenComponent<TextField>(20);
            builder.AddComponentParameter(21, "Value", RoleDescription);
            builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, new Func<string, Task>(CommitDescriptionAsync)));
            builder.AddComponentParameter(23, "CommitOnBlur", true);
            builder.AddComponentParameter(24, "AriaLabel", L["Role_Description"].Value);
            builder.AddComponentParameter(25, "Disabled", !vm.CanEditDescription || ReadOnly);
            builder.AddComponentParameter(26, "MaxLength", (int?)200);
            builder.AddComponentParameter(27, "Placeholder", L["Role_DescriptionPlaceholder"].Value);
            builder.CloseComponent();
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "field-description");
            builder.AddContent(30, L["Role_DescriptionHint"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Reach is recomputed from the editor's current mask on every render, so the summary and
        // strip follow each switch flip right away, before or without a successful save.
        var reach = DraftReach(vm);
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "acct-detail-reach");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "acct-role-mast-read");
        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "acct-role-mast-num");
        builder.AddContent(37, StationReach.SummaryOf(reach, L));
        builder.CloseElement();
        builder.OpenElement(38, "span");
        builder.AddAttribute(39, "class", "field-description");
        builder.AddContent(40, L["Role_FollowsTheSwitches"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<ReachStrip>(41);
        builder.AddComponentParameter(42, "Reach", reach);
        builder.AddComponentParameter(43, "Labeled", true);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>The permission groups, one switch per permission.</summary>
    private void RenderPermissions(RenderTreeBuilder builder, LocalRoleEditorState vm)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eyebrow acct-card-eyebrow");
        builder.AddContent(2, L["Role_PermissionsEyebrow"].Value);
        builder.CloseElement();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "field-description");
        builder.AddContent(5, PermissionsLead);
        builder.CloseElement();

        // Groups and items are emitted without keys, so the same sequence numbers repeat on each
        // pass and the diff matches them by order.
        foreach (var group in vm.Groups)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "acct-perm-group");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "acct-perm-head");
            builder.OpenComponent<Icon>(10);
            builder.AddComponentParameter(11, "Glyph", GroupGlyph(group.Key));
            builder.AddComponentParameter(12, "Size", 18);
            builder.AddComponentParameter(13, "Class", "acct-perm-glyph");
            builder.CloseComponent();
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "field-label acct-perm-name");
            builder.AddContent(16, group.Name);
            builder.CloseElement();
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "field-description acct-perm-count");
            builder.AddContent(19, GroupCount(group));
            builder.CloseElement();
            builder.CloseElement();

            foreach (var item in group.Items)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "ui-setting-row");
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "ui-setting-row-text");
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "field-label");
                builder.AddContent(26, item.Label);
                builder.CloseElement();
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "field-description");
                builder.AddContent(29, item.Description);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "ui-setting-row-control");
                // The required or admin-only note appears only when the editor itself is editable.
                // An item that is locked and on reads as required; one that is locked and off
                // reads as admin-only.
                if (!vm.IsReadOnly && item.IsLocked)
                {
                    builder.OpenElement(32, "span");
                    builder.AddAttribute(33, "class", "acct-perm-req");
                    builder.AddContent(34, item.IsOn ? L["Role_SwitchRequired"].Value : L["Role_SwitchAdminOnly"].Value);
                    builder.CloseElement();
                }
                builder.OpenComponent<Switch>(35);
                builder.AddComponentParameter(36, "Value", item.IsOn);
                // A locked item stays disabled even when the panel is not read-only.
                builder.AddComponentParameter(37, "Disabled", item.IsLocked || ReadOnly);
                builder.AddComponentParameter(38, "AriaLabel", item.Label);
                // Each lambda captures its own loop item, because a foreach variable is a fresh
                // variable on each pass, so every switch toggles the permission on its own row.
                builder.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<bool>(this, new Func<bool, Task>(v => ToggleAsync(item, v))));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }

    /// <summary>For a walkup row: where the role is in force.</summary>
    private void RenderInForceFor(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eyebrow acct-card-eyebrow");
        builder.AddContent(2, L["Role_InForceForEyebrow"].Value);
        builder.CloseElement();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "field-description");
        builder.AddContent(5, L["Role_InForceForBody"].Value);
        builder.CloseElement();
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "field-description acct-detail-note");
        builder.AddContent(8, L["Role_InForceForNote"].Value);
        builder.CloseElement();
    }

    /// <summary>For any other row: the accounts that hold the role.</summary>
    private void RenderHeldBy(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eyebrow acct-card-eyebrow");
        builder.AddContent(2, L["Role_HeldByEyebrow"].Value);
        builder.CloseElement();

        // An empty Holders list shows a single "nobody" line and returns early, so neither the
        // list nor the trailing note is drawn.
        if (Holders.Count == 0)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "field-description");
            builder.AddContent(5, L["Role_HeldByNobody"].Value);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "acct-list acct-detail-list");
        // Each holder name becomes one plain row with the person glyph as its avatar.
        foreach (var holder in Holders)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "acct-row acct-row-plain");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "acct-avatar acct-avatar-sm");
            builder.OpenComponent<Icon>(12);
            builder.AddComponentParameter(13, "Glyph", PersonGlyph);
            builder.AddComponentParameter(14, "Size", 21);
            builder.AddComponentParameter(15, "Class", "acct-avatar-glyph");
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "acct-row-main");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "field-label");
            builder.AddContent(20, holder);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "field-description acct-detail-note");
        builder.AddContent(23, L["Role_HeldByNote"].Value);
        builder.CloseElement();
    }

    /// <summary>
    /// Precedence is admin first, then walkup posture, then custom, so an admin role that also has
    /// a posture still gets the admin lead.
    /// </summary>
    private string PermissionsLead => IsAdmin ? L["Role_AdminLead"]
        : Posture is not null ? L["Role_AnonymousLead"]
        : L["Role_CustomLead"];

    /// <summary>Reach of the editor's current bits — what the strip reads while the switches are being toggled.</summary>
    private IReadOnlyList<AreaReach> DraftReach(LocalRoleEditorState vm) => StationReach.Of(vm.CurrentMask(), L);

    /// <summary>A group header wears its area's nav-rail mark; unknown keys fall back to the settings mark.</summary>
    private static string GroupGlyph(string groupKey) => groupKey switch
    {
        "Dashboard" => NodeGlyphs.Home,
        "Connector" => NodeGlyphs.Connector,
        "Process" => NodeGlyphs.Process,
        "Histories" => NodeGlyphs.Histories,
        "Logic" => NodeGlyphs.Logic,
        "Validation" => NodeGlyphs.Validation,
        _ => NodeGlyphs.Settings,
    };

    /// <summary>How many of the group's switches are on, out of how many.</summary>
    private string GroupCount(PermissionToggleGroup group) =>
        L["Role_GroupCount", group.Items.Count(i => i.IsOn), group.Items.Count];

    /// <summary>
    /// Renames the role on blur. It sends the editor's current mask and the stored description
    /// along with the new name, so the save carries the whole role.
    /// </summary>
    private async Task CommitNameAsync(string value)
    {
        // The property pattern also fails when _grid is null. Only the comparison trims: "Ops "
        // against a shown name "Ops" is treated as no change, but any value that passes is sent
        // untrimmed.
        if (ReadOnly || _grid is not { CanEditName: true } || string.Equals(value.Trim(), RoleName, StringComparison.Ordinal)) return;
        try
        {
            // Only the feed uses the saved row; Role and _grid are left as they are and are
            // refreshed only if the parent passes a new Role object.
            var saved = await LocalUsers.SaveRoleAsync(Role.Id, value, _grid.CurrentMask(), Role.Description);
            Feed.Report(L["Feed_RoleRenamed", FactoryRoleText.NameOf(saved, L)]);
        }
        catch (Exception e)
        {
            // The error is turned into user-facing text with both localizers, and the trailing
            // true marks the feed line as a failure.
            Feed.Report(L["Feed_RoleRenameFailed", LocalUserRefusalText.Of(e, L, Vocabulary)], true);
        }
    }

    /// <summary>Save-on-blur for the description.</summary>
    private async Task CommitDescriptionAsync(string value)
    {
        // Compares against the shown description, which for a built-in role is the factory line,
        // so leaving that text unchanged skips the save.
        if (ReadOnly || _grid is not { CanEditDescription: true } || string.Equals(value.Trim(), RoleDescription, StringComparison.Ordinal)) return;
        try
        {
            // The name sent is the stored Role.Name, not the localized display name, so saving a
            // built-in role's description does not write a translated name into it.
            var saved = await LocalUsers.SaveRoleAsync(Role.Id, Role.Name, _grid.CurrentMask(), value);
            Feed.Report(L["Feed_RoleDescriptionSaved", FactoryRoleText.NameOf(saved, L)]);
        }
        catch (Exception e)
        {
            Feed.Report(L["Feed_RoleDescriptionFailed", LocalUserRefusalText.Of(e, L, Vocabulary)], true);
        }
    }

    /// <summary>
    /// One switch, saved as soon as it is toggled. The feed line names whether the permission
    /// is now on or off.
    /// </summary>
    private async Task ToggleAsync(PermissionToggle item, bool value)
    {
        // Nothing is flipped or saved when the panel is locked, when no editor exists, or when the
        // editor reports itself read-only.
        if (ReadOnly || _grid is not { IsReadOnly: false }) return;
        // The flip happens before the await, so CurrentMask in the save call already includes this
        // change, and the switch shows its new position while the save is pending.
        _grid.Toggle(item, value);
        try
        {
            var saved = await LocalUsers.SaveRoleAsync(Role.Id, Role.Name, _grid.CurrentMask(), Role.Description);
            // Which message is chosen depends on item.IsOn read after the flip, not on the value
            // passed in.
            Feed.Report(item.IsOn
                ? L["Feed_PermissionOn", item.Label, FactoryRoleText.NameOf(saved, L)]
                : L["Feed_PermissionOff", item.Label, FactoryRoleText.NameOf(saved, L)]);
        }
        catch (Exception e)
        {
            // Revert the optimistic flip to the saved row's own captured state so the switches don't show access that isn't there.
            _grid = LocalRoleEditorState.ForExisting(Role, L);
            // The editor state has already been reset by this point, so the re-render after this
            // handler shows the switches as Role held them.
            Feed.Report(L["Feed_RoleSaveFailed", LocalUserRefusalText.Of(e, L, Vocabulary)], true);
        }
    }

    /// <summary>
    /// Shared vocabulary, used only to word refusal messages from the service.
    /// </summary>
    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = default!;
    /// <summary>
    /// Users-area strings, used for all labels and feed messages; also passed to the editor state,
    /// the reach helpers and FactoryRoleText.
    /// </summary>
    [Inject] private IStringLocalizer<UsersStrings> L { get; set; } = default!;
    /// <summary>
    /// Receives a line after every save attempt; failures are passed with a true flag.
    /// </summary>
    [Inject] private IActionFeed Feed { get; set; } = default!;
    /// <summary>
    /// Every edit goes through SaveRoleAsync with the role's Id, a name, the current permission
    /// mask and a description.
    /// </summary>
    [Inject] private ILocalUserService LocalUsers { get; set; } = default!;

    /// <summary>The names of the accounts that hold this role.</summary>
    [Parameter] public IReadOnlyList<string> Holders { get; set; } = Array.Empty<string>();
}
