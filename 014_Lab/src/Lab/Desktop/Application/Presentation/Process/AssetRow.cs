/*
 * Immutable record holding an asset's id, name, path and system flag.
 */
namespace Lab.Desktop.Application.Presentation.Process;

public sealed record AssetRow(Guid Id, string Name, string Path, bool IsSystem);
