/*
 * Turns an ECDsa key into a JSON object holding the curve OID and base64 coordinates, and rebuilds
 * a key from such an object. WriteJson exports the key parameters and serializes an anonymous
 * object with lowercase names, while ReadJson deserializes into KeyObj and passes the decoded
 * values to ECDsa.Create.
 */
using System.Security.Cryptography;

using Newtonsoft.Json;

namespace Matter.Core;

/// <summary>Serializes an ECDsa key as {"curve":"&lt;oid&gt;","x":"...","y":"...","d":"..."} (base64 raw coordinates), round-trippable via ECDsa.Create(ECParameters).</summary>
public class ECDsaJsonConverter : JsonConverter<ECDsa>
{
    private readonly bool _publicKeyOnly;
    /// <summary>
    /// Defaults to including the private scalar d.
    /// </summary>
    public ECDsaJsonConverter() : this(false) { }
    public ECDsaJsonConverter(bool publicKeyOnly) { _publicKeyOnly = publicKeyOnly; }

    public override void WriteJson(JsonWriter writer, ECDsa? value, JsonSerializer serializer)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Exporting without private parameters leaves D null, so d is written as null.
        var p = value.ExportParameters(!_publicKeyOnly);
        var obj = new
        {
            curve = p.Curve.Oid.Value,
            x = Convert.ToBase64String(p.Q.X!),
            y = Convert.ToBase64String(p.Q.Y!),
            d = p.D != null ? Convert.ToBase64String(p.D) : null
        };
        serializer.Serialize(writer, obj);
    }

    public override ECDsa? ReadJson(JsonReader reader, Type objectType, ECDsa? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null) return null;
        var t = serializer.Deserialize<KeyObj>(reader) ?? throw new JsonSerializationException("Expected an EC key object.");
        // A missing x or y decodes to an empty array here rather than raising an error; only a
        // missing curve is rejected at this step.
        var p = new ECParameters { Curve = ECCurve.CreateFromOid(new Oid(t.Curve ?? throw new JsonSerializationException("EC key object has no curve."))),
            Q = new ECPoint { X = Convert.FromBase64String(t.X ?? string.Empty), Y = Convert.FromBase64String(t.Y ?? string.Empty) },
            D = t.D != null ? Convert.FromBase64String(t.D) : null };
        return ECDsa.Create(p);
    }

    private class KeyObj { public string? Curve { get; set; } public string? X { get; set; } public string? Y { get; set; } public string? D { get; set; } }
}
