using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Web.Components.Shared.Inputs;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
}
