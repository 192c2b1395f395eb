namespace App.Validation;

/// <summary>What <see cref="LicenseVerifier"/> found a station licence key to be. Only <see cref="Valid"/> licenses the station.</summary>
public enum LicenseKeyVerdict
{
    Valid,
    Missing,
    Malformed,
    UnknownKey,
    BadSignature,
    WrongType,
    OtherStation,
    Expired,
    NotCovered,
    NotLicensed,
}
