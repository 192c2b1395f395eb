namespace Lab.Desktop.Application.Shell;

/// <summary>One navigation the rest of the application has asked the shell to make — which
/// address, and which screen asked for it, if any.</summary>
/// <remarks>
/// Carried as one value so reading THIS request and acting on the NEXT one cannot mix
/// them up — see <see cref="ShellNavigator.AskingFor" />.
/// </remarks>
public sealed record ShellNavigationRequest(string Route, object? Screen);
