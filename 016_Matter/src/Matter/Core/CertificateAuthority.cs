using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace Matter.Core;

/// <summary>
/// The root of trust of this station's Fabric: its P-256 root key, which signs the operational
/// certificates (NOCs) of the Fabric, and the helpers CASE needs around it (Matter Core spec §6.5, §4.14.2).
/// </summary>
public sealed class CertificateAuthority
{
    private const string MatterOid = "1.3.6.1.4.1.37244.1.";
    private const string NodeIdOid = MatterOid + "1";
    private const string RootCertificateIdOid = MatterOid + "4";
    private const string FabricIdOid = MatterOid + "5";
    private static readonly DateTimeOffset MatterEpoch = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>The root key pair; its private half signs the certificates this station issues.</summary>
    [JsonConverter(typeof(ECDsaJsonConverter))]
    public ECDsa RootKeyPair { get; set; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>The id of the root certificate, which issued certificates name as their issuer.</summary>
    public ulong RootCertificateId { get; set; }

    /// <summary>A new authority with a fresh root key.</summary>
    internal static CertificateAuthority Create() => new()
    {
        RootKeyPair = ECDsa.Create(ECCurve.NamedCurves.nistP256),
        RootCertificateId = BinaryPrimitives.ReadUInt64BigEndian(RandomNumberGenerator.GetBytes(8)) & 0x7fffffffffffffff,
    };

    /// <summary>The public half of a P-256 key as an uncompressed point: 0x04, X, Y.</summary>
    public byte[] GenerateUncompressed65ByteKey(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var point = key.ExportParameters(false).Q;
        return [0x04, .. point.X!, .. point.Y!];
    }

    /// <summary>
    /// The Destination Identifier of Sigma1 (§4.14.2.4): HMAC-SHA256 keyed with the IPK over the
    /// initiator random, the root public key, the fabric id and the node id (both little-endian).
    /// </summary>
    public byte[] GenerateDestinationId(byte[] ipk, byte[] initiatorRandom, byte[] rootPublicKey, ulong fabricId, ulong nodeId)
    {
        var message = new byte[initiatorRandom.Length + rootPublicKey.Length + 16];
        initiatorRandom.CopyTo(message, 0);
        rootPublicKey.CopyTo(message, initiatorRandom.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(message.AsSpan(initiatorRandom.Length + rootPublicKey.Length), fabricId);
        BinaryPrimitives.WriteUInt64LittleEndian(message.AsSpan(initiatorRandom.Length + rootPublicKey.Length + 8), nodeId);
        return HMACSHA256.HashData(ipk, message);
    }

    /// <summary>A peer's ephemeral public key, given as an uncompressed P-256 point.</summary>
    /// <exception cref="CryptographicException">The bytes are not a point on P-256.</exception>
    public ECDiffieHellman ImportEcdhPublic(byte[] uncompressedPoint)
    {
        ArgumentNullException.ThrowIfNull(uncompressedPoint);
        if (uncompressedPoint.Length != 65 || uncompressedPoint[0] != 0x04)
        {
            throw new CryptographicException("Expected an uncompressed P-256 point.");
        }

        return ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = uncompressedPoint[1..33], Y = uncompressedPoint[33..65] },
        });
    }

    /// <summary>An operational certificate for <paramref name="nodeId"/> of the fabric, over <paramref name="key"/>, signed by the root key.</summary>
    public X509Certificate2 GenerateOperationalCert(ECDsa key, ulong nodeId, ulong fabricId)
    {
        ArgumentNullException.ThrowIfNull(key);
        var subject = new X500DistinguishedNameBuilder();
        subject.Add(NodeIdOid, nodeId.ToString("X16", CultureInfo.InvariantCulture), UniversalTagNumber.UTF8String);
        subject.Add(FabricIdOid, fabricId.ToString("X16", CultureInfo.InvariantCulture), UniversalTagNumber.UTF8String);
        var issuer = new X500DistinguishedNameBuilder();
        issuer.Add(RootCertificateIdOid, RootCertificateId.ToString("X16", CultureInfo.InvariantCulture), UniversalTagNumber.UTF8String);

        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.2"), new Oid("1.3.6.1.5.5.7.3.1")], true));
        var serial = RandomNumberGenerator.GetBytes(8);
        serial[0] &= 0x7f;
        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-1);
        return request.Create(issuer.Build(), X509SignatureGenerator.CreateForECDsa(RootKeyPair), notBefore,
            notBefore.AddYears(10), serial);
    }

    /// <summary>
    /// A certificate in the Matter TLV form (§6.5.2): serial, algorithms, issuer and subject DN
    /// attributes, validity in seconds since 2000, the public key, the extensions and the signature as r||s.
    /// </summary>
    public byte[] GenerateCertMessage(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var tlv = new MatterTLV();
        tlv.AddStructure();
        tlv.AddOctetString(1, certificate.GetSerialNumber().Reverse().ToArray());
        tlv.AddUInt8(2, 1);
        tlv.AddList(3);
        AddNames(tlv, certificate.IssuerName);
        tlv.EndContainer();
        tlv.AddUInt32(4, Seconds(certificate.NotBefore));
        tlv.AddUInt32(5, Seconds(certificate.NotAfter));
        tlv.AddList(6);
        AddNames(tlv, certificate.SubjectName);
        tlv.EndContainer();
        tlv.AddUInt8(7, 1);
        tlv.AddUInt8(8, 1);
        using (var key = certificate.GetECDsaPublicKey() ?? throw new CryptographicException("The certificate holds no EC key."))
        {
            tlv.AddOctetString(9, GenerateUncompressed65ByteKey(key));
        }

        tlv.AddList(10);
        tlv.AddStructure(1);
        tlv.AddBool(1, false);
        tlv.EndContainer();
        tlv.AddUInt8(2, 1);
        tlv.AddArray(3);
        tlv.AddUInt8(null, 2);
        tlv.AddUInt8(null, 1);
        tlv.EndContainer();
        tlv.EndContainer();
        tlv.AddOctetString(11, Signature(certificate.RawData));
        tlv.EndContainer();
        return tlv.Serialize();
    }

    /// <summary>Matter's DN attributes: node id (tag 17), root certificate id (20), fabric id (21).</summary>
    private static void AddNames(MatterTLV tlv, X500DistinguishedName name)
    {
        foreach (var attribute in name.EnumerateRelativeDistinguishedNames())
        {
            var tag = attribute.GetSingleElementType().Value switch
            {
                NodeIdOid => 17,
                RootCertificateIdOid => 20,
                FabricIdOid => 21,
                _ => 0,
            };
            if (tag != 0 && ulong.TryParse(attribute.GetSingleElementValue(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                tlv.AddUInt64(tag, value);
            }
        }
    }

    private static uint Seconds(DateTime time) =>
        (uint)Math.Max(0, (new DateTimeOffset(time.ToUniversalTime(), TimeSpan.Zero) - MatterEpoch).TotalSeconds);

    /// <summary>The certificate's ECDSA signature, from its DER form to the fixed 64-byte r||s.</summary>
    private static byte[] Signature(byte[] certificate)
    {
        var outer = new AsnReader(certificate, AsnEncodingRules.DER).ReadSequence();
        outer.ReadEncodedValue();
        outer.ReadEncodedValue();
        var value = outer.ReadBitString(out _);
        var signature = new AsnReader(value, AsnEncodingRules.DER).ReadSequence();
        var fixedField = new byte[64];
        Write(signature.ReadInteger(), fixedField.AsSpan(0, 32));
        Write(signature.ReadInteger(), fixedField.AsSpan(32, 32));
        return fixedField;
    }

    private static void Write(BigInteger value, Span<byte> destination)
    {
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        bytes.CopyTo(destination[(destination.Length - bytes.Length)..]);
    }
}
