namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>How a whole file that carries bytes of its own is decoded as text: by its byte-order mark where it has one, or as one of the two encodings such a file is given in practice.</summary>
public enum FileTextEncoding
{
    /// <summary>
    /// Automatic is the default; it goes by the byte-order mark where there is one.
    /// </summary>
    Automatic,
    Utf8,
    Windows1252
}
