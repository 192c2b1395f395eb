/*
 * Renders a sign-in panel that starts with a roster of users and, for users with a PIN, switches
 * to a PIN step for the chosen user. Tapping a user without a PIN calls the SignIn delegate at
 * once. Entering a PIN calls SignIn with the digits. A null result raises SignedIn, and any other
 * string is shown as the error. Master users can also open a recovery form from the PIN step: it
 * resets the PIN with a recovery key through the local user service and then shows the newly
 * issued key. Handlers share the selection, busy, error and recovery fields, and rendering picks
 * its view from them. A focus flag asks OnAfterRenderAsync to focus the PIN pad once it exists.
 */
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Shared.Feedback;

public class SignInPanel : ComponentBase
 {
	/// <summary>
	/// Glyph strings for the Icon component are built once from fixed code points and shared by
	/// every instance.
	/// </summary>
	private static readonly string LockGlyph = char.ConvertFromUtf32(0xEB82);

	private static readonly string EnterGlyph = char.ConvertFromUtf32(0xE0E1);

	private static readonly string BackGlyph = char.ConvertFromUtf32(0xE488);

	/// <summary>
	/// Filled by the component reference capture while the PIN step is rendered. It stays null
	/// until the PinPad has rendered, so focus requests wait for it.
	/// </summary>
	private PinPad? _pad;

	/// <summary>
	/// Two-way bound to the PinPad. It is cleared whenever the selection or view changes and after
	/// a failed PIN attempt.
	/// </summary>
	private string _pin = string.Empty;

	/// <summary>
	/// Error text shared by the roster, PIN and recovery views. An empty string means no error
	/// element is rendered.
	/// </summary>
	private string _error = string.Empty;

	/// <summary>
	/// Recovery inputs bound to the two TextFields. They are emptied by ClearRecoveryFields and
	/// after a successful reset.
	/// </summary>
	private string _recoveryKey = string.Empty;

	private string _newPin = string.Empty;

	[Inject]
	private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;

	[Inject]
	private IStringLocalizer<UsersStrings> UsersText { get; set; } = null!;

	[Inject]
	private IStringLocalizer<Web.Resources.SharedStrings> L { get; set; } = null!;

	[Parameter]
	public IReadOnlyList<ChipUser> Users { get; set; } = Array.Empty<ChipUser>();

	/// <summary>
	/// Contract: the second argument is null for a user without a PIN and the entered PIN
	/// otherwise. The delegate returns null on success or error text to display. If the parameter
	/// is not supplied, every attempt returns a failure message and nobody is signed in.
	/// </summary>
	[Parameter]
	public Func<ChipUser, string?, Task<string?>> SignIn { get; set; } = (ChipUser _, string? _) => Task.FromResult<string?>("Sign-in failed.");

	/// <summary>
	/// Raised only after SignIn has returned null.
	/// </summary>
	[Parameter]
	public EventCallback SignedIn { get; set; }

	/// <summary>
	/// Shown only when Users is empty and no user is selected.
	/// </summary>
	[Parameter]
	public string? EmptyNote { get; set; }

	[Inject]
	private ILocalUserService LocalUsers { get; set; } = null!;

	[Inject]
	private IStationMutationBoundary StationMutations { get; set; } = null!;

	/// <summary>
	/// One-shot request, consumed by OnAfterRenderAsync on the next render in which the pad
	/// reference exists.
	/// </summary>
	private bool _focusPad;

	/// <summary>
	/// True while SignIn or a recovery reset is awaited. It disables the controls and makes each
	/// handler return early, so a second click cannot start a parallel attempt.
	/// </summary>
	private bool _busy;

	/// <summary>
	/// Null means the roster view. Otherwise the PIN step is shown for this user.
	/// </summary>
	private ChipUser? _selected;

	private bool _recoveryMode;

	/// <summary>
	/// Non-null after a successful reset. Rendering shows it in preference to the recovery form and
	/// the PIN pad.
	/// </summary>
	private string? _revealedKey;

	/// <summary>
	/// Non-null while station changes are blocked. It disables the reset button and supplies that
	/// button's tooltip.
	/// </summary>
	private string? RecoveryRefusal => StationMutations.MutationBlockReason;

	public bool HasPinStep => _selected is not null;

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		// Three views: roster (no selection), then inside the PIN step the revealed-key,
		// recovery-form or PIN-pad view.
		if (_selected is null)
		{
			if (Users.Count == 0)
			{
				if (!string.IsNullOrEmpty(EmptyNote))
				{
					__builder.OpenElement(0, "span");
					__builder.AddAttribute(1, "class", "field-description");
					__builder.AddContent(2, EmptyNote);
					__builder.CloseElement();
				}
			}
			else
			{
				__builder.OpenElement(3, "div");
				__builder.AddAttribute(4, "class", "signin-roster");
				foreach (var user in Users)
				{
					__builder.OpenElement(5, "button");
					__builder.AddAttribute(6, "type", "button");
					__builder.AddAttribute(7, "class", "signin-roster-row");
					__builder.AddAttribute(8, "disabled", _busy);
					// foreach gives each iteration its own user variable, so each row's lambda
					// selects the user for that row.
					__builder.AddAttribute(9, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectAsync(user)));
					__builder.OpenElement(10, "span");
					__builder.AddAttribute(11, "class", "signin-token");
					__builder.AddContent(12, Initials(user.Name));
					__builder.CloseElement();
					__builder.AddMarkupContent(13, "\r\n                    ");
					__builder.OpenElement(14, "span");
					__builder.AddAttribute(15, "class", "signin-roster-name");
					__builder.AddContent(16, user.Name);
					__builder.CloseElement();
					// Users with a PIN get a lock icon, and the others get an icon saying that a
					// tap signs them in.
					if (user.HasPin)
					{
						__builder.OpenComponent<Icon>(17);
						__builder.AddComponentParameter(18, "Glyph", LockGlyph);
						__builder.AddComponentParameter(19, "Size", 15);
						__builder.AddComponentParameter(20, "Class", "signin-roster-afford");
						__builder.AddComponentParameter(21, "Title", L["SignIn_PinRequired"].Value);
						__builder.CloseComponent();
					}
					else
					{
						__builder.OpenComponent<Icon>(22);
						__builder.AddComponentParameter(23, "Glyph", EnterGlyph);
						__builder.AddComponentParameter(24, "Size", 15);
						__builder.AddComponentParameter(25, "Class", "signin-roster-afford");
						__builder.AddComponentParameter(26, "Title", L["SignIn_SignsInOnTap"].Value);
						__builder.CloseComponent();
					}
					__builder.CloseElement();
				}
				__builder.CloseElement();
			}
			if (!string.IsNullOrEmpty(_error))
			{
				__builder.OpenElement(27, "span");
				__builder.AddAttribute(28, "class", "signin-error");
				__builder.AddContent(29, _error);
				__builder.CloseElement();
			}
		}
		else
		{
			__builder.OpenElement(30, "div");
			__builder.AddAttribute(31, "class", "signin-pin");
			__builder.OpenElement(32, "div");
			__builder.AddAttribute(33, "class", "signin-op-row");
			__builder.OpenElement(34, "span");
			__builder.AddAttribute(35, "class", "signin-token signin-token-accent");
			__builder.AddContent(36, Initials(_selected.Name));
			__builder.CloseElement();
			__builder.AddMarkupContent(37, "\r\n            ");
			__builder.OpenElement(38, "span");
			__builder.AddAttribute(39, "class", "signin-op-name");
			__builder.AddContent(40, _selected.Name);
			__builder.CloseElement();
			__builder.AddMarkupContent(41, "\r\n            ");
			__builder.OpenElement(42, "button");
			__builder.AddAttribute(43, "type", "button");
			__builder.AddAttribute(44, "class", "signin-back");
			__builder.AddAttribute(45, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Back)));
			__builder.OpenComponent<Icon>(46);
			__builder.AddComponentParameter(47, "Glyph", BackGlyph);
			__builder.AddComponentParameter(48, "Size", 15);
			__builder.CloseComponent();
			__builder.AddMarkupContent(49, "\r\n                ");
			__builder.OpenElement(50, "span");
			__builder.AddContent(51, L["SignIn_Back"]);
			__builder.CloseElement();
			__builder.CloseElement();
			__builder.CloseElement();
			// The revealed key is checked before _recoveryMode. TryRecoverAsync clears the mode
			// anyway, so the key view wins after a successful reset.
			var revealed = _revealedKey;
			if (revealed is not null)
			{
				__builder.OpenElement(52, "div");
				__builder.AddAttribute(53, "class", "ui-field-stack");
				__builder.OpenElement(54, "span");
				__builder.AddAttribute(55, "class", "eyebrow");
				__builder.AddContent(56, L["Recovery_NewKeyTitle"]);
				__builder.CloseElement();
				__builder.AddMarkupContent(57, "\r\n                ");
				__builder.OpenElement(58, "span");
				__builder.AddAttribute(59, "class", "field-description");
				__builder.AddContent(60, SignInWording.RecoveryKeyLead(reset: true, UsersText));
				__builder.CloseElement();
				__builder.AddMarkupContent(61, "\r\n                ");
				__builder.OpenComponent<MonoField>(62);
				__builder.AddComponentParameter(63, "Value", revealed);
				__builder.CloseComponent();
				__builder.AddMarkupContent(64, "\r\n                ");
				__builder.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.Button>(65);
				__builder.AddComponentParameter(66, "Accent", true);
				__builder.AddComponentParameter(67, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new System.Action(CloseRecovery)));
				__builder.AddAttribute(68, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
				{
					__builder2.AddContent(69, L["Recovery_Done"]);
				}));
				__builder.CloseComponent();
				__builder.CloseElement();
			}
			else if (_recoveryMode)
			{
				__builder.OpenElement(70, "div");
				__builder.AddAttribute(71, "class", "ui-field-stack");
				__builder.OpenElement(72, "span");
				__builder.AddAttribute(73, "class", "eyebrow");
				__builder.AddContent(74, L["Recovery_ResetTitle"]);
				__builder.CloseElement();
				__builder.AddMarkupContent(75, "\r\n                ");
				__builder.OpenElement(76, "span");
				__builder.AddAttribute(77, "class", "field-description");
				__builder.AddContent(78, L["Recovery_ResetHint"]);
				__builder.CloseElement();
				__builder.AddMarkupContent(79, "\r\n                ");
				__builder.OpenElement(80, "span");
				__builder.AddAttribute(81, "class", "input-label");
				__builder.AddContent(82, L["Recovery_KeyLabel"]);
				__builder.CloseElement();
				__builder.AddMarkupContent(83, "\r\n                ");
				__builder.OpenComponent<TextField>(84);
				__builder.AddComponentParameter(85, "Value", _recoveryKey);
				__builder.AddComponentParameter(86, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string v) =>
				{
					_recoveryKey = v;
				}));
				__builder.AddComponentParameter(87, "AriaLabel", L["Recovery_KeyLabel"]);
				__builder.AddComponentParameter(88, "Disabled", _busy);
				__builder.CloseComponent();
				__builder.AddMarkupContent(89, "\r\n                ");
				__builder.OpenElement(90, "span");
				__builder.AddAttribute(91, "class", "input-label");
				__builder.AddContent(92, L["Recovery_NewPinLabel"]);
				__builder.CloseElement();
				__builder.AddMarkupContent(93, "\r\n                ");
				__builder.OpenComponent<TextField>(94);
				__builder.AddComponentParameter(95, "Value", _newPin);
				__builder.AddComponentParameter(96, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string v) =>
				{
					_newPin = v;
				}));
				__builder.AddComponentParameter(97, "Password", true);
				// The field only caps the length. TryRecoverAsync checks the actual PIN shape
				// through LocalPinRules.
				__builder.AddComponentParameter(98, "MaxLength", 6);
				__builder.AddComponentParameter(99, "AriaLabel", L["Recovery_NewPinLabel"]);
				__builder.AddComponentParameter(100, "Disabled", _busy);
				__builder.CloseComponent();
				if (!string.IsNullOrEmpty(_error))
				{
					__builder.OpenElement(101, "span");
					__builder.AddAttribute(102, "class", "signin-error");
					__builder.AddAttribute(103, "role", "alert");
					__builder.AddContent(104, _error);
					__builder.CloseElement();
				}
				__builder.OpenElement(105, "div");
				__builder.AddAttribute(106, "class", "ui-inline");
				__builder.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.Button>(107);
				__builder.AddComponentParameter(108, "Accent", true);
				// Reset is refused in the UI while busy or while station changes are blocked.
				// TryRecoverAsync still checks the block itself.
				__builder.AddComponentParameter(109, "Disabled", _busy || RecoveryRefusal is not null);
				__builder.AddComponentParameter(110, "Tooltip", RecoveryRefusal);
				__builder.AddComponentParameter(111, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, ConfirmRecoveryAsync));
				__builder.AddAttribute(112, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
				{
					__builder2.AddContent(113, L["Recovery_ResetPin"]);
				}));
				__builder.CloseComponent();
				__builder.AddMarkupContent(114, "\r\n                    ");
				__builder.OpenComponent<Lab.Desktop.Web.Components.Shared.Inputs.Button>(115);
				__builder.AddComponentParameter(116, "Disabled", _busy);
				__builder.AddComponentParameter(117, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new System.Action(CancelRecovery)));
				__builder.AddAttribute(118, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
				{
					__builder2.AddContent(119, L["Recovery_Cancel"]);
				}));
				__builder.CloseComponent();
				__builder.CloseElement();
				__builder.CloseElement();
			}
			else
			{
				__builder.OpenElement(120, "span");
				__builder.AddAttribute(121, "class", "eyebrow");
				__builder.AddContent(122, L["SignIn_EnterPin"]);
				__builder.CloseElement();
				__builder.AddMarkupContent(123, "\r\n            ");
				__builder.OpenComponent<PinPad>(124);
				__builder.AddComponentParameter(125, "Value", _pin);
				__builder.AddComponentParameter(126, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, (string v) =>
				{
					_pin = v;
				}));
				// The pad enforces a 4–6 length while typing and calls ConfirmAsync when the user
				// confirms.
				__builder.AddComponentParameter(127, "MinLength", 4);
				__builder.AddComponentParameter(128, "MaxLength", 6);
				__builder.AddComponentParameter(129, "Busy", _busy);
				__builder.AddComponentParameter(130, "OnConfirm", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, ConfirmAsync));
				__builder.AddComponentReferenceCapture(131, __value =>
				{
					_pad = (Lab.Desktop.Web.Components.Shared.Inputs.PinPad)__value;
				});
				__builder.CloseComponent();
				if (!string.IsNullOrEmpty(_error))
				{
					__builder.OpenElement(132, "span");
					__builder.AddAttribute(133, "class", "signin-error");
					__builder.AddContent(134, _error);
					__builder.CloseElement();
				}
				// The forgot-PIN link appears only for master users, since recovery resets the
				// master PIN.
				if (_selected.IsMaster)
				{
					__builder.OpenElement(135, "button");
					__builder.AddAttribute(136, "type", "button");
					__builder.AddAttribute(137, "class", "ui-link signin-recovery-link");
					__builder.AddAttribute(138, "disabled", _busy);
					__builder.AddAttribute(139, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(StartRecovery)));
					__builder.AddContent(140, L["SignIn_ForgotPin"]);
					__builder.CloseElement();
				}
			}
			__builder.CloseElement();
		}
	}

	/// <summary>
	/// Returns to the roster and drops every PIN and recovery value. It calls StateHasChanged
	/// itself because it is public and not run through one of this component's own event callbacks,
	/// which would re-render automatically.
	/// </summary>
	public void Reset()
	{
		_selected = null;
		_pin = string.Empty;
		_error = string.Empty;
		ClearRecoveryFields();
		StateHasChanged();
	}

	/// <summary>
	/// The flag is cleared before awaiting, so later renders do not refocus. If the pad is not
	/// rendered yet, the flag stays set until a render where it is.
	/// </summary>
	protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
	{
		if (_focusPad && _pad is not null)
		{
			_focusPad = false;
			await _pad.FocusAsync();
		}
	}

	/// <summary>
	/// The busy guard drops clicks that arrive while an attempt is running. A user without a PIN
	/// signs in straight away, and any other user opens the PIN step.
	/// </summary>
	private async System.Threading.Tasks.Task SelectAsync(ChipUser user)
	{
		if (_busy)
		{
			return;
		}
		if (!user.HasPin)
		{
			_busy = true;
			// Render now so the roster buttons show as disabled during the await.
			StateHasChanged();
			string? result;
			try
			{
				result = await SignIn(user, null);
			}
			finally
			{
				// Runs even if SignIn throws, so the panel is never left disabled. The exception
				// still propagates.
				_busy = false;
			}
			if (result is null)
			{
				await SignedIn.InvokeAsync();
			}
			else
			{
				_error = result;
				StateHasChanged();
			}
			return;
		}
		// Selecting a user starts a clean PIN step and asks for focus. The event callback
		// re-renders, then OnAfterRenderAsync focuses the pad.
		_selected = user;
		_pin = string.Empty;
		_error = string.Empty;
		ClearRecoveryFields();
		_focusPad = true;
	}

	/// <summary>
	/// Ignored while busy so the view cannot change under a pending sign-in.
	/// </summary>
	private void Back()
	{
		if (_busy)
		{
			return;
		}
		_selected = null;
		_pin = string.Empty;
		_error = string.Empty;
		ClearRecoveryFields();
	}

	private void StartRecovery()
	{
		// ClearRecoveryFields sets _recoveryMode to false, so it must run before the mode is
		// switched on.
		ClearRecoveryFields();
		_pin = string.Empty;
		_error = string.Empty;
		_recoveryMode = true;
	}

	/// <summary>
	/// Leaves recovery for the PIN pad and discards typed values and errors.
	/// </summary>
	private void CancelRecovery()
	{
		ClearRecoveryFields();
		_error = string.Empty;
		_focusPad = true;
	}

	/// <summary>
	/// Dismisses the revealed key and returns to the PIN pad. The master is still signed out and
	/// must enter the new PIN.
	/// </summary>
	private void CloseRecovery()
	{
		ClearRecoveryFields();
		_focusPad = true;
	}

	/// <summary>
	/// Same busy handshake as ConfirmAsync. A null refusal clears the error, and any other value is
	/// displayed in the recovery form.
	/// </summary>
	private async System.Threading.Tasks.Task ConfirmRecoveryAsync()
	{
		if (_selected is null || _busy)
		{
			return;
		}
		_error = string.Empty;
		_busy = true;
		StateHasChanged();
		string? refusal;
		try
		{
			refusal = await TryRecoverAsync(_recoveryKey, _newPin);
		}
		finally
		{
			_busy = false;
		}
		_error = refusal ?? string.Empty;
		StateHasChanged();
	}

	/// <summary>
	/// Recovery without ceremony: validate, reset the master PIN, show the fresh key. No session state is
	/// touched — the master stays signed out whether the key matched or not. Returns the refusal, or null.
	/// </summary>
	internal async Task<string?> TryRecoverAsync(string recoveryKey, string newPin)
	{
		// The PIN is reduced to its digits before the shape check. The normalized value, not the
		// raw input, is what gets stored.
		var normalized = LocalPinEntry.Digits(newPin);
		if (!LocalPinRules.IsWellFormed(normalized))
		{
			return SignInWording.NewPinShape(UsersText);
		}
		string? freshKey;
		try
		{
			// The block check is inside the try, so a blocked station becomes refusal text like
			// any other exception.
			StationMutations.ThrowIfMutationBlocked();
			freshKey = await LocalUsers.ResetMasterPinWithRecoveryKeyAsync(recoveryKey, normalized);
		}
		catch (Exception ex)
		{
			// Uses localized station-lock wording when the exception maps to it, and otherwise the
			// exception's message.
			return StationLockRefusalText.Of(ex, Vocabulary) ?? ex.Message;
		}
		// A null key from the service means the recovery key did not match. Nothing is changed and
		// the form stays open with its inputs.
		if (freshKey is null)
		{
			return SignInWording.WrongRecoveryKey(UsersText);
		}
		// On success the form is closed and its inputs dropped. Setting _revealedKey switches
		// rendering to the key view.
		_recoveryMode = false;
		_recoveryKey = string.Empty;
		_newPin = string.Empty;
		_revealedKey = freshKey;
		return null;
	}

	/// <summary>
	/// Resets every recovery value together so no typed key, new PIN or revealed key outlives its
	/// view.
	/// </summary>
	private void ClearRecoveryFields()
	{
		_recoveryMode = false;
		_recoveryKey = string.Empty;
		_newPin = string.Empty;
		_revealedKey = null;
	}

	/// <summary>
	/// Public and also wired to the PinPad's confirm event. It does nothing without a selection or
	/// while busy.
	/// </summary>
	public async Task ConfirmAsync()
	{
		if (_selected is null || _busy)
		{
			return;
		}
		_busy = true;
		StateHasChanged();
		string? result;
		try
		{
			result = await SignIn(_selected, _pin);
		}
		finally
		{
			_busy = false;
		}
		if (result is null)
		{
			await SignedIn.InvokeAsync();
		}
		else
		{
			// On a failed attempt the entered PIN is cleared and the pad refocused so the user can
			// retype at once.
			_error = result;
			_pin = string.Empty;
			_focusPad = true;
			StateHasChanged();
		}
	}

	/// <summary>
	/// Splits on the space character only, dropping empty entries. With two or more words it takes
	/// the first letter of the first two, so "mary ann smith" becomes "MA". A single word is padded
	/// to two characters and cut: "bob" gives "BO", and "x" gives "x " then "X" after Trim. A name
	/// of only spaces gives "?".
	/// </summary>
	private static string Initials(string name)
	{
		var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length == 0)
		{
			return "?";
		}
		var text = parts.Length >= 2 ? $"{parts[0][0]}{parts[1][0]}" : parts[0].PadRight(2)[..2];
		return text.ToUpperInvariant().Trim();
	}
}
