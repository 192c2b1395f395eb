namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Where the tree lands on a row — the row itself marked, and every node that
/// has to be opened to reach it.
/// </summary>
public sealed record ConnectorLanding(object Page, object Marked, IReadOnlyList<object> Open);
