/*
 * Names where update discovery stands, from unknown through a finished download.
 */
namespace Lab.Desktop.Domain.Features.Update.Primitives;

public enum UpdateAvailability
{
    Unknown,
    UpToDate,
    Available,
    Downloaded,
}
