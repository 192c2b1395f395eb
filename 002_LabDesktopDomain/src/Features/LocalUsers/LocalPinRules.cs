using System.Linq;
using Lab.Desktop.Domain.Features.LocalUsers.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Domain.Features.LocalUsers;

/// <summary>
/// The shape of a station PIN. Pure, so it is testable here; hashing and
/// storage live elsewhere.
/// </summary>
public static class LocalPinRules
{
    public const int MinLength = 4;
    public const int MaxLength = 6;

    /// <summary>
    /// Counts UTF-16 characters and accepts only '0' to '9'. Surrounding spaces are not trimmed, so
    /// " 1234" fails, and null fails.
    /// </summary>
    public static bool IsWellFormed(string? pin)
    {
        return pin is not null
            && pin.Length is >= MinLength and <= MaxLength
            && pin.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Throws <see cref="LocalUserException"/> with the worded reason unless
    /// <paramref name="pin"/> is well-formed. The shared guard for every
    /// PIN-setting path, so the rule has one home.
    /// </summary>
    public static void Require(string? pin)
    {
        if (!IsWellFormed(pin))
        {
            // The two bounds fill the {0} and {1} of the PIN sentence.
            throw new LocalUserException(
                LocalUserRefusal.For(LocalUserRefusalReason.PinShape, MinLength, MaxLength));
        }
    }
}
