using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using DCom = Lab.Desktop.Domain.Components.Communication.Primitives.LogSource;
using WInterop = Lab.Desktop.Application.Shell.InteropGuard;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>
/// The users page: a tree holding the sign-in node, the people and the roles,
/// with the selected node's detail shown beside it.
/// </summary>
[Authorize]
[Route("/users")]
[Layout(typeof(Lab.Desktop.Web.Components.Layout.AppShell))]
public partial class Users : ObservingComponent
{
    /// <summary>The anonymous role's glyph.</summary>
    private static readonly string WalkupGlyph = G(0xEDFB);

    /// <summary>The sign-in node's glyph.</summary>
    private static readonly string SignInGlyph = G(0xE0E1);

    /// <summary>A person's glyph.</summary>
    private static readonly string PersonGlyph = G(0xED85);

    /// <summary>The roles root's glyph.</summary>
    private static readonly string RolesGlyph = G(0xEA85);

    /// <summary>An ordinary role's glyph.</summary>
    private static readonly string RoleGlyph = G(0xEA81);

    /// <summary>The glyph of the remove and delete commands.</summary>
    private static readonly string DeleteGlyph = G(0xE667);

    /// <summary>Scrolls the selected tree row into view after the next render once raised.</summary>
    private readonly TreeRevealRequest _treeReveal = new();

    /// <summary>Runs the reveal script and logs its failure instead of throwing into the circuit.</summary>
    private readonly WInterop _interop = new(DCom.Web, "Web users");

    private ConfirmDialog? _confirm;
    private MessageDialog? _message;
    private UserSwitchDialog? _signIn;
    private ContextMenu? _treeMenu;

    private UsersNodeKind _selectedKind;
    private Guid _selectedId;
    private bool _usersExpanded;
    private bool _rolesExpanded;

