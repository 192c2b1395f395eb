namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using libplctag;
using System;

/// <summary>
/// Tells a real float from the sentinel the native layer returns when it has no value to give.
///
/// <para>
/// A value equal to the sentinel is checked against the tag's status, and a failing status is raised as a
/// <see cref="LibPlcTagException"/> instead of the value.
/// </para>
/// </summary>
internal static class LibPlcTagFloatAnswer
{
    // C's FLT_MIN and DBL_MIN, what the native getters answer when they have no value.
    internal static readonly float NativeFloat32Sentinel = 1.17549435E-38f;
    internal static readonly double NativeFloat64Sentinel = 2.2250738585072014E-308;

    /// <summary>
    /// Equals is used rather than ==, so a NaN sentinel would still match.
    /// </summary>
    internal static float Checked(float value, Func<Status> status) =>
        !value.Equals(NativeFloat32Sentinel) ? value : ThrowIfFailed(value, status);

    internal static double Checked(double value, Func<Status> status) =>
        !value.Equals(NativeFloat64Sentinel) ? value : ThrowIfFailed(value, status);

    private static T ThrowIfFailed<T>(T value, Func<Status> status)
    {
        Status code = status();
        // Any non-negative status, pending included, lets the value through. Only negative codes
        // throw.
        return code >= Status.Ok ? value : throw new LibPlcTagException(code);
    }
}
