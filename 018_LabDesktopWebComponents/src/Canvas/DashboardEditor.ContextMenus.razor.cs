/*
 * Runs the dashboard editor's right-click menus and the dashboard's own settings. Component and
 * canvas menus are built as render fragments of MenuItem components, and their actions edit the
 * selection: duplicate, z-order, rotate, flip, delete. The settings handlers cover name,
 * description, icon, grid size, startup flag, full-screen status bar, role visibility and
 * deletion, and most of them change Dashboard in place and then call PersistAsync. Grid size and
 * the icon picker's outside-press watcher are also pushed to the browser through JS interop, with
 * fields recording what the browser last received.
 */
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Globalization;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class DashboardEditor : ComponentBase, IAsyncDisposable
{
	private async Task RestoreConnectionAsync(DashboardConnectionRemoval removal)
	{
		try
		{
			// The flag is read from the networks as they stand before anything is saved, so the
			// restore message can say whether a later edit gets overwritten.
			bool replacedALaterEdit = removal.ReplacesALaterEdit(Dashboard.ConnectionNetworks);
			var rebased = removal.Rebase(Dashboard.ConnectionNetworks);

			await SaveNetworksAsync(rebased.Upserts, rebased.Removals);
			ClearConnectionSelection();
			// A restored segment takes precedence over a restored node; if the removal names
			// neither, nothing is reselected.
			switch (true)
			{
				case var _ when removal.SegmentId is { } segment:
					SelectConnectionSegment(segment);
					break;
				case var _ when removal.NodeId is { } node:
					SelectConnectionNode(node);
					break;
			}
			Feed.Report(removal.DescribeRestore(replacedALaterEdit, Words), false);
		}
		catch (Exception ex)
		{
			// The failure goes to the feed flagged as an error, preferring the refusal wording and
			// falling back to the raw exception message.
			Feed.Report(L["Feed_UndoFailed", DashboardRefusalText.Of(ex, Words) ?? ex.Message], true);
		}
	}

	private async Task Duplicate()
	{
		if (_selection.Count == 0) return;

		// This list starts with every current component's bounds and grows with each placement, so
		// two clones never take the same free spot.
		var occupied = _components.Select(c => c.Bounds).ToList();
		// Clones stack above everything in their original order: with a top Z of 4 and selected Z
		// values 1 and 3, the clones get 5 and 6.
		int z = Dashboard.Components.Count == 0 ? 0 : Dashboard.Components.Max(c => c.Z);
		var clones = new List<DashboardComponent>();

		foreach (var component in _selection.OrderBy(c => c.Z).ToList())
		{
			var placement = DashboardLayout.FindPlacement(
				component.Bounds.W, component.Bounds.H, occupied, Dashboard.Columns, Dashboard.Rows);
			occupied.Add(placement);

			var clone = new DashboardComponent(component.Component)
			{
				DashboardId = Dashboard.Id, X = placement.X, Y = placement.Y,
				W = placement.W, H = placement.H, Z = ++z,
			};
			Dashboard.Components.Add(clone);
			clones.Add(clone);
		}

		ClearConnectionSelection();
		Rebuild();
		// The view models exist only after Rebuild, so each clone is found again by id, and OfType
		// drops any lookup that returns null.
		SetSelection(clones.Select(clone => Find(clone.Id.ToString())).OfType<ComponentViewModel>());
		await PersistAsync();
	}

	private async Task BringToFront()
	{
		var selection = Selection;
		// Top is the highest Z among components outside the selection, or 0 when everything is
		// selected; it persists only when the selection reports a change.
		int top = _components.Except(selection.Items).Select(c => c.Z).DefaultIfEmpty(0).Max();
		if (selection.BringToFront(top))
		{
			await PersistSelectionAsync();
		}
	}

	private async Task SendToBack()
	{
		var selection = Selection;
		// Bottom is the lowest Z outside the selection, or 0 when everything is selected.
		int bottom = _components.Except(selection.Items).Select(c => c.Z).DefaultIfEmpty(0).Min();
		if (selection.SendToBack(bottom))
		{
			await PersistSelectionAsync();
		}
	}

	private void OnComponentContextMenu(ComponentViewModel vm, MouseEventArgs e)
	{
		ClearConnectionSelection();

		// Right-clicking a component that is already selected keeps the multi-selection and only
		// changes the primary; otherwise it becomes the sole selection.
		if (_selection.Contains(vm)) MakePrimary(vm);
		else SetSelected(vm);

		_canvasMenu.ShowAt(e.ClientX, e.ClientY, BuildComponentMenu(vm));
	}

	private void OnCanvasContextMenu(MouseEventArgs e)
	{
		_canvasMenu.ShowAt(e.ClientX, e.ClientY, BuildCanvasMenu());
	}

	/// <summary>
	/// Sequence numbers are fixed per menu slot and spaced by 10, because each item uses five
	/// slots, so Blazor's diff still matches items when the symbol entries are left out.
	/// </summary>
	private RenderFragment BuildComponentMenu(ComponentViewModel vm) => b =>
	{
		bool multi = _selection.Count > 1;

		AddMenuItem(b, 0, PropertiesAreaGlyph, L["Menu_EditProperties"], false, EditPropertiesAsync);

		AddMenuItem(b, 10, MenuDuplicateGlyph,
			multi ? L["Menu_DuplicateBatch", _selection.Count] : (string)L["Menu_Duplicate"], false, Duplicate);

		AddSeparator(b, 20);
		AddMenuItem(b, 30, MenuFrontGlyph, L["Menu_BringToFront"], false, BringToFront);
		AddMenuItem(b, 40, MenuBackGlyph, L["Menu_SendToBack"], false, SendToBack);

		// Rotate and flip appear only when the right-clicked item is a symbol; their handlers then
		// act on the selected component.
		if (vm is SymbolComponentViewModel)
		{
			AddSeparator(b, 50);
			AddMenuItem(b, 60, MenuRotateGlyph, L["Menu_Rotate90"], false, RotateSelectedAsync);
			AddMenuItem(b, 70, MenuFlipHGlyph, L["Menu_FlipHorizontal"], false, FlipSelectedHorizontalAsync);
			AddMenuItem(b, 80, MenuFlipVGlyph, L["Menu_FlipVertical"], false, FlipSelectedVerticalAsync);
		}

		AddSeparator(b, 90);
		AddMenuItem(b, 100, MenuDeleteGlyph,
			multi ? L["Menu_DeleteBatch", _selection.Count] : (string)L["Menu_Delete"], true, () => RemoveSelected(false));
	};

	private RenderFragment BuildCanvasMenu() => b =>
		AddMenuItem(b, 0, AddAreaGlyph, L["Menu_AddComponent"], false, OpenAddAsync);

	private Task OpenAddAsync() => OpenAreaTask(DashboardEditorArea.Add);

	private Task EditPropertiesAsync() => OpenAreaTask(DashboardEditorArea.Properties);

	/// <summary>
	/// OpenArea runs synchronously, so it is wrapped in a completed task to fit the menu's
	/// Func&lt;Task&gt; callback.
	/// </summary>
	private Task OpenAreaTask(DashboardEditorArea area)
	{
		OpenArea(area);
		return Task.CompletedTask;
	}

	private async Task RotateSelectedAsync()
	{
		if (_selected is SymbolComponentViewModel symbol)
		{
			// Adds 90 degrees with no wrap-around, so four turns leave 360, and this handler does
			// not call PersistAsync.
			symbol.RotationDegrees += 90;
			await InvokeAsync(StateHasChanged);
		}
	}

	private async Task FlipSelectedHorizontalAsync()
	{
		if (_selected is SymbolComponentViewModel symbol)
		{
			symbol.FlipHorizontal = !symbol.FlipHorizontal;
			await InvokeAsync(StateHasChanged);
		}
	}

	private async Task FlipSelectedVerticalAsync()
	{
		if (_selected is SymbolComponentViewModel symbol)
		{
			symbol.FlipVertical = !symbol.FlipVertical;
			await InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	/// Uses sequence numbers seq through seq+4, so callers must leave at least five numbers between
	/// items.
	/// </summary>
	private void AddMenuItem(RenderTreeBuilder b, int seq, string glyph, string label,
		bool danger, Func<Task> onClick)
	{
		b.OpenComponent<MenuItem>(seq);
		b.AddAttribute(seq + 1, nameof(MenuItem.Glyph), glyph);
		b.AddAttribute(seq + 2, nameof(MenuItem.Label), label);
		b.AddAttribute(seq + 3, nameof(MenuItem.Danger), danger);
		b.AddAttribute(seq + 4, nameof(MenuItem.OnClick), EventCallback.Factory.Create(this, onClick));
		b.CloseComponent();
	}

	private static void AddSeparator(RenderTreeBuilder b, int seq)
	{
		b.OpenComponent<MenuItem>(seq);
		b.AddAttribute(seq + 1, nameof(MenuItem.Separator), true);
		b.CloseComponent();
	}

	private async Task OnRename(ChangeEventArgs e)
	{
		// A null value keeps the old name; an empty string is stored as given.
		Dashboard.Name = e.Value?.ToString() ?? Dashboard.Name;
		await PersistAsync();
	}

	private async Task OnDescription(ChangeEventArgs e)
	{
		// Blank or whitespace-only text is stored as null rather than as an empty description.
		Dashboard.Description = string.IsNullOrWhiteSpace(e.Value?.ToString()) ? null : e.Value!.ToString();
		await PersistAsync();
	}

	/// <summary>
	/// Cached until SearchDashboardIcons clears it, so the catalog is searched once per search
	/// text.
	/// </summary>
	private IReadOnlyList<FluentIconGlyph> DashboardIconChoices =>
		_dashboardIconChoices ??= FluentIconCatalog.Search(_dashboardIconSearch);

	/// <summary>The glyph of the mark the dashboard names, as the icon catalog
	/// finds it.</summary>
	private string? DashboardIconGlyph => FluentIconCatalog.FindGlyph(Dashboard.Icon);

	/// <summary>The label the picker shows beside its glyph: the named mark, or
	/// the fallback for a dashboard with none.</summary>
	private string DashboardIconLabel => Dashboard.Icon is { Length: > 0 } name ? name : L["Screen_Icon"].Value;

	/// <summary>The named mark behind a set icon, or the fallback text when no
	/// mark is named.</summary>
	private string DashboardIconTitle => Dashboard.Icon is { Length: > 0 } name ? name : L["Screen_NoIcon"];

	private void ToggleDashboardIconPicker() => _dashboardIconPickerOpen = !_dashboardIconPickerOpen;

	private void SearchDashboardIcons(string? text)
	{
		_dashboardIconSearch = text;
		_dashboardIconChoices = null;
	}

	private async Task ChooseDashboardIcon(FluentIconGlyph? mark)
	{
		// A null mark clears the dashboard's icon.
		Dashboard.Icon = mark?.Name;
		_dashboardIconPickerOpen = false;
		await PersistAsync();
	}

	/// <summary>Closes the open icon grid for a press outside it. The browser's
	/// outside-press watcher sends this.</summary>
	[JSInvokable]
	public void OnDismiss()
	{
		// Returns early when the grid is already closed, so an outside press causes no extra
		// render.
		if (!_dashboardIconPickerOpen) return;

		_dashboardIconPickerOpen = false;
		// Runs through InvokeAsync because the call arrives from script; the re-render is started
		// but not awaited.
		InvokeAsync(StateHasChanged);
	}

	/// <summary>Installs or removes the open grid's outside-press watcher. It
	/// runs after a render so the watcher follows what the markup shows: opening
	/// the grid installs it, and closing the grid by any route removes it.</summary>
	private async Task SyncDashboardIconPickerWatchAsync()
	{
		// A closed grid or a missing element reference removes any installed watcher instead of
		// adding one.
		if (!_dashboardIconPickerOpen || _ref is null)
		{
			await StopDashboardIconWatchAsync();
			return;
		}
		// An already installed watcher is not installed a second time.
		if (_dashboardIconWatching) return;

		// The stored flag is whatever WiringAsync returns, and later calls use it to decide
		// whether a close is needed.
		_dashboardIconWatching = await _iconPickerInterop.WiringAsync(
			"fentatiaPopupDismiss.watchOutside",
			"the icon grid stays open after a press outside it",
			() => JS.InvokeVoidAsync(
				"fentatiaPopupDismiss.watchOutside",
				_dashboardIconWatchToken, _dashboardIconPickerRoot, _ref).AsTask());
	}

	private async ValueTask StopDashboardIconWatchAsync()
	{
		if (!_dashboardIconWatching) return;

		// The flag is cleared before the close call, so a later call will not retry the close even
		// if this one fails.
		_dashboardIconWatching = false;
		await _iconPickerInterop.WiringAsync(
			"fentatiaPopupDismiss.close",
			"the closed icon grid leaves its dismiss watcher behind in the browser",
			() => JS.InvokeVoidAsync("fentatiaPopupDismiss.close", _dashboardIconWatchToken).AsTask());
	}

	/// <summary>
	/// Compared without regard to case, so a stored "home" matches a mark named "Home".
	/// </summary>
	private bool NamesDashboardMark(FluentIconGlyph mark) =>
		string.Equals(Dashboard.Icon, mark.Name, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Applies a new grid size from the size inputs. A value outside the allowed
	/// range, or one that would push a component off the canvas, is rejected,
	/// and the grid keeps its saved size.
	/// </summary>
	private async Task SetGridSize(string? text, bool isColumns)
	{
		// The revision goes up on every attempt, rejected ones included.
		_gridRevision++;
		_gridError = null;

		// Parsed with the invariant culture and limited to 1 through 96 inclusive, so "0", "97"
		// and "abc" all get the range message.
		if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
			|| value < 1 || value > 96)
		{
			_gridError = L["Screen_GridRange"];
			return;
		}

		// Only the edited dimension changes; the other keeps its saved value.
		int cols = isColumns ? value : Dashboard.Columns;
		int rows = isColumns ? Dashboard.Rows : value;

		// Every component is checked against the proposed size, and a single one that could not be
		// shown there rejects the whole change.
		if (_components.Any(component => PresentedOutside(component, cols, rows)))
		{
			_gridError = L["Screen_ResizeRejected"];
			return;
		}

		// The new size is saved first and then sent to the browser's grid.
		Dashboard.Columns = cols;
		Dashboard.Rows = rows;
		await PersistAsync();
		await SyncGridAsync();
		StateHasChanged();
	}

	/// <summary>
	/// True while the browser's grid has not yet been sent the current size.
	/// </summary>
	private bool GridNeedsSync =>
		_gridNeedsSync || _syncedGridColumns != Dashboard.Columns || _syncedGridRows != Dashboard.Rows;

	private async Task SyncGridAsync()
	{
		int columns = Dashboard.Columns;
		int rows = Dashboard.Rows;

		// The synced values are recorded only when the interop call succeeds, so GridNeedsSync
		// stays true after a failure.
		if (!await CanvasInteropAsync("fentatiaEditor.setGrid", _gridId, columns, rows)) return;

		_syncedGridColumns = columns;
		_syncedGridRows = rows;
		_gridNeedsSync = false;
	}

	private static bool PresentedOutside(ComponentViewModel component, int columns, int rows) =>
		!DashboardLayout.CanPresent(component.Component, columns, rows);

	/// <summary>
	/// While a toggle is pending, the pressed value is shown; otherwise the saved flag is.
	/// </summary>
	private bool StartupShown => _startupPress ?? Dashboard.IsStartup;

	/// <summary>
	/// Hands the startup flag to the catalog. While the call runs the toggle
	/// shows the pressed value.
	/// </summary>
	private async Task OnToggleStartup(bool isStartup)
	{
		_startupPress = isStartup;

		try
		{
			await CatalogState.SetStartupAsync(Dashboard.Id, isStartup);
		}
		finally
		{
			// Cleared in finally, so a failed call drops back to showing the saved flag.
			_startupPress = null;
		}
	}

	private async Task OnToggleStatusBarInFullScreen(ChangeEventArgs e)
	{
		// Any value other than boolean true turns the option off.
		Dashboard.ShowStatusBarInFullScreen = e.Value is true;
		await PersistAsync();
	}

	/// <summary>
	/// Admin roles are never listed as visibility choices.
	/// </summary>
	private IReadOnlyList<LocalRole> VisibilityRoles =>
		RoleOrder.Of(LocalUsers.Roles.Where(r => r.Kind is not LocalRoleKind.Admin), RoleWords);

	private async Task ToggleRoleVisibility(Guid roleId, ChangeEventArgs e)
	{
		// The role is first removed, along with ids of roles that no longer exist, and then added
		// back if checked, so the list has no duplicates or stale ids.
		var roles = Dashboard.VisibleRoleIds.Where(id => id != roleId && LocalUsers.FindRole(id) is not null).ToList();
		if (e.Value is true) roles.Add(roleId);
		Dashboard.VisibleRoleIds = roles;
		await PersistAsync();
	}

	private async Task DeleteDashboard()
	{
		if (!await _confirm.ConfirmAsync(L["Screen_DeleteTitle"],
			ConfirmDialog.DeleteMessage(Dashboard.Name, L["Screen_DeleteQuestion"], SharedText))) return;

		try
		{
			await Dashboards.DeleteDashboardAsync(Dashboard.Id);

			// A parent's delete handler takes precedence over navigating to the root page.
			if (OnDeleted.HasDelegate) await OnDeleted.InvokeAsync();
			else Nav.NavigateTo("/", false);
		}
		catch (Exception ex)
		{
			await ReloadAfterSaveFailureAsync(ex);
		}
	}

	private static void SetBound(Action<int> set, string? text, int inForce)
	{
		set(int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : inForce);
	}

	/// <summary>
	/// The bounds inputs are bound to the pushed text directly, so a revision
	/// change forces a fresh element: a value that did not change would otherwise
	/// be left behind by Blazor's diff.
	/// </summary>
	private static object BoundKey(string field, ComponentViewModel component)
	{
		return (field, component.BoundsRevision);
	}

	private static string BoundText(int value) => value.ToString(CultureInfo.InvariantCulture);

	private void SetZ(ChangeEventArgs e)
	{
		if (_selected is null) return;
		// Parsed with the current culture, changes only the view model, and does not persist; text
		// that does not parse leaves Z as it was.
		if (int.TryParse(e.Value?.ToString(), out var value)) _selected.Z = value;
	}
}