    [Inject] private ILocalUserService LocalUsers { get; set; } = null!;
    [Inject] private ILocalUserSession Session { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IStringLocalizer<UsersStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private CircuitIdentity Identity { get; set; } = null!;

    // Turns a glyph's code point into its string.
    private static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

    /// <summary>
    /// Redraws on user, session, gate and station changes; with nobody on the
    /// roster the page opens on the people's root.
    /// </summary>
    protected override void OnInitialized()
    {
        // Each observed change triggers a redraw, so the derived rows, trees and block reasons
        // below are recomputed on every read and never cached.
        Observe(h => LocalUsers.Changed += h, h => LocalUsers.Changed -= h);
        Observe(h => Session.Changed += h, h => Session.Changed -= h);
        Observe(h => Gate.Changed += h, h => Gate.Changed -= h);
        Observe(h => StationMutations.Changed += h, h => StationMutations.Changed -= h);
        // Only checked once at start: a roster that empties later leaves the selection where it
        // was.
        if (!HasUsers) _selectedKind = UsersNodeKind.UsersRoot;
    }

    // ---- Gate -----------------------------------------------------------------

    /// <summary>True when the gate lets this page manage users and roles.</summary>
    private bool CanManage => Gate.Can(LocalPermission.UsersManage);

    /// <summary>Whether the station currently refuses writes.</summary>
    private bool StationReadOnly => StationMutations.IsReadOnly;

    // ---- Rows -----------------------------------------------------------------

    private IReadOnlyList<LocalUserRow> UserRows
    {
        // Rebuilt from the live roster on every read, so each render sees adds and removes without
        // a cached copy to refresh.
        get
        {
            var rows = new List<LocalUserRow>();
            rows.AddRange(LocalUsers.Users.Select(ToUserRow));
            return rows;
        }
    }

    /// <summary>The roles a user can be assigned to.</summary>
    private IReadOnlyList<LocalRoleRow> AssignableRoleOptions
    {
        get
        {
            return AssignableRoles.Of(LocalUsers.Roles, L);
        }
    }

    private bool HasUsers => LocalUsers.Users.Count > 0;

    private string SummaryText => LocalUsers.Users.Count switch
    {
        0 => L["Summary_NoUsers"],
        1 => L["Summary_OneUser"],
        var n => L["Summary_Users", n],
    };

    /// <summary>The anonymous role, a fixed role of the station.</summary>
    private LocalRole? AnonymousRole => LocalUsers.Roles.FirstOrDefault(r => r.Kind == LocalRoleKind.Anonymous);

    private LocalRoleRow? AnonymousRow => AnonymousRole is { } a ? ToRoleRow(a) : null;

    /// <summary>The station's posture as read from the anonymous role's reach while that role is selected; otherwise <c>null</c>.</summary>
    private StationPosture? SelectedRolePosture
    {
        get
        {
            // The posture is only drawn for the anonymous role; any other selected role, a gone
            // role or a non-role selection yields null.
            if (SelectedRole is not { Kind: LocalRoleKind.Anonymous })
                return null;
            return AnonymousRow is { } walkup ? StationReach.PostureOf(walkup.Reach, L) : null;
        }
    }

    /// <summary>The signed-in operator's effective permissions.</summary>
    private IReadOnlyList<AreaReach> CurrentReach => StationReach.Of(Identity.EffectivePermissions, L);

    /// <summary>The operator's role name, or <c>null</c> without a role.</summary>
    private string? CurrentRoleName => Identity.Role is { } r
        ? FactoryRoleText.NameOf(r, L)
        : null;

    /// <summary>Opens the switch-user dialog.</summary>
    private void OpenSignIn() => _signIn!.Show();

    /// <summary>The switch-user dialog's sign-in.</summary>
    private Task<string?> SignInAsync(ChipUser user, string pin)
        => Identity.SignInAsync(user, pin);

    /// <summary>The switch-user dialog's sign-out.</summary>
    private Task SignOutAsync() => Identity.SignOutAsync();

    // ---- Trees ----------------------------------------------------------------

    /// <summary>Every ordinary role, in role order; the two fixed roles are listed separately.</summary>
    private IReadOnlyList<LocalRoleRow> RoleRows => RoleOrder.Of(LocalUsers.Roles.Where(r => r.Kind == LocalRoleKind.Custom), L).Select(ToRoleRow).ToList();

    /// <summary>The administrator role.</summary>
    private LocalRoleRow? AdminRow => LocalUsers.Roles
        .Where(r => r.Kind == LocalRoleKind.Admin)
        .Select(ToRoleRow)
        .FirstOrDefault();

    /// <summary>
    /// The tree's roots: the sign-in node naming who is signed in, then the
    /// people and the roles, each with its count while the operator may manage them.
    /// </summary>
    private IReadOnlyList<UsersNode> TreeRoots
    {
        // The sign-in node is always present, even for a non-manager; only the people and roles
        // branches depend on the gate.
        get
        {
            // Read once each so the trail count and the children come from the same snapshot of
            // the roster.
            var userNodes = UserNodes;
            var roleNodes = RoleNodes;
            return
            [
                new UsersNode(UsersNodeKind.SignIn, Guid.Empty, L["Node_SignedInNow"]) { Trail = Identity.SignedInName ?? L["Node_Nobody"] },
                new UsersNode(UsersNodeKind.UsersRoot, Guid.Empty, L["Node_Users"]) { Trail = CanManage ? $"{userNodes.Count}" : null, Children = userNodes },
                new UsersNode(UsersNodeKind.RolesRoot, Guid.Empty, L["Node_Roles"]) { Trail = CanManage ? $"{roleNodes.Count}" : null, Children = roleNodes },
            ];
        }
    }

    private IReadOnlyList<UsersNode> UserNodes
    {
        get
        {
            // Without the manage permission the branches are empty, so the roots show no children
            // and no expander.
            if (!CanManage)
                return [];
            var result = new List<UsersNode>();
            result.AddRange(UserRows.Select(u => new UsersNode(UsersNodeKind.User, u.Id, u.DisplayName) { Trail = u.RoleName }));
            return result;
        }
    }

    /// <summary>
    /// Fixed roles lead in a set order: anonymous first, then administrator, then the ordinary
    /// roles in role order.
    /// </summary>
    private IReadOnlyList<UsersNode> RoleNodes
    {
        get
        {
            if (!CanManage)
                return [];
            var result = new List<UsersNode>();
            // Either fixed role may be absent from the roster; each is added only when found.
            if (AnonymousRow is { } a)
                result.Add(new UsersNode(UsersNodeKind.Role, a.Id, a.Name) { Reach = a.Reach });
            if (AdminRow is { } m)
                result.Add(new UsersNode(UsersNodeKind.Role, m.Id, m.Name) { Reach = m.Reach });
            result.AddRange(RoleRows.Select(r => new UsersNode(UsersNodeKind.Role, r.Id, r.Name) { Reach = r.Reach }));
            return result;
        }
    }

    /// <summary>Whether the node is the selected one.</summary>
    private bool IsNodeSelected(UsersNode node) => node.Kind == _selectedKind && node.Id == _selectedId;

    /// <summary>Reads one root's branch state - the two roots are the only expanders of this tree.</summary>
    private bool IsNodeExpanded(UsersNode node) => node.Kind switch
    {
        UsersNodeKind.UsersRoot => _usersExpanded,
        UsersNodeKind.RolesRoot => _rolesExpanded,
        _ => false,
    };

    /// <summary>Writes one root's branch state back.</summary>
    private void SetNodeExpanded(UsersNode node, bool expanded)
    {
        switch (node.Kind)
        {
            case UsersNodeKind.UsersRoot:
                _usersExpanded = expanded;
                break;
            case UsersNodeKind.RolesRoot:
                _rolesExpanded = expanded;
                break;
        }
    }

    /// <summary>
    /// Built once on first use and reused, so the layout receives the same instance every render; a
    /// fresh one per render would read as a changed parameter.
    /// </summary>
    private ITreeExpansion? _expansion;

    /// <summary>The tree's expansion hooks, memoised so the parameters stay stable across renders.</summary>
    private ITreeExpansion Expansion => _expansion ??= new TreeExpansion<UsersNode>(
        () => TreeRoots,
        n => n.Children,
        n => n.Children.Count > 0,
        SetNodeExpanded,
        StateHasChanged);

    // ---- Reveal ---------------------------------------------------------------

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The base runs first so observation wiring is in place before the reveal script is
        // attempted.
        await base.OnAfterRenderAsync(firstRender);
        // The reveal waits for a render so the expanded root and the selected row exist in the DOM
        // before the script scrolls to them.
        if (_treeReveal.Pending)
        {
            // A failing script is logged by the guard and the page carries on; the message names
            // what the user sees when that happens.
            await _interop.WiringAsync(
                "fentatiaMasterDetail.revealSelectedTreeRow",
                "the tree stays where it was drawn, with the selected row out of sight",
                () => _treeReveal.ServeAsync(JS));
        }
    }

