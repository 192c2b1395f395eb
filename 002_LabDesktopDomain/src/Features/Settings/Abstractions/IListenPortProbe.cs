namespace Lab.Desktop.Domain.Features.Settings.Abstractions;

/// <summary>
/// Decides whether a TCP port is free to take before a server is started on
/// it. A port already held by another process reports occupied.
/// </summary>
public interface IListenPortProbe {
  /// <summary>
  /// A port held by another process reports false.
  /// </summary>
  bool
      IsFree(int port);

}
