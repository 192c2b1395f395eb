using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>A column and the value it must hold — Name, Number and Value in one type, to reach the line it is on.</summary>
    /// <param name="ColumnName">The column the named read sets the key by, or empty when only a number is given.</param>
    /// <param name="ColumnNumber">The column the numbered read sets the key by, otherwise zero.</param>
    /// <param name="Value">The value that column must hold.</param>
    internal sealed record FileKeyRequest(string ColumnName, int ColumnNumber, string Value);
}