    /// <summary>Selects a node from the tree, dropping any pending reveal and creation mark.</summary>
    private void SelectNode(UsersNode node)
    {
        // A pointer selection clears any pending reveal, since the clicked row is already in view;
        // a keyboard selection raises one through the tree's own callback.
        _treeReveal.Clear();
        _selectedKind = node.Kind;
        _selectedId = node.Id;
        ClearMark();
    }

    /// <summary>The tree's row content.</summary>
    private RenderFragment<UsersNode> NodeTemplate => node => builder =>
    {
        // Sequence numbers are fixed constants so the renderer can diff the row component across
        // renders.
        builder.OpenComponent<UsersNodeRow>(0);
        builder.AddAttribute(1, nameof(UsersNodeRow.Node), node);
        builder.AddAttribute(2, nameof(UsersNodeRow.Glyph), GlyphOf(node));
        builder.CloseComponent();
    };

    /// <summary>The node's icon.</summary>
    private string GlyphOf(UsersNode node) => node.Kind switch
    {
        UsersNodeKind.SignIn => SignInGlyph,
        UsersNodeKind.UsersRoot => NodeGlyphs.Users,
        UsersNodeKind.User => PersonGlyph,
        UsersNodeKind.RolesRoot => RolesGlyph,
        UsersNodeKind.Role when node.Id == AnonymousRole?.Id => WalkupGlyph,
        _ => RoleGlyph,
    };

