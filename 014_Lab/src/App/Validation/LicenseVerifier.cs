/*
 * Decides whether an offline-signed station license is acceptable, returning a LicenseKeyVerdict.
 * The payload string is base64url-decoded and its raw bytes must verify against at least one
 * signature whose key id matches a pinned key; only then is the JSON parsed. Checks run in a fixed
 * order, and the first failure sets the verdict: missing input, bad encoding, unknown key, bad
 * signature, then the payload's type and version, station, expiry, licensed flag and covered year.
 * Verify is VerifyDetailed without the covered year. HasCoveredYearClaim only reads the decoded
 * JSON and checks no signature.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Text.Json;
using Lab.Desktop.Domain.Features.Licensing;

namespace App.Validation;

/// <summary>
/// Validates an offline-signed station license: the signature is checked against a pinned key set, then the
/// canonical payload fields are classified.
/// </summary>
internal sealed class LicenseVerifier
{
    /// <summary>
    /// Searched in list order by FindKey, so when two keys share a kid only the first is ever
    /// tried.
    /// </summary>
    private IReadOnlyList<VerificationKey> keys;

    /// <summary>
    /// When null, a coveredYear in the payload is still parsed and reported but can never yield
    /// NotCovered.
    /// </summary>
    private int? buildYear;

    /// <summary>The only accepted document type.</summary>
    internal const string DocumentType = "quadatro.station-license";
    internal const int DocumentVersion = 1;

    /// <param name="keys">Pinned verification key set.</param>
    /// <param name="buildYear">
    /// The running build's year, or <c>null</c> when no build identity applies.
    /// </param>
    public LicenseVerifier(IReadOnlyList<VerificationKey> keys, int? buildYear = null)
    {
        this.keys = keys;
        this.buildYear = buildYear;
    }

    /// <summary>
    /// Classifies <paramref name="license"/> for <paramref name="expectedStationId"/> at <paramref name="nowUtc"/>.
    /// <paramref name="untilUtc"/> is the preserved <c>validUntil</c> when the verdict carries one, otherwise
    /// <see langword="default"/>.
    /// </summary>
    public LicenseKeyVerdict Verify(SignedStationLicense license, Guid expectedStationId, DateTimeOffset nowUtc, out DateTimeOffset untilUtc)
    {
        // The covered year is computed and then dropped; callers who need it use VerifyDetailed.
        int? coveredYear;
        return this.VerifyDetailed(license, expectedStationId, nowUtc, out untilUtc, out coveredYear);
    }

    /// <summary>
    /// <see cref="Verify(SignedStationLicense,Guid,System.DateTimeOffset,out System.DateTimeOffset)"/> plus the
    /// preserved <c>coveredYear</c>. <paramref name="coveredYear"/> is the parsed year when one is present and valid,
    /// otherwise <see langword="null"/>.
    /// </summary>
    public LicenseKeyVerdict VerifyDetailed(SignedStationLicense license, Guid expectedStationId, DateTimeOffset nowUtc, out DateTimeOffset untilUtc, out int? coveredYear)
    {
        // Both outs are reset first because every early return below leaves them at default.
        untilUtc = default;
        coveredYear = default;
        // A null license or an empty payload string reports Missing rather than Malformed.
        if (license == null || string.IsNullOrEmpty(license.Payload))
        {
            return LicenseKeyVerdict.Missing;
        }

        if (!TryDecodeBase64Url(license.Payload, out byte[] payload))
        {
            return LicenseKeyVerdict.Malformed;
        }

        // Distinguishes "no signature names a pinned key" (UnknownKey) from "a pinned key was
        // tried and failed" (BadSignature); for example, one unknown kid plus one known kid with
        // wrong bytes gives BadSignature.
        bool anyKnownKey = false;
        bool verified = false;
        // A null signature list is treated as empty, which ends in UnknownKey.
        foreach (StationLicenseSignature signature in license.Signatures ?? Array.Empty<StationLicenseSignature>())
        {
            if (signature == null)
            {
                continue;
            }

            VerificationKey key = this.FindKey(signature.Kid);
            if (key == null)
            {
                continue;
            }

            anyKnownKey = true;
            // A signature that does not decode as base64url still counts as a known-key attempt,
            // and the loop moves on to the remaining signatures.
            if (TryDecodeBase64Url(signature.Sig, out byte[] signatureBytes) && key.VerifySignature(payload, signatureBytes))
            {
                verified = true;
                break;
            }
        }

        if (!anyKnownKey)
        {
            return LicenseKeyVerdict.UnknownKey;
        }

        if (!verified)
        {
            return LicenseKeyVerdict.BadSignature;
        }

        // Payload fields are read only after the signature check passes, so an unverified payload
        // cannot influence any later verdict.
        return this.ParsePayload(payload, expectedStationId, nowUtc, out untilUtc, out coveredYear);
    }

    /// <summary>
    /// Whether the payload of <paramref name="license"/> carries the <c>coveredYear</c> field. Returns
    /// <see langword="false"/> on any decode or parse error or when the field is absent.
    /// </summary>
    internal static bool HasCoveredYearClaim(SignedStationLicense license)
    {
        // Returns false for a null license or an undecodable payload, and also for a JSON root
        // that is not an object.
        if (license == null || !TryDecodeBase64Url(license.Payload, out byte[] payload))
        {
            return false;
        }

        try
        {
            using (JsonDocument document = JsonDocument.Parse(payload))
            {
                return document.RootElement.ValueKind == JsonValueKind.Object
                       && document.RootElement.TryGetProperty("coveredYear", out _);
            }
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private LicenseKeyVerdict ParsePayload(byte[] payload, Guid expectedStationId, DateTimeOffset nowUtc, out DateTimeOffset untilUtc, out int? coveredYear)
    {
        untilUtc = default;
        coveredYear = default;
        try
        {
            using JsonDocument document = JsonDocument.Parse(payload);
            JsonElement root = document.RootElement;
            // A root array or scalar is Malformed, not WrongType.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return LicenseKeyVerdict.Malformed;
            }

            // A missing or non-matching typ, or a v that is not the integer 1 (for example 2, or
            // the string "1"), gives WrongType.
            if (!root.TryGetProperty("typ", out JsonElement type)
                || type.ValueKind != JsonValueKind.String
                || !type.ValueEquals("quadatro.station-license")
                || !root.TryGetProperty("v", out JsonElement version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out int versionNumber)
                || versionNumber != 1)
            {
                return LicenseKeyVerdict.WrongType;
            }

            // stationId must be a JSON string that parses as a Guid; a number or a bad string is
            // Malformed.
            if (!root.TryGetProperty("stationId", out JsonElement stationIdElement)
                || stationIdElement.ValueKind != JsonValueKind.String
                || !stationIdElement.TryGetGuid(out Guid stationId))
            {
                return LicenseKeyVerdict.Malformed;
            }

            // The station is compared only after the type check, so a foreign document of the
            // wrong type reports WrongType.
            if (stationId != expectedStationId)
            {
                return LicenseKeyVerdict.OtherStation;
            }

            if (!root.TryGetProperty("validUntil", out JsonElement validUntilElement)
                || validUntilElement.ValueKind != JsonValueKind.String
                || !validUntilElement.TryGetDateTimeOffset(out DateTimeOffset validUntil))
            {
                return LicenseKeyVerdict.Malformed;
            }

            // The boundary is exclusive: when nowUtc equals validUntil the license is already
            // Expired. Expiry is checked before the licensed flag and coveredYear, so an expired
            // payload with a bad flag still reports Expired.
            if (nowUtc >= validUntil)
            {
                untilUtc = validUntil;
                return LicenseKeyVerdict.Expired;
            }

            // licensed must be a JSON boolean; a string "true" or a number is Malformed.
            if (!root.TryGetProperty("licensed", out JsonElement licensed)
                || licensed.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return LicenseKeyVerdict.Malformed;
            }

            // coveredYear is optional. When it is present it must be an Int32 number (for example
            // 2025.5 is Malformed), and it is reported even when the verdict is NotCovered or
            // NotLicensed.
            if (root.TryGetProperty("coveredYear", out JsonElement coveredYearElement))
            {
                if (coveredYearElement.ValueKind != JsonValueKind.Number || !coveredYearElement.TryGetInt32(out int covered))
                {
                    return LicenseKeyVerdict.Malformed;
                }

                coveredYear = covered;
                // For example, buildYear 2026 with coveredYear 2025 gives NotCovered and keeps
                // validUntil, while coveredYear 2026 or later passes.
                if (this.buildYear is int build && build > covered)
                {
                    untilUtc = validUntil;
                    return LicenseKeyVerdict.NotCovered;
                }
            }

            // A false flag gives NotLicensed and leaves untilUtc at default.
            if (licensed.ValueKind != JsonValueKind.True)
            {
                return LicenseKeyVerdict.NotLicensed;
            }

            untilUtc = validUntil;
            return LicenseKeyVerdict.Valid;
        }
        catch (JsonException)
        {
            return LicenseKeyVerdict.Malformed;
        }
    }

    /// <summary>
    /// The kid is matched ordinally and case-sensitively; a null or empty kid never matches and is
    /// treated as an unknown key.
    /// </summary>
    private VerificationKey FindKey(string kid)
    {
        if (string.IsNullOrEmpty(kid))
        {
            return null;
        }

        foreach (VerificationKey key in this.keys)
        {
            if (string.Equals(key.Kid, kid, StringComparison.Ordinal))
            {
                return key;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns an empty array with false when the input is empty or is not valid base64url, because
    /// DecodeFromChars throws FormatException on invalid characters.
    /// </summary>
    private static bool TryDecodeBase64Url(string base64Url, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrEmpty(base64Url))
        {
            return false;
        }

        try
        {
            bytes = Base64Url.DecodeFromChars(base64Url.AsSpan());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
