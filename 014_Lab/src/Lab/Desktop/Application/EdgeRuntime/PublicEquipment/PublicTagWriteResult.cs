/*
 * Wraps a tag write status and counts only the Success status as succeeded.
 */
namespace Lab.Desktop.Application.EdgeRuntime.PublicEquipment;

public readonly record struct PublicTagWriteResult(PublicTagWriteStatus Status)
{
    public static PublicTagWriteResult Success { get; } = new(PublicTagWriteStatus.Success);

    public bool Succeeded => Status == PublicTagWriteStatus.Success;
}