    // ---- Toolbar --------------------------------------------------------------

    /// <summary>The toolbar shows while a manager has a person or a role selected.</summary>
    private bool ToolbarVisible => CanManage && _selectedKind is UsersNodeKind.User or UsersNodeKind.Role;

    /// <summary>The selected user, from the live state - <c>null</c> once gone.</summary>
    private LocalUser? SelectedUser => _selectedKind == UsersNodeKind.User
        ? LocalUsers.Users.FirstOrDefault(u => u.Id == _selectedId)
        : null;

    /// <summary>The selected role, from the live state - <c>null</c> once gone.</summary>
    private LocalRole? SelectedRole => _selectedKind == UsersNodeKind.Role
        ? LocalUsers.Roles.FirstOrDefault(r => r.Id == _selectedId)
        : null;

    /// <summary>The row for the selected user.</summary>
    private LocalUserRow? SelectedUserRow => SelectedUser is { } user ? ToUserRow(user) : null;

    /// <summary>The row for the selected role.</summary>
    private LocalRoleRow? SelectedRoleRow => SelectedRole is { } role ? ToRoleRow(role) : null;

    /// <summary>The permissions the selected user's role grants.</summary>
    private IReadOnlyList<AreaReach> SelectedUserReach
    {
        get
        {
            if (SelectedUser is not { } user || LocalUsers.FindRole(user.RoleId) is not { } role)
                return [];
            return StationReach.Of(role.Permissions, L);
        }
    }

    /// <summary>Names of everyone holding the selected role.</summary>
    private IReadOnlyList<string> SelectedRoleHolders
    {
        get
        {
            if (SelectedRole is not { } role)
                return [];
            var result = new List<string>();
            result.AddRange(LocalUsers.Users.Where(u => u.RoleId == role.Id).Select(u => u.DisplayName));
            return result;
        }
    }

    /// <summary>
    /// The empty roster's set-up action: creates the master administrator and
    /// lands on them, reporting the outcome on the feed.
    /// </summary>
    private async Task SetupAsync()
    {
        // Guarded here as well as in the panel, so a stale click after the station turns read-only
        // does nothing.
        if (StationReadOnly)
            return;
        try
        {
            // The roster's first entry; the fixed name passed is not localised.
            var master = await LocalUsers.EnsureMasterAdminAsync("Administrator");
            Feed.Report(L["Feed_MasterCreated"], isError: false);
            LandOn(UsersNodeKind.User, master.Id);
        }
        catch (Exception ex)
        {
            // Any failure, including a refusal by the user service, is reported on the feed and
            // never thrown into the circuit.
            Feed.Report(L["Feed_SetupFailed", LocalUserRefusalText.Of(ex, L, Vocabulary)], isError: true);
        }
    }

    /// <summary>Why the station refuses writes.</summary>
    private string StationReadOnlyReason => StationLockText(StationMutations, Vocabulary);

    /// <summary>The panels' read-only notice, or <c>null</c> while writes stand.</summary>
    private string? PanelReadOnlyReason => PanelNotice(StationMutations, Vocabulary);

    /// <summary>The read-only notice; <c>null</c> while writes stand.</summary>
    internal static string? PanelNotice(IStationMutationBoundary station, IStringLocalizer vocabulary)
        => !station.IsReadOnly ? null : StationLockText(station, vocabulary);

    /// <summary>The station's own block reason, or the runtime-stopped words otherwise.</summary>
    private static string StationLockText(IStationMutationBoundary station, IStringLocalizer vocabulary)
        => station.MutationBlockReason ?? StationLockRefusalText.RuntimeStopped(vocabulary);

