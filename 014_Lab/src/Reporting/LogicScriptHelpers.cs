using Jint.Runtime.Interop;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Reporting;

/// <summary>
/// Verifies that complete expression addresses resolve to exact non-folder logic points and that
/// member completions after those addresses correspond to the members the points expose.
/// </summary>
internal static class LogicScriptHelpers
{
    /// <summary>Resolves a resolved expression address to the script object bound at that address.</summary>
    public static object CreateScriptPoint(Lab.Desktop.Domain.Features.Logic.Primitives.LogicPointHandle handle)
    {
        // The order of the cases matters: a handle whose target fits none of the point types falls
        // through to a plain value read, and IsPlainValue treats exactly that fallthrough case as
        // a plain value.
        return handle.Target switch
        {
            Tag tag => new Lab.Desktop.Application.Services.Logic.TagScriptPoint(
                tag,
                handle.TagReading ?? tag.Snapshot()),
            Lab.Desktop.Application.Services.Logic.ProcessChannelScriptPoint point => point.Pin(),
            VariableDefinition variable => new Lab.Desktop.Application.Services.Logic.VariableScriptPoint(
                variable,
                handle.VariableReading ?? variable.Snapshot()),
            AlarmDefinition => handle.Target,
            _ => handle.ReadValue()
        };
    }

    /// <summary>Indicates whether <paramref name="handle"/> represents a terminal scalar read.</summary>
    public static bool IsPlainValue(Lab.Desktop.Domain.Features.Logic.Primitives.LogicPointHandle handle)
    {
        // Must list the same target types that CreateScriptPoint wraps. A type added there but not
        // here would be reported as a plain value.
        return handle.Target is not (Tag or Lab.Desktop.Application.Services.Logic.ProcessChannelScriptPoint or VariableDefinition or AlarmDefinition);
    }

    /// <summary>Indicates whether <paramref name="member"/> is a value property read member.</summary>
    public static bool IsReadableMember(string member) =>
        TagMemberNames.Contains(member)
        || VariableMemberNames.Contains(member)
        || AlarmMemberNames.Contains(member);

    /// <summary>
    /// Returns a diagnostic if a complete readable address is followed by a reserved value
    /// expression.
    /// </summary>
    /// <remarks>
    /// Only the resolved prefix of a candidate is considered.
    /// </remarks>
    public static string FindMemberOnValueError(
        System.Collections.Generic.IEnumerable<LogicPath> candidates,
        Lab.Desktop.Domain.Features.Logic.Abstractions.ILogicAddressSpace addressSpace,
        Microsoft.Extensions.Localization.IStringLocalizer<LogicStrings> localizer)
    {
        // The first candidate that produces an error wins, and later candidates are not examined.
        foreach (LogicPath candidate in candidates)
        {
            // Uses the longest prefix that resolves, so any remaining segment is what the script
            // applies to the point.
            LogicAddress address = candidate.ResolveAddress(addressSpace);

            // A candidate with no segment after its address has no member to check.
            if (candidate.Segments.Count <= address.Segments.Count)
                continue;

            // Only the member right after the address is checked. Deeper segments are ignored.
            string next = candidate.Segments[address.Segments.Count];

            // A member name from any point kind counts, because the point kind is not yet known at
            // this step.
            if (!IsReadableMember(next))
                continue;

            LogicPointHandle point = addressSpace.Resolve(address);

            // Unresolved addresses and structured points such as tags or alarms are skipped. Only
            // plain values produce the diagnostic.
            if (point is null || !IsPlainValue(point))
                continue;

            // The localized text receives the address text and the offending member, in that
            // order.
            return localizer["Expression_MemberOnValue", address.ToExpressionText(), next];
        }

        // Null means none of the candidates applied a member to a plain value.
        return null;
    }

    #region Fields

    /// <summary>
    /// Quality, timestamp and value-shape names common to tag and process-channel point properties.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> TagMemberNames =
        new(System.StringComparer.Ordinal)
        {
            "Value",
            "ValueRaw",
            "ValueObject",
            "ValueScaled",
            "ValueCalibrated",
            "ValueLimited",
            "ValueRounded",
            "ValueToBool",
            "ValueToInteger",
            "ValueToReal",
            "ValueToString",
            "ValueToDateTime",
            "State",
            "SourceTimeStamp",
            "ApplicationTimeStamp",
            "Name",
            "EngineeringUnit"
        };

    /// <summary>
    /// Value-shape names exported by variables. Variables expose no channel quality or source
    /// timestamp, so those names are excluded.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> VariableMemberNames =
        new(System.StringComparer.Ordinal)
        {
            "Value",
            "ValueToBool",
            "ValueToInteger",
            "ValueToReal",
            "ValueToString",
            "ValueToDateTime",
            "State",
            "ApplicationTimeStamp",
            "Name",
            "EngineeringUnit"
        };

    /// <summary>Member names exported by alarms.</summary>
    public static readonly System.Collections.Generic.HashSet<string> AlarmMemberNames =
        new(System.StringComparer.Ordinal)
        {
            "IsActive",
            "IsAcked",
            "CurrentState",
            "State",
            "ActiveSince",
            "LastTransitionAt",
            "Name"
        };

    #endregion

    #region Micro-Classes

    /// <summary>Passes timestamps to the script engine as UTC date-times.</summary>
    public sealed class DateTimeOffsetConverter : Jint.Runtime.Interop.IObjectConverter
    {
        /// <summary>
        /// Stateless, so a single shared instance can be registered with every engine.
        /// </summary>
        public static readonly LogicScriptHelpers.DateTimeOffsetConverter Instance = new LogicScriptHelpers.DateTimeOffsetConverter();

        public bool TryConvert(Jint.Engine engine, object value, out Jint.Native.JsValue result)
        {
            if (value is System.DateTimeOffset timestamp)
            {
                // UtcDateTime drops the offset, so the script sees the same instant expressed in
                // UTC.
                result = Jint.Native.JsValue.FromObject(engine, timestamp.UtcDateTime);

                return true;
            }

            // Returning false lets the engine's default conversion handle any other value type.
            result = Jint.Native.JsValue.Undefined;

            return false;
        }
    }

    /// <summary>Widens single-precision values to double before they reach the script engine.</summary>
    public sealed class FloatConverter : Jint.Runtime.Interop.IObjectConverter
    {
        public static readonly LogicScriptHelpers.FloatConverter Instance = new LogicScriptHelpers.FloatConverter();

        public bool TryConvert(Jint.Engine engine, object value, out Jint.Native.JsValue result)
        {
            if (value is float number)
            {
                // Widening goes through the shared conversion helper, so script numbers match
                // those the rest of the application reports.
                result = Jint.Native.JsValue.FromObject(
                    engine,
                    Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.WidenFloat(number));

                return true;
            }

            result = Jint.Native.JsValue.Undefined;

            return false;
        }
    }

    #endregion
}
