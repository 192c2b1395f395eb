/*
 * Exposes the current OPC UA served set through one read-only property.
 */
namespace Lab.Desktop.Application.EdgeRuntime.Serving;

public interface IOpcUaServedSetSource
{
    OpcUaServedSet Current { get; }
}
