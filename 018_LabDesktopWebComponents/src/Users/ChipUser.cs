namespace Lab.Desktop.Web.Components;

/// <summary>
/// One sign-in candidate as the user chip and the sign-in panel show it: who it is, whether a PIN
/// is asked for, and whether it is the station's master account.
/// </summary>
public sealed record ChipUser(Guid Id, string Name, bool HasPin, bool IsMaster);
