using System.Globalization;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>The shared shell for the dashboard components that carry a command address.</summary>
public abstract class CommandComponentViewModel : ComponentViewModel, IStatedSizeEditing
{
	/// <summary>How long feedback stays on screen before the surface quietly clears it.</summary>
	private static readonly TimeSpan FeedbackLifetime = TimeSpan.FromSeconds(5);

	private bool _canOperate = true;
	private DateTimeOffset _feedbackAt;
	private Func<object?, CommandAuthorizationResult>? _authorization;
	private Func<RunActor>? _actor;
	private string _authorizationReason = string.Empty;
	private bool _feedbackIsError;
	private string _feedback = string.Empty;
	private string? _sizeNotice;

	protected CommandComponentViewModel(DashboardComponent component, ComponentDescriptor descriptor) : base(component, descriptor) { }

	/// <summary>The logic runtime the command writes through.</summary>
	internal ILogicRuntime? Runtime { get; set; }

	/// <summary>The hosting page, for a command that takes the operator somewhere.</summary>
	internal IDashboardNavigator? Navigator { get; set; }

	/// <summary>Whether the operating host is authorized to write the command address.</summary>
	public bool CanOperate
	{
		get => _canOperate;
		set
		{
			// Dependent properties are raised only when the value actually changes.
			if (SetField(ref _canOperate, value))
			{
				OnPropertyChanged(nameof(IsLocked));
				OnPropertyChanged(nameof(HasBlockedCommand));
				OnCanOperateChanged();
			}
		}
	}

	/// <summary>Whether the operating host is refusing command writes.</summary>
	public bool IsLocked => _canOperate is false;

	/// <summary>Whether the canvas should stroke a blocked command control.</summary>
	public virtual bool HasBlockedCommand => IsLocked && AuthorizationReason.Length > 0;

	/// <summary>Why the operating host refuses command writes.</summary>
	/// <remarks>Empty when the host may write.</remarks>
	public string AuthorizationReason
	{
		get => _authorizationReason;
		private set
		{
			if (SetField(ref _authorizationReason, value))
				OnPropertyChanged(nameof(HasBlockedCommand));
		}
	}

	/// <summary>Provides the composition boundary with the address policy.</summary>
	internal void ConfigureAuthorization(Func<object?, CommandAuthorizationResult> authorization)
	{
		_authorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
		RefreshAuthorization();
	}

	/// <summary>Supplies the actor a dispatched command is attributed to.</summary>
	internal void ConfigureActor(Func<RunActor> actor) => _actor = actor ?? throw new ArgumentNullException(nameof(actor));

	/// <summary>The actor a dispatched command carries; null until one is configured.</summary>
	protected RunActor? DispatchActor => _actor?.Invoke();

	/// <summary>Re-evaluates the authorization for the current target.</summary>
	internal void RefreshAuthorization() => ApplyAuthorization(_authorization?.Invoke(CurrentAuthorizationTarget) ?? CommandAuthorizationResult.Unavailable);

	/// <summary>Authorizes the exact address resolved at the write boundary.</summary>
	protected bool AuthorizeDispatch(object? target = null)
	{
		// Asks about the given target, or the current one when none is given, and applies the
		// result so the lock shown matches the decision just made.
		var result = _authorization?.Invoke(target ?? CurrentAuthorizationTarget) ?? CommandAuthorizationResult.Unavailable;
		ApplyAuthorization(result);
		return result.Allowed;
	}

	/// <summary>The target the authorization is asked about; none by default.</summary>
	protected virtual object? CurrentAuthorizationTarget => null;

	private void ApplyAuthorization(CommandAuthorizationResult result)
	{
		// A refusal always carries a reason, falling back to the generic wording when the policy
		// gives none, so HasBlockedCommand stays true for a refusal.
		AuthorizationReason = result.Allowed ? string.Empty : string.IsNullOrEmpty(result.DenialReason) ? Say("Command_NoGate") : result.DenialReason;
		CanOperate = result.Allowed;
	}

	/// <summary>Called when the lock changes.</summary>
	protected virtual void OnCanOperateChanged() { }

	/// <summary>What the operator last saw from the command, in short plain language.</summary>
	/// <remarks>Empty while there is nothing to say, and raises <see cref="HasFeedback"/> on changes.</remarks>
	public string Feedback
	{
		get => _feedback;
		private set
		{
			if (SetField(ref _feedback, value))
				OnPropertyChanged(nameof(HasFeedback));
		}
	}

	/// <summary>Whether there is anything to show, so a surface can hide its feedback area instead of drawing an empty one.</summary>
	public bool HasFeedback => Feedback.Length > 0;

	/// <summary>Whether <see cref="Feedback"/> reports an error.</summary>
	public bool FeedbackIsError
	{
		get => _feedbackIsError;
		private set => SetField(ref _feedbackIsError, value);
	}

