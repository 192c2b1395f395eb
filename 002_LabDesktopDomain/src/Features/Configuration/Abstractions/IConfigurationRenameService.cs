/*
 * Contract for renaming a configuration item picked by kind and id, with a preview call taking the
 * same arguments, and for moving a device to a folder path; both changing calls return an int.
 */
using Lab.Desktop.Domain.Features.Configuration.Primitives;

namespace Lab.Desktop.Domain.Features.Configuration.Abstractions;

public interface IConfigurationRenameService
{
    Task<ConfigurationRenamePreview> PreviewAsync(
        ConfigurationRenameKind kind,
        Guid id,
        string? newName,
        CancellationToken cancellationToken = default);

    Task<int> RenameAsync(
        ConfigurationRenameKind kind,
        Guid id,
        string? newName,
        CancellationToken cancellationToken = default);

    Task<int> RefileDeviceAsync(
        Guid deviceId,
        string? folderPath,
        CancellationToken cancellationToken = default);
}
