using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector
{
    /// <summary>
    /// The transport and notation a generic tag is read under, with the fixed message length when there
    /// is one. They travel as one value so that a declaration keeps them together.
    /// </summary>
    public readonly record struct GenericTagContext(GenericTransport Transport, GenericNotation Notation, int? FixedMessageCharacters)
    {
    }
}
