namespace Lab.Desktop.Application.Presentation.Welcome;

/// <summary>
/// Which steps of the welcome tour are already done, read from the repository's counts.
/// </summary>
public sealed record WelcomeProgress(bool HasDevice, bool HasLogic, bool HasModel, bool HasScreen, bool HasLocalUser, bool AgentAccessOn)
{
    /// <summary>The route that opens the agent page at its connect section.</summary>
    public const string AgentConnectRoute = "/agent#sec-connect";

    /// <summary>
    /// Logic counts as done once any of variables, alarms or actions exists; every other flag needs
    /// a count above zero.
    /// </summary>
    public static WelcomeProgress Read(int devices, int variables, int alarms, int actions, int models, int screens, int localUsers, bool agentAccessOn) =>
        new(devices > 0, variables > 0 || alarms > 0 || actions > 0, models > 0, screens > 0, localUsers > 0, agentAccessOn);
}
