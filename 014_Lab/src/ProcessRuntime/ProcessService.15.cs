using Admission;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;

namespace ProcessRuntime;

internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{
}
