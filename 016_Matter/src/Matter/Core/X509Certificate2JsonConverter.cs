/*
 * Stores a certificate as a single base64 string of its PKCS#12 export with an empty password, and
 * loads it back with that same password.
 */
using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json;

namespace Matter.Core;

/// <summary>
/// Serializes an <see cref="X509Certificate2"/> as a base64-encoded PKCS#12 blob (<see
/// cref="X509ContentType.Pfx"/>) and reconstructs it on read.
/// </summary>
public class X509Certificate2JsonConverter : JsonConverter<X509Certificate2>
{
    public override void WriteJson(JsonWriter writer, X509Certificate2? value, JsonSerializer serializer)
    {
        ArgumentNullException.ThrowIfNull(value);
        // A null certificate throws rather than writing a JSON null.
        writer.WriteValue(Convert.ToBase64String(value.Export(X509ContentType.Pfx, string.Empty)));
    }

    /// <summary>
    /// Exportable lets WriteJson write the loaded certificate out again, and EphemeralKeySet keeps
    /// the private key in memory.
    /// </summary>
    public override X509Certificate2 ReadJson(JsonReader reader, Type objectType, X509Certificate2? existingValue,
        bool hasExistingValue, JsonSerializer serializer)
        => X509CertificateLoader.LoadPkcs12(
            Convert.FromBase64String((string)(reader.Value ?? throw new JsonSerializationException("Expected a base64 certificate string."))),
            password: string.Empty,
            keyStorageFlags: X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
}