    /// <summary>Opens the "new" menu at <paramref name="anchor"/>, under the footer's add button.</summary>
    private void OpenNewMenu(ElementReference anchor)
    {
        // Silently ignored while read-only; the footer button is disabled then, so this only
        // matters for a press that raced the change.
        if (StationReadOnly)
            return;
        _treeMenu!.ShowFor(anchor, BuildNewMenu());
    }

    private RenderFragment BuildNewMenu() => builder =>
    {
        AddNewUserItem(builder);
        AddNewRoleItem(builder);
    };

    private void AddNewUserItem(RenderTreeBuilder builder)
        => MenuContent.Item(builder, this, PersonGlyph, L["Menu_NewUser"], AddUser,
            disabled: StationReadOnly, tooltip: StationReadOnly ? StationReadOnlyReason : null);

    private void AddNewRoleItem(RenderTreeBuilder builder)
        => MenuContent.Item(builder, this, RoleGlyph, L["Menu_NewRole"], AddRole,
            disabled: StationReadOnly, tooltip: StationReadOnly ? StationReadOnlyReason : null);

    /// <summary>Opens the context menu for a tree node at the pointer.</summary>
    private void OnTreeContextMenu((UsersNode Node, double X, double Y) e)
    {
        // A person or role row is selected first, so its menu commands act on the clicked row.
        if (e.Node.Kind is UsersNodeKind.User or UsersNodeKind.Role)
            SelectNode(e.Node);
        var fragment = BuildContextMenu(e.Node);
        // Nodes with no menu, such as the sign-in node or any node for a non-manager, open
        // nothing.
        if (fragment is not null)
            _treeMenu!.ShowAt(e.X, e.Y, fragment);
    }

    private RenderFragment? BuildContextMenu(UsersNode node) => node.Kind switch
    {
        UsersNodeKind.UsersRoot when CanManage => builder => AddNewUserItem(builder),
        UsersNodeKind.RolesRoot when CanManage => builder => AddNewRoleItem(builder),
        UsersNodeKind.User when CanManage => builder => MenuContent.Item(
            builder, this, DeleteGlyph, L["Command_RemoveUser"],
            RemoveSelectedUserAsync,
            danger: true,
            disabled: RemoveUserBlockReason is not null,
            tooltip: RemoveUserBlockReason),
        UsersNodeKind.Role when CanManage => builder => MenuContent.Item(
            builder, this, DeleteGlyph, L["Command_DeleteRole"],
            DeleteSelectedRoleAsync,
            danger: true,
            disabled: DeleteRoleBlockReason is not null,
            tooltip: DeleteRoleBlockReason),
        _ => null,
    };

    /// <summary>Creates a new user on the default role and lands on the people's root with the new user marked.</summary>
    private async Task AddUser()
    {
        // Unlike the menu opener, a read-only add is reported as an error, since the menu item may
        // have been shown before writes stopped.
        if (StationReadOnly)
        {
            Feed.Report(StationReadOnlyReason, isError: true);
            return;
        }
        try
        {
            // A null id asks the service to create rather than update; the role comes from the
            // default-assignment rule over the current roles.
            var added = await LocalUsers.SaveUserAsync(null, L["NewUser_Name"], AssignableRoles.DefaultFor(LocalUsers.Roles));
            // The role is looked up again after the save, so the report names the role the user
            // actually ended up on.
            Feed.Report(AssignableRoles.CreationReport(added.DisplayName, LocalUsers.FindRole(added.RoleId), L), isError: false);
            LandOn(UsersNodeKind.User, added.Id);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Feed_UserAddFailed", LocalUserRefusalText.Of(ex, L, Vocabulary)], isError: true);
        }
    }

    /// <summary>Creates a new ordinary role and lands on the roles' root with the new role marked.</summary>
    private async Task AddRole()
    {
        if (StationReadOnly)
        {
            Feed.Report(StationReadOnlyReason, isError: true);
            return;
        }
        try
        {
            var added = await LocalUsers.SaveRoleAsync(null, L["NewRole_Name"], LocalPermissionRules.NewRoleMask, string.Empty);
            Feed.Report(L["Feed_RoleAdded", FactoryRoleText.NameOf(added, L)], isError: false);
            LandOn(UsersNodeKind.Role, added.Id);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Feed_RoleAddFailed", LocalUserRefusalText.Of(ex, L, Vocabulary)], isError: true);
        }
    }

