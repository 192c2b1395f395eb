/*
 * Derives the CASE handshake keys with HKDF-SHA256, builds and encrypts the Sigma3 message, and
 * decrypts the encrypted part of Sigma2. Each derivation concatenates the IPK with transcript data
 * and passes that as the HKDF salt, with a fixed label as the info. Because of this, the Sigma2
 * key, Sigma3 key and session keys can only be derived in handshake order, as sigma1, sigma2 and
 * sigma3 become available.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Matter.Core;

// Key and transcript derivation for operational CASE.
internal static class CaseCrypto
{
    /// <summary>
    /// Byte length of each AES-CCM key; SessionKeys derives three of these in one HKDF call.
    /// </summary>
    internal const int KeyLength = 16;
    /// <summary>
    /// AES-CCM tag length; a ciphertext is its plaintext length plus these 16 bytes, with the tag
    /// last.
    /// </summary>
    private const int MicLength = 16;

    /// <summary>
    /// Fixed 13-byte nonces, one per message direction, which is the largest nonce AesCcm accepts.
    /// </summary>
    internal static ReadOnlySpan<byte> Sigma2Nonce => "NCASE_Sigma2N"u8;
    internal static ReadOnlySpan<byte> Sigma3Nonce => "NCASE_Sigma3N"u8;

    internal static byte[] Sigma2Key(ReadOnlySpan<byte> sharedSecret, ReadOnlySpan<byte> ipk, ReadOnlySpan<byte> responderRandom, ReadOnlySpan<byte> responderEphemeralPublicKey, ReadOnlySpan<byte> sigma1)
    {
        // The salt is the IPK, responder random, responder ephemeral key, then SHA-256 of sigma1
        // alone; with a 16-byte IPK, 32-byte random and 65-byte key this gives 16+32+65+32 = 145
        // bytes.
        var info = new List<byte>();
        foreach (byte value in ipk)
            info.Add(value);
        foreach (byte value in responderRandom)
            info.Add(value);
        foreach (byte value in responderEphemeralPublicKey)
            info.Add(value);
        info.AddRange(SHA256.HashData(sigma1));

        return Derive(sharedSecret, info.ToArray(), "Sigma2"u8, KeyLength);
    }

    internal static byte[] Sigma3Key(ReadOnlySpan<byte> sharedSecret, ReadOnlySpan<byte> ipk, ReadOnlySpan<byte> sigma1, ReadOnlySpan<byte> sigma2)
    {
        // An empty sigma3 span adds nothing to the hash, so the salt is the IPK followed by
        // SHA-256 of sigma1 then sigma2.
        var info = new byte[ipk.Length + Transcript(sigma1, sigma2, []).Length];
        int offset = 0;
        ipk.CopyTo(info.AsSpan(offset, ipk.Length));
        offset += ipk.Length;
        var transcript = Transcript(sigma1, sigma2, []);
        transcript.CopyTo(info.AsSpan(offset, transcript.Length));
        offset += transcript.Length;
        return Derive(sharedSecret, info, "Sigma3"u8, KeyLength);
    }

    internal static (byte[] I2R, byte[] R2I, byte[] Attestation) SessionKeys(ReadOnlySpan<byte> sharedSecret, ReadOnlySpan<byte> ipk, ReadOnlySpan<byte> sigma1, ReadOnlySpan<byte> sigma2, ReadOnlySpan<byte> sigma3)
    {
        var info = new byte[ipk.Length + Transcript(sigma1, sigma2, sigma3).Length];
        int offset = 0;
        ipk.CopyTo(info.AsSpan(offset, ipk.Length));
        offset += ipk.Length;
        var transcript = Transcript(sigma1, sigma2, sigma3);
        transcript.CopyTo(info.AsSpan(offset, transcript.Length));
        offset += transcript.Length;
        // 48 bytes are cut into the initiator-to-responder, responder-to-initiator and attestation
        // keys, in that order.
        var keys = Derive(sharedSecret, info, "SessionKeys"u8, 3 * KeyLength);
        try
        {
            // Array range slices are copies, so zeroing the combined buffer in finally leaves the
            // returned keys intact.
            return (keys[..KeyLength], keys[KeyLength..(2 * KeyLength)], keys[(2 * KeyLength)..]);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keys);
        }
    }

    // The element signed by CASE. The ICAC, when present, follows the NOC
    // and precedes the two public keys.
    internal static byte[] SignedData(byte[] noc, byte[]? icac, byte[] senderEphemeralPublicKey, byte[] receiverEphemeralPublicKey)
    {
        var tlv = new MatterTLV();
        tlv.AddStructure();
        tlv.AddOctetString(1, noc);
        // A null ICAC drops tag 2 entirely, so the tags run 1, 3, 4.
        if (icac != null)
            tlv.AddOctetString(2, icac);
        tlv.AddOctetString(3, senderEphemeralPublicKey);
        tlv.AddOctetString(4, receiverEphemeralPublicKey);
        tlv.EndContainer();

        return tlv.Serialize();
    }

    // Sigma3 carries this node's operational identity. The signature covers
    // the NOC and both ephemeral public keys.
    internal static byte[] Sigma3(ReadOnlySpan<byte> s3k, byte[] noc, ECDsa operationalKey, byte[] initiatorEphemeralPublicKey, byte[] responderEphemeralPublicKey)
    {
        ArgumentNullException.ThrowIfNull(operationalKey);

        // With no ICAC, the signed structure holds the NOC and the initiator and responder keys in
        // that order; the peer must rebuild the same bytes to verify.
        var data = SignedData(noc, null, initiatorEphemeralPublicKey, responderEphemeralPublicKey);
        // IEEE P1363 format gives fixed-width r followed by s rather than DER.
        var signature = operationalKey.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        var tlv = new MatterTLV();
        tlv.AddStructure();
        tlv.AddOctetString(1, noc);
        tlv.AddOctetString(3, signature);
        tlv.EndContainer();
        var encoded = tlv.Serialize();

        // The first encoded.Length bytes receive the ciphertext and the last 16 receive the tag;
        // no associated data is used.
        var encrypted = new byte[encoded.Length + MicLength];
        using (var aes = new AesCcm(s3k))
        {
            aes.Encrypt(Sigma3Nonce, encoded, encrypted.AsSpan(0, encoded.Length), encrypted.AsSpan(encoded.Length), []);
        }

        // Clears the plaintext TLV holding the NOC and signature once it is encrypted.
        CryptographicOperations.ZeroMemory(encoded);
        var message = new MatterTLV();
        message.AddStructure();
        message.AddOctetString(1, encrypted);
        message.EndContainer();

        return message.Serialize();
    }

    internal static byte[] OpenSigma2(ReadOnlySpan<byte> s2k, ReadOnlySpan<byte> encrypted)
    {
        // At least one plaintext byte is required, so an input of 16 bytes or fewer is rejected.
        if (encrypted.Length <= MicLength)
            throw new CryptographicException("The encrypted part of Sigma2 is shorter than its MIC.");

        var output = new byte[encrypted.Length - MicLength];
        using var aes = new AesCcm(s2k);
        // Decrypt throws on a tag mismatch, so output is returned only after the tag checks.
        aes.Decrypt(Sigma2Nonce, encrypted[..^MicLength], encrypted[^MicLength..], output, []);

        return output;
    }

    // The 65-byte uncompressed public key from an ECDH parameter set.
    internal static byte[] PublicKey(ECParameters parameters)
    {
        var point = parameters.Q;
        // P-256 coordinates are 32 bytes; the 0x04 prefix marks an uncompressed point of 1+32+32 =
        // 65 bytes.
        if (point.X is not { Length: 32 } x || point.Y is not { Length: 32 } y)
            throw new CryptographicException("Expected a P-256 public key.");

        return [0x04, .. x, .. y];
    }

    private static byte[] Transcript(ReadOnlySpan<byte> sigma1, ReadOnlySpan<byte> sigma2, ReadOnlySpan<byte> sigma3)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(sigma1);
        hash.AppendData(sigma2);
        hash.AppendData(sigma3);

        return hash.GetHashAndReset();
    }

    /// <summary>
    /// The shared secret is the HKDF input key material, the concatenated IPK and transcript bytes
    /// are the salt, and the label is the info.
    /// </summary>
    private static byte[] Derive(ReadOnlySpan<byte> sharedSecret, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> info, int length)
    {
        var output = new byte[length];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, output, salt, info);

        return output;
    }
}
