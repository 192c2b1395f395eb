namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>A driver whose connections share one transport (a serial line, a broker session) between devices.</summary>
public interface ISharedTransportHealthProvider
{
    /// <summary>The live state of each shared transport the driver holds open.</summary>
    IReadOnlyList<SharedTransportHealthSnapshot> GetSharedTransportHealth();
}