	/// <summary>Shows <paramref name="text"/> and remembers when, so a surface coming to life again can drop a stale answer rather than present it as news.</summary>
	protected void SetFeedback(string text, bool isError = false)
	{
		FeedbackIsError = isError;
		Feedback = text;
		// Stamped after the text is set, so ExpireStaleFeedback measures the lifetime from the
		// newest message.
		_feedbackAt = DateTimeOffset.Now;
	}

	/// <summary>Clears feedback older than the lifetime, for the refresh to call every pass.</summary>
	protected void ExpireStaleFeedback(DateTimeOffset now)
	{
		// With a five-second lifetime, feedback set at 10:00:00 is cleared by the first pass after
		// 10:00:05.
		if (Feedback.Length > 0 && now - _feedbackAt > FeedbackLifetime)
			Feedback = string.Empty;
	}

	/// <summary>The operator-facing text for a failed command.</summary>
	protected string FailureText(Exception exception, IStringLocalizer? processText = null)
	{
		ArgumentNullException.ThrowIfNull(exception);
		// The innermost exception decides the wording, so wrapped read-only failures are still
		// recognised.
		var cause = exception.GetBaseException();
		if (cause is StationReadOnlyException readOnly)
			return readOnly.Reason ?? Vocabulary?["StationLock_RuntimeStopped"].Value ?? "Runtime stopped";
		if (processText is not null && Vocabulary is { } processWords
			&& Lab.Desktop.Application.Presentation.Process.ProcedureRefusalText.Of(exception, processText, processWords) is { } refusal)
			return refusal;
		return cause.Message;
	}

	/// <summary>The lowercase word for a value category, as a refusal names what the point takes.</summary>
	protected string CategoryWord(ApplicationDataType type)
		=> Vocabulary is { } words
			? Lab.Desktop.Application.Shell.ValueCategoryNames.Lowercase(type, words)
			: Lab.Desktop.Application.Shell.ValueCategoryNames.Recorded(type);

	/// <summary>
	/// Defaults to fitting at 12 points and ignores writes; a control that stores its size
	/// overrides both parts.
	/// </summary>
	protected virtual (DisplaySizeMode Mode, int FontSize) SizeDeclaration
	{
		get => (DisplaySizeMode.Fit, 12);
		set { }
	}

	/// <summary>How the text is sized - fitted to the control or at a stated size.</summary>
	public DisplaySizeMode SizeMode
	{
		get => SizeDeclaration.Mode;
		set
		{
			// Setting the current mode raises nothing.
			if (SizeDeclaration.Mode == value) return;
			SizeDeclaration = (value, SizeDeclaration.FontSize);
			OnPropertyChanged(nameof(SizeMode));
			OnPropertyChanged(nameof(UsesStatedSize));
			OnPropertyChanged(nameof(StatedSizePoints));
		}
	}

	/// <summary>Whether the point size is an instruction rather than a default.</summary>
	public bool UsesStatedSize => SizeDeclaration.Mode is DisplaySizeMode.Fixed;

	/// <summary>The stated point size, the default while the button is sized to fit, clamped to the same window the editor accepts.</summary>
	public int StatedSizePoints => StatedSize.Clamp(SizeDeclaration.FontSize);

	/// <summary>The stated point size as the editor writes it.</summary>
	public string FontSizeText
	{
		get => SizeDeclaration.FontSize.ToString(CultureInfo.InvariantCulture);
		set
		{
			// Unreadable input is refused and the field is raised again so the editor reverts to
			// the stored size.
			if (NumericField.TryTake(value, 9, 144, out var points, out var taken) is false)
			{
				OnPropertyChanged(nameof(FontSizeText));
				return;
			}

			// Input outside 9 to 144 is clamped rather than refused, and the notice says so; an
			// edit kept as typed clears the notice.
			Sized(taken
				? Say("Command_SizeTaken", NumericField.Write(9), NumericField.Write(144), NumericField.Write(points))
				: null);
			// An unchanged size still raises the text so the editor shows the normalised form.
			if (SizeDeclaration.FontSize == points) { OnPropertyChanged(nameof(FontSizeText)); return; }
			SizeDeclaration = (SizeDeclaration.Mode, points);
			OnPropertyChanged(nameof(FontSizeText));
			OnPropertyChanged(nameof(StatedSizePoints));
		}
	}

	/// <summary>Why the last size change was taken rather than kept, for under the field - <c>null</c> when it was kept, which is every edit short of clamping.</summary>
	public string? SizeNotice => _sizeNotice;

	private void Sized(string? notice)
	{
		// Raises only when the notice text changes.
		if (_sizeNotice == notice) return;
		_sizeNotice = notice;
		OnPropertyChanged(nameof(SizeNotice));
	}
}
