using System.Globalization;
using System.Numerics;

namespace Matter.Core;

/// <summary>
/// Reads a Matter setup code (Matter Core spec §5.1): the Manual Pairing Code of 11 or 21 digits with its
/// Verhoeff check digit, or the QR payload <c>MT:</c> in Base38. Anything else is refused as a
/// <see cref="MatterPairingInputException"/> on the setup payload.
/// </summary>
internal static class MatterOnboardingPayloadParser
{
    private const string QrPrefix = "MT:";
    private const string Base38Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-.";

    /// <summary>The discovery-capabilities bit of Bluetooth LE (§5.1.1.6).</summary>
    private const int BluetoothCapability = 0x02;

    /// <summary>The passcodes the spec forbids (§5.1.7.1).</summary>
    private static readonly HashSet<uint> InvalidPasscodes =
    [
        0, 11111111, 22222222, 33333333, 44444444, 55555555, 66666666, 77777777, 88888888, 99999999,
        12345678, 87654321,
    ];

    internal static MatterOnboardingPayload Parse(string? setupPayload)
    {
        var text = (setupPayload ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            throw Refused("Enter the device's setup code: its 11 or 21 digit pairing code, or its QR code (MT:...).");
        }

        return text.StartsWith(QrPrefix, StringComparison.OrdinalIgnoreCase)
            ? ParseQr(text[QrPrefix.Length..])
            : ParseManual(text);
    }

    /// <summary>
    /// The Manual Pairing Code (§5.1.4): digit 1 holds the VID/PID flag and the discriminator's top two bits,
    /// digits 2-6 its next two bits and the passcode's low 14 bits, digits 7-10 the passcode's high 13 bits, an
    /// optional 10 digits the vendor and product, and the last digit the Verhoeff check.
    /// </summary>
    private static MatterOnboardingPayload ParseManual(string text)
    {
        var digits = new string(text.Where(static c => c is not ('-' or ' ')).ToArray());
        if (digits.Length is not (11 or 21) || !digits.All(char.IsAsciiDigit))
        {
            throw Refused("A Matter pairing code has 11 or 21 digits.");
        }

        if (!VerhoeffValid(digits))
        {
            throw Refused("The pairing code's check digit does not match; check the digits against the device's label.");
        }

        var first = digits[0] - '0';
        if (first > 7)
        {
            throw Refused("The pairing code's first digit is not one a Matter device uses.");
        }

        var longForm = (first & 0x04) != 0;
        if (longForm != (digits.Length == 21))
        {
            throw Refused("The pairing code's length does not match its first digit.");
        }

        var chunk2 = uint.Parse(digits.AsSpan(1, 5), NumberStyles.None, CultureInfo.InvariantCulture);
        var chunk3 = uint.Parse(digits.AsSpan(6, 4), NumberStyles.None, CultureInfo.InvariantCulture);
        if (chunk2 > 0xFFFF || chunk3 > 0x1FFF)
        {
            throw Refused("The pairing code holds a value no Matter device encodes.");
        }

        var shortDiscriminator = (ushort)(((first & 0x03) << 2) | (int)(chunk2 >> 14));
        var passcode = (chunk2 & 0x3FFF) | (chunk3 << 14);
        CheckPasscode(passcode);
        // The manual code carries no discovery capabilities, so Bluetooth commissioning is not ruled out.
        return new MatterOnboardingPayload(shortDiscriminator, passcode, MatterDiscriminatorKind.Short,
            MatterOnboardingPayloadKind.Manual, supportsBluetoothCommissioning: true);
    }

