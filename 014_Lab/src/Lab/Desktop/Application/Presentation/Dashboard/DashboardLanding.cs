using System;
using System.Collections.Generic;

namespace Lab.Desktop.Application.Presentation.Dashboard;

/// <summary>
/// Куда приземляется курсор после создания дашборда: на его новую папку,
/// в порядке пути, чтобы меню открылось до курсора.
/// </summary>
public sealed record DashboardLanding(string? FolderPath, Guid Marked, IReadOnlyList<string> Open);
