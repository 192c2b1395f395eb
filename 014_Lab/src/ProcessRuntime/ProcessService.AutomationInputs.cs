/*
 * Holds the private nested data shapes the process service uses for automation inputs. They cover
 * a procedure selection result, a resolved procedure context, an automation metadata snapshot and
 * a command source item built from a tag, a variable or a bare name. They also include an observer
 * configuration struct whose equality operators go through Equals and whose ToString writes every
 * field.
 */
using System.Text;
using Admission;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
namespace ProcessRuntime;
internal sealed partial class ProcessService : IProcessService, IRuntimeProcessLifecycle, IOccurrenceEpisodeReader, IOccurrenceWatcher, IAsyncDisposable
{

    private readonly record struct ProcedureSelection(long? Code, Procedure? Procedure, bool SelectorQualityGood, string? Reason);
    private sealed record ProcedureContext(ProcessModel Model, Procedure Procedure, Unit Unit, Datalog Datalog);
    private sealed record AutomationMetadataSnapshot(IReadOnlyDictionary<string, string> Values, IReadOnlyCollection<Guid> AutomaticFieldIds, IReadOnlyList<UnitAutomationMetadataStatus> Statuses, bool Valid, string? Reason, string? Warning)
    {
        /// <summary>
        /// Builds an invalid snapshot that carries only the given reason, with empty values, field
        /// ids and statuses and a null warning.
        /// </summary>
        public static AutomationMetadataSnapshot FromReason(string reason) => new(new Dictionary<string, string>(), Array.Empty<Guid>(), Array.Empty<UnitAutomationMetadataStatus>(), false, reason, null);
    }

    private readonly record struct CommandSourceItem(string Name, object? Value, bool QualityGood, bool BooleanDeclared, bool IntegerDeclared, bool NumericDeclared)
    {
        /// <summary>
        /// The item name uses the tag's Alias when set and otherwise its Name. NumericDeclared is
        /// true for integer types and also for Float and Double, so a Float tag counts as numeric
        /// whatever IsIntegerType returns.
        /// </summary>
        public static CommandSourceItem FromTag(Tag tag, object? value, bool QualityGood) => new(tag.Alias ?? tag.Name, value, QualityGood, tag.OpcUaType == OpcUaDataType.Boolean, IsIntegerType(tag.OpcUaType), IsIntegerType(tag.OpcUaType) || tag.OpcUaType is OpcUaDataType.Float or OpcUaDataType.Double);
        /// <summary>
        /// For variables, Integer counts as both integer and numeric, Real only as numeric, and
        /// Bool only as boolean.
        /// </summary>
        public static CommandSourceItem FromVariable(VariableDefinition contract, object? value, bool QualityGood) => new(contract.Name, value, QualityGood, contract.OutputType == ApplicationDataType.Bool, contract.OutputType == ApplicationDataType.Integer, contract.OutputType is ApplicationDataType.Integer or ApplicationDataType.Real);
        /// <summary>
        /// A bare name gives an item with no value, bad quality and no declared type, so every type
        /// flag is false.
        /// </summary>
        public static CommandSourceItem FromName(string name) => new(name, null, false, false, false, false);
    }

    private readonly partial struct AlwaysObserverConfiguration : IEquatable<AlwaysObserverConfiguration>
    {
        private readonly string? condition;
        private readonly int onDelayMs;
        private readonly int offDelayMs;
        private readonly OccurrenceArmedMode armedMode;
        private readonly bool enabled;
        private readonly string? channelIdList;

        /// <summary>
        /// Each parameter is stored in its matching field; ReferencedChannelIds goes into
        /// channelIdList.
        /// </summary>
        public AlwaysObserverConfiguration(string? Condition, int OnDelayMs, int OffDelayMs, OccurrenceArmedMode ArmedMode, bool Enabled, string? ReferencedChannelIds)
        {
            condition = Condition;
            onDelayMs = OnDelayMs;
            offDelayMs = OffDelayMs;
            armedMode = ArmedMode;
            enabled = Enabled;
            channelIdList = ReferencedChannelIds;
        }

        public string? Condition { get => condition; init => condition = value; }
        public int OnDelayMs { get => onDelayMs; init => onDelayMs = value; }
        public int OffDelayMs { get => offDelayMs; init => offDelayMs = value; }
        public OccurrenceArmedMode ArmedMode { get => armedMode; init => armedMode = value; }
        public bool Enabled { get => enabled; init => enabled = value; }
        public string? ReferencedChannelIds { get => channelIdList; init => channelIdList = value; }

        /// <summary>
        /// The output looks like "AlwaysObserverConfiguration { Condition = x, OnDelayMs = 100,
        /// ..., ReferencedChannelIds = y }". AppendFields always returns true, so a space always
        /// comes before the closing brace.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("AlwaysObserverConfiguration");
            builder.Append(" { ");
            if (AppendFields(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendFields(StringBuilder builder)
        {
            // A null Condition or ReferencedChannelIds appends nothing, which leaves text such as
            // "Condition = , OnDelayMs = 0".
            builder.Append("Condition = ").Append(Condition);
            builder.Append(", OnDelayMs = ").Append(OnDelayMs.ToString());
            builder.Append(", OffDelayMs = ").Append(OffDelayMs.ToString());
            builder.Append(", ArmedMode = ").Append(ArmedMode.ToString());
            builder.Append(", Enabled = ").Append(Enabled.ToString());
            builder.Append(", ReferencedChannelIds = ").Append(ReferencedChannelIds);
            return true;
        }

        /// <summary>
        /// Defined as the negation of ==, so the two operators always agree with Equals.
        /// </summary>
        public static bool operator !=(AlwaysObserverConfiguration left, AlwaysObserverConfiguration right) => !(left == right);

        public static bool operator ==(AlwaysObserverConfiguration left, AlwaysObserverConfiguration right) => left.Equals(right);
    }
}