    private void OpenUser(LocalUserRow row) => SelectUser(row.Id);

    private void OpenRole(LocalRoleRow row) => SelectRole(row.Id);

    /// <summary>The freshly created row the overview marks; <c>null</c> when there is none.</summary>
    private Guid? _markedId;

    /// <summary>Selects a person, expands the people's root and reveals the row.</summary>
    private void SelectUser(Guid userId)
    {
        _selectedKind = UsersNodeKind.User;
        _selectedId = userId;
        _usersExpanded = true;
        ClearMark();
        _treeReveal.Raise();
    }

    /// <summary>Selects a role, expands the roles' root and reveals the row.</summary>
    private void SelectRole(Guid roleId)
    {
        _selectedKind = UsersNodeKind.Role;
        _selectedId = roleId;
        _rolesExpanded = true;
        ClearMark();
        _treeReveal.Raise();
    }

    /// <summary>
    /// After a creation, selects the created node's root, expands it and marks
    /// <paramref name="id"/> in its overview.
    /// </summary>
    private void LandOn(UsersNodeKind created, Guid id)
    {
        // When no landing page is defined for the kind, selection and expansion stay as they were.
        if (UsersCreationLanding.PageOf(created) is not { } page)
            return;
        _selectedKind = page;
        // An empty id selects the root itself rather than a child, and the created id is carried
        // only as the overview mark.
        _selectedId = Guid.Empty;
        if (page == UsersNodeKind.UsersRoot)
            _usersExpanded = true;
        else
            _rolesExpanded = true;
        _markedId = id;
        _treeReveal.Raise();
    }

    /// <summary>Forgets the creation mark.</summary>
    private void ClearMark() => _markedId = null;

    // The read-only reason comes first, then a gone user, then the master who stays.
    private string? RemoveUserBlockReason
    {
        get
        {
            // The read-only reason wins even over a gone user, so the tooltip always explains the
            // station lock first while it holds.
            if (StationReadOnly) return StationReadOnlyReason;
            // The master user can never be removed from this page; the service may still refuse
            // others.
            return SelectedUser is not { } u
                ? L["Remove_UserGone"]
                : (u.IsMaster ? L["Remove_MasterStays"].Value : null);
        }
    }

    // The read-only reason comes first, then a gone role, a fixed role, and a role still held.
    private string? DeleteRoleBlockReason
    {
        get
        {
            if (StationReadOnly) return StationReadOnlyReason;
            if (SelectedRole is not { } role) return L["Delete_RoleGone"];
            // Fixed roles are blocked before the holder check, so their tooltip names the role
            // instead of counting holders.
            if (!LocalPermissionRules.IsDeletable(role.Kind)) return L["Delete_RoleFixed", FactoryRoleText.NameOf(role, L)];
            // A role with any holder cannot be deleted; holders must be moved off it first.
            return SelectedRoleHolders.Count > 0 ? L["Delete_RoleHeld"].Value : null;
        }
    }

    /// <summary>
    /// Removes the selected user after a confirm and returns to the people's root on success.
    /// </summary>
    private async Task RemoveSelectedUserAsync()
    {
        // The block reason is checked again at press time because the roster or station may have
        // changed since the button was drawn.
        if (RemoveUserBlockReason is { } gate)
        {
            Feed.Report(gate, isError: true);
            return;
        }
        // Safe to assert non-null here: a null selection would have produced the gone reason
        // above.
        var user = SelectedUser!;
        // A declined confirm leaves selection and feed untouched.
        if (!await _confirm!.ConfirmAsync(L["Command_RemoveUser"], L["Confirm_RemoveUserBody", user.DisplayName]))
            return;
        try
        {
            // The name is captured before deletion so the report can still use it once the user is
            // gone.
            await LocalUsers.DeleteUserAsync(user.Id);
            Feed.Report(L["Feed_UserRemoved", user.DisplayName], isError: false);
            LandOnParent(UsersNodeKind.User);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Feed_UserRemoveFailed", LocalUserRefusalText.Of(ex, L, Vocabulary)], isError: true);
        }
    }

