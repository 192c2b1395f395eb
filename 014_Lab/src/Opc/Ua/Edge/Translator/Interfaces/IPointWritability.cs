using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>A driver that can say, from a point's address alone, why the point refuses writing.</summary>
public interface IPointWritability
{
    /// <summary>Why the point at <paramref name="address"/> refuses writing, or <c>null</c> when it takes writes.</summary>
    PointWriteRefusal? WriteRefusal(string address);
}
