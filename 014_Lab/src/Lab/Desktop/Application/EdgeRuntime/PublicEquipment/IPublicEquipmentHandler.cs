namespace Lab.Desktop.Application.EdgeRuntime.PublicEquipment;

/// <summary>
/// The runtime that answers the public equipment requests once it is bound to the <see cref="PublicEquipmentDispatcher"/>:
/// the dispatcher hands each write and call on to it while it is bound, and refuses them while none is.
/// </summary>
public interface IPublicEquipmentHandler : IPublicEquipmentPort
{
}
