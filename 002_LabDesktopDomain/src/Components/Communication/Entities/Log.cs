/*
 * A log entry whose four required members must be set in the object initializer, with init-only
 * properties that cannot change afterwards. The optional members carry context such as asset, tag,
 * session and run.
 */
using D = Lab.Desktop.Domain;
using Pr = Lab.Desktop.Domain.Components.Communication.Primitives;
namespace Lab.Desktop.Domain.Components.Communication.Entities;

public sealed class Log
{
    public required DateTimeOffset TimestampUtc { get; init; }

    public required Pr.LogSeverity Severity { get; init; }

    public required string Message { get; init; }

    public required string Component { get; init; }

    public string? Exception { get; init; }

    public string? Logger { get; init; }

    public Pr.LogSource? Origin { get; init; }

    public string? AssetName { get; init; }

    public string? TagName { get; init; }

    public string? Operation { get; init; }

    public string? Client { get; init; }

    public string? Session { get; init; }

    public string? Unit { get; init; }

    public string? Procedure { get; init; }

    public string? RunId { get; init; }

    public string? RemoteDevice { get; init; }

}