    /// <summary>
    /// The QR payload (§5.1.3): Base38 text of at least 11 bytes whose bits, least significant first, are the
    /// version (3), vendor id (16), product id (16), commissioning flow (2), discovery capabilities (8),
    /// discriminator (12), passcode (27) and padding (4).
    /// </summary>
    private static MatterOnboardingPayload ParseQr(string base38)
    {
        var bytes = Base38Decode(base38.ToUpperInvariant());
        if (bytes is null || bytes.Length < 11)
        {
            throw Refused("The QR code is not a Matter setup payload.");
        }

        var bits = new BigInteger(bytes.AsSpan(0, 11), isUnsigned: true, isBigEndian: false);
        uint Take(int offset, int count) => (uint)((bits >> offset) & ((BigInteger.One << count) - 1));
        if (Take(0, 3) != 0)
        {
            throw Refused("The QR code's payload version is not one this station reads.");
        }

        var capabilities = Take(37, 8);
        var discriminator = (ushort)Take(45, 12);
        var passcode = Take(57, 27);
        CheckPasscode(passcode);
        return new MatterOnboardingPayload(discriminator, passcode, MatterDiscriminatorKind.Long,
            MatterOnboardingPayloadKind.QrCode, (capabilities & BluetoothCapability) != 0);
    }

    private static void CheckPasscode(uint passcode)
    {
        if (passcode > 99999998 || InvalidPasscodes.Contains(passcode))
        {
            throw Refused("The setup code holds a passcode the Matter specification does not allow.");
        }
    }

    /// <summary>Base38 (§5.1.3.1): 5 characters make 3 bytes, 4 make 2, 2 make 1; least significant first.</summary>
    private static byte[]? Base38Decode(string text)
    {
        var bytes = new List<byte>(text.Length);
        for (var at = 0; at < text.Length; at += 5)
        {
            var chunk = text.Substring(at, Math.Min(5, text.Length - at));
            var count = chunk.Length switch { 5 => 3, 4 => 2, 2 => 1, _ => -1 };
            if (count < 0)
            {
                return null;
            }

            ulong value = 0;
            for (var i = chunk.Length - 1; i >= 0; i--)
            {
                var digit = Base38Alphabet.IndexOf(chunk[i], StringComparison.Ordinal);
                if (digit < 0)
                {
                    return null;
                }

                value = (value * 38) + (ulong)digit;
            }

            if (value >> (8 * count) != 0)
            {
                return null;
            }

            for (var i = 0; i < count; i++)
            {
                bytes.Add((byte)(value >> (8 * i)));
            }
        }

        return [.. bytes];
    }

    private static readonly byte[,] VerhoeffD =
    {
        { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, { 1, 2, 3, 4, 0, 6, 7, 8, 9, 5 }, { 2, 3, 4, 0, 1, 7, 8, 9, 5, 6 },
        { 3, 4, 0, 1, 2, 8, 9, 5, 6, 7 }, { 4, 0, 1, 2, 3, 9, 5, 6, 7, 8 }, { 5, 9, 8, 7, 6, 0, 4, 3, 2, 1 },
        { 6, 5, 9, 8, 7, 1, 0, 4, 3, 2 }, { 7, 6, 5, 9, 8, 2, 1, 0, 4, 3 }, { 8, 7, 6, 5, 9, 3, 2, 1, 0, 4 },
        { 9, 8, 7, 6, 5, 4, 3, 2, 1, 0 },
    };

    private static readonly byte[,] VerhoeffP =
    {
        { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, { 1, 5, 7, 6, 2, 8, 3, 0, 9, 4 }, { 5, 8, 0, 3, 7, 9, 6, 1, 4, 2 },
        { 8, 9, 1, 6, 0, 4, 3, 5, 2, 7 }, { 9, 4, 5, 3, 1, 2, 6, 8, 7, 0 }, { 4, 2, 8, 6, 5, 7, 3, 9, 0, 1 },
        { 2, 7, 9, 3, 8, 0, 6, 4, 1, 5 }, { 7, 0, 4, 6, 9, 1, 3, 2, 5, 8 },
    };

    /// <summary>Whether the last digit is the Verhoeff check digit of the others.</summary>
    private static bool VerhoeffValid(string digits)
    {
        var check = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            check = VerhoeffD[check, VerhoeffP[i % 8, digits[digits.Length - 1 - i] - '0']];
        }

        return check == 0;
    }

    private static MatterPairingInputException Refused(string message) =>
        new(MatterPairingInputField.SetupPayload, message);
}
