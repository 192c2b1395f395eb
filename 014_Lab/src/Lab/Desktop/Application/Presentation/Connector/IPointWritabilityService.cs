using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
/// The writability registry: for the drivers whose control network says which points it takes
/// writes to, why a point refuses writing.
/// </summary>
public interface IPointWritabilityService
{
    /// <summary>Whether the registry answers for points of <paramref name="driver"/>.</summary>
    bool Answers(DriverKind driver);

    /// <summary>Why the point at <paramref name="address"/> refuses writing, or <c>null</c> when it takes writes.</summary>
    PointWriteRefusal? WriteRefusal(DriverKind driver, string address);
}