    /// <summary>
    /// Deletes the selected role after a confirm and returns to the roles' root on success.
    /// </summary>
    private async Task DeleteSelectedRoleAsync()
    {
        if (DeleteRoleBlockReason is { } gate)
        {
            Feed.Report(gate, isError: true);
            return;
        }
        var role = SelectedRole!;
        // Named before the delete so the confirm and the success report use the same text.
        var named = FactoryRoleText.NameOf(role, L);
        if (!await _confirm!.ConfirmAsync(L["Command_DeleteRole"], L["Confirm_DeleteRoleBody", named]))
            return;
        try
        {
            await LocalUsers.DeleteRoleAsync(role.Id);
            Feed.Report(L["Feed_RoleDeleted", named], isError: false);
            LandOnParent(UsersNodeKind.Role);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Feed_RoleDeleteFailed", LocalUserRefusalText.Of(ex, L, Vocabulary)], isError: true);
        }
    }

    /// <summary>Back to the deleted node's root, expanded, with no mark.</summary>
    private void LandOnParent(UsersNodeKind deleted)
    {
        // Mirrors the landing after a creation but clears the mark, as the deleted row no longer
        // exists to be marked.
        if (UsersCreationLanding.PageOf(deleted) is not { } page)
            return;
        _selectedKind = page;
        _selectedId = Guid.Empty;
        if (page == UsersNodeKind.UsersRoot)
            _usersExpanded = true;
        else
            _rolesExpanded = true;
        ClearMark();
        _treeReveal.Raise();
    }

    private Task ShowMessageAsync(string title, string message) => _message!.ShowAsync(title, message);

    private Task<bool> ConfirmAsync(string title, string message) => _confirm!.ConfirmAsync(title, message);

    // ---- Conversions ----------------------------------------------------------

    private LocalUserRow ToUserRow(LocalUser user) => new(
        user.Id,
        user.DisplayName,
        LocalUsers.Roles.FirstOrDefault(r => r.Id == user.RoleId) is { } role
            ? FactoryRoleText.NameOf(role, L)
            : "—",
        BuildSubText(user),
        IsMaster: user.IsMaster,
        IsCurrent: user.Id == Gate.Operator?.Id);

    /// <summary>
    /// Fixed-role names and descriptions come from the role text helper, so renamed fixed roles
    /// still read in the current language.
    /// </summary>
    private LocalRoleRow ToRoleRow(LocalRole r) => new(
        r.Id,
        FactoryRoleText.NameOf(r, L),
        r.IsBuiltIn,
        StationReach.Of(r.Permissions, L),
        FactoryRoleText.DescriptionOf(r, L));

    private string BuildSubText(LocalUser u)
    {
        var pin = u.HasPin ? L["Row_PinSet"] : L["Row_NoPin"];
        // A user who never signed in gets a fixed phrase instead of a relative stamp.
        var ago = u.LastAccessAt is { } at ? RelativeLastAccess(at) : L["Row_NeverSignedIn"].Value;
        return L["Row_SubText", pin, ago];
    }

    /// <summary>Words a "last access" stamp relative to now: today, yesterday, days ago, or the date.</summary>
    private string RelativeLastAccess(DateTimeOffset at) =>
        (DateTimeOffset.Now - at).TotalDays switch
        {
            < 1 => L["Row_LastAccessToday"],
            < 2 => L["Row_LastAccessYesterday"],
            < 60d and var days => L["Row_LastAccessDays", (int)days],
            _ => L["Row_LastAccessOn", DateTimeReadout.Date(at, Localization)],
        };

    /// <summary>
    /// The selected node as one key - kind and id together - handed to the
    /// detail host, which drops stale save feedback when the key moves.
    /// </summary>
    private string DetailSelectionKey => $"{_selectedKind}:{_selectedId}";
}
