namespace Lab.Desktop.Application.Presentation.RemoteAccess;

/// <summary>
/// What the Remote Access screen shows about the remote binding: whether it is active,
/// whether an address is known, the port, whether the binding was refused and whether
/// the port was fixed at launch.
/// </summary>
public sealed record RemoteAccessBinding(bool Active, bool HasAddress, int Port, bool Refused, bool FixedByLaunch);
