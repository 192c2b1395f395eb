using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Domain.Features.Logic.Definitions
{
    /// <summary>
    /// A configured variable: its <see cref="Kind"/>, its <see cref="Expression"/> or initial
    /// value, its output type and whether it is <see cref="Retentive"/>. It carries its own
    /// persistence methods (save, load, load all, delete), which take the repository as a
    /// parameter rather than holding it. It also holds the latest runtime value, which is not
    /// persisted.
    /// </summary>
    public sealed class VariableDefinition : System.ComponentModel.INotifyPropertyChanged
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public required string Name { get; set; }

        public string? Description { get; set; }

        public Guid? FolderId { get; set; }

        public VariableKind Kind { get; set; }

        /// <summary>
        /// The application data type of this variable's output — the type its Value takes.
        /// Defaults to <see cref="ApplicationDataType.Real"/>.
        /// </summary>
        public ApplicationDataType OutputType { get; set; } = ApplicationDataType.Real;

        public string? EngineeringUnit { get; set; }

        /// <summary>
        /// For a static variable: the value it holds once initialised, as text, coerced to
        /// <see cref="OutputType"/> by <see cref="ParseInitialValue"/>. Unused for a computed
        /// variable.
        /// </summary>
        public string? InitialValue { get; set; }

        /// <summary>
        /// For a computed variable: the expression that is evaluated to produce its value.
        /// Unused for a static variable.
        /// </summary>
        public string Expression { get; set; } = string.Empty;

        public bool Retentive { get; set; }

        /// <summary>
        /// A stable key for this variable, derived from <see cref="Id"/>, so it does not change
        /// when the variable is renamed.
        /// </summary>
        public string Key => Id.ToString();

        /// <summary>
        /// Whether <see cref="OutputType"/> is a presentation value — Image, Icon or Color.
        /// </summary>
        public bool IsPresentationOutput => OutputType is ApplicationDataType.Image
            or ApplicationDataType.Icon or ApplicationDataType.Color;

        /// <summary>
        /// Whether <see cref="OutputType"/> is a numeric type (Bool, Integer or Real).
        /// </summary>
        public bool IsNumericOutput => OutputType is ApplicationDataType.Bool
            or ApplicationDataType.Integer or ApplicationDataType.Real;

        // The runtime half: the latest value, quality state and timestamp. Read and written
        // under _valueGate.
        private readonly object _valueGate = new object();
        /// <summary>
        /// These three fields change together under _valueGate, so Snapshot never pairs a value
        /// with another write's state or timestamp.
        /// </summary>
        private object? _value;
        private bool _good;
        private DateTimeOffset? _timestamp;

        /// <summary>
        /// The current value, held in memory only; it is not persisted.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public object? Value { get { lock (_valueGate) { return _value; } } }

        /// <summary>
        /// <see cref="Value"/> read as a <em>Bool</em>.
        /// </summary>
        public bool? ValueToBool() => Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.ToBool(Value);

        /// <summary>
        /// <see cref="Value"/> read as an <em>Integer</em>; see <see cref="ValueToBool"/>.
        /// </summary>
        public long? ValueToInteger() => Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.ToInteger(Value);

        /// <summary>
        /// <see cref="Value"/> read as a <em>Real</em>; see <see cref="ValueToBool"/>.
        /// </summary>
        public double? ValueToReal() => Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.ToReal(Value);

        /// <summary>
        /// <see cref="Value"/> read as a <em>String</em>; see <see cref="ValueToBool"/>.
        /// </summary>
        public string? ValueToString() => Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.ToText(Value);

        /// <summary>
        /// <see cref="Value"/> read as a <em>DateTime</em>; see <see cref="ValueToBool"/>.
        /// </summary>
        public DateTimeOffset? ValueToDateTime() => Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.ToDateTime(Value);

        /// <summary>Whether the last evaluation produced a good value.</summary>
        public bool State() { lock (_valueGate) { return _good; } }

        /// <summary>When the value was last set, by the application clock, or <c>null</c> if it has not been set.</summary>
        public DateTimeOffset? ApplicationTimeStamp() { lock (_valueGate) { return _timestamp; } }

        /// <summary>
        /// The whole runtime state at one moment — value, state, and timestamp as one consistent triple.
        /// </summary>
        public VariableSnapshot Snapshot()
        {
            // Reading Value, State() and ApplicationTimeStamp() one after another takes three
            // locks and can mix two writes; this takes one.
            lock (_valueGate) { return new VariableSnapshot(_value, _good, _timestamp); }
        }

        // ---------------------------------------------------------------
        // Value helpers. These move on plain values; the variable's own
        // OutputType decides how a raw value is coerced.
        // ---------------------------------------------------------------

        /// <summary>Coerces <paramref name="value"/> to this variable's <see cref="OutputType"/>, or <c>null</c> if it cannot be represented.</summary>
        public object? CoerceToOutputType(object? value) => OutputType switch
        {
            ApplicationDataType.Bool => Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.ToBool(value),
            ApplicationDataType.Integer => Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.ToInteger(value),
            ApplicationDataType.Real => Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.ToReal(value),
            ApplicationDataType.String => Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.ToText(value),
            ApplicationDataType.DateTime => Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.ToDateTime(value),
            ApplicationDataType.Image or ApplicationDataType.Icon or ApplicationDataType.Color => Lab.Desktop.Domain.Components.Communication.Primitives.ValueConversion.ToText(value),
            _ => null
        };

        /// <summary>
        /// The static <see cref="InitialValue"/> coerced to this variable's
        /// <see cref="OutputType"/>. <c>null</c> if it is blank or cannot be represented at that type.
        /// </summary>
        public object? ParseInitialValue()
        {
            // Whitespace counts as blank, so "  " gives null rather than being handed to the
            // converter.
            if (!string.IsNullOrWhiteSpace(InitialValue)) return CoerceToOutputType(InitialValue);
            return null;
        }

        /// <summary>Coerces <paramref name="value"/> to <see cref="OutputType"/> and holds it, stamped with <paramref name="at"/>; the value is good when the coercion succeeded.</summary>
        public void Write(object? value, DateTimeOffset at)
        {
            // Coercion runs outside the lock, so a slow conversion does not hold up readers.
            var coerced = CoerceToOutputType(value);
            // Quality follows coercion alone: an input that cannot be represented at OutputType
            // stores null and marks the value not good, with the timestamp still moved to at.
            lock (_valueGate) { _value = coerced; _good = coerced is not null; _timestamp = at; }
            // Raised after the lock is released, so a handler that reads Value or calls Snapshot
            // does not run while the gate is held.
            RaiseValueChanged();
        }

        /// <summary>Records the outcome of evaluating this variable: sets the held value, quality state and evaluation time. Unlike <see cref="Write"/>, no coercion is applied.</summary>
        public void SetEvaluation(object? value, bool good, DateTimeOffset at)
        {
            // The caller's value and quality are stored as given, so an evaluator can report a
            // non-null value as not good, or null as good.
            lock (_valueGate) { _value = value; _good = good; _timestamp = at; }
            RaiseValueChanged();
        }

        /// <summary>Puts the held value back to none: no value, not good, no timestamp.</summary>
        public void ClearRuntime()
        {
            // Listeners are told even when the value was already empty.
            lock (_valueGate) { _value = null; _good = false; _timestamp = null; }
            RaiseValueChanged();
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        /// <summary>Raises <c>PropertyChanged("Value")</c> for <see cref="Write"/>/<see cref="SetEvaluation"/>/<see cref="ClearRuntime"/>.</summary>
        private void RaiseValueChanged() => OnPropertyChanged(nameof(Value));

        // ---------------------------------------------------------------
        // Persistence: save, load, load all, delete. The repository is
        // taken as a parameter, never held as a field.
        // ---------------------------------------------------------------

        public System.Threading.Tasks.Task SaveAsync(
            IVariableRepository repository, System.Threading.CancellationToken cancellationToken = default)
            => repository.SaveAsync(this, cancellationToken);

        /// <summary>
        /// Completes with null when the repository finds no variable with this id.
        /// </summary>
        public static System.Threading.Tasks.Task<VariableDefinition?> LoadAsync(
            Guid id, IVariableRepository repository,
            System.Threading.CancellationToken cancellationToken = default)
            => repository.GetAsync(id, cancellationToken);

        public static System.Threading.Tasks.Task<IReadOnlyList<VariableDefinition>> LoadAllAsync(
            IVariableRepository repository, System.Threading.CancellationToken cancellationToken = default)
            => repository.GetAllAsync(cancellationToken);

        public static System.Threading.Tasks.Task DeleteAsync(
            Guid id, IVariableRepository repository,
            System.Threading.CancellationToken cancellationToken = default)
            => repository.DeleteAsync(id, cancellationToken);

        /// <summary>
        /// The parameterless constructor, used when materialising a stored variable.
        /// </summary>
        public VariableDefinition()
        {
        }

        /// <summary>
        /// Builds a new variable with the editable state of <paramref name="source"/>. The copy
        /// gets its own <see cref="Id"/> and no runtime value.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
        public VariableDefinition(VariableDefinition source)
        {
            // The runtime value, quality and timestamp stay at their defaults, so the copy reports
            // null and not good until written.
            CopyStateFrom(source);
        }

        /// <summary>
        /// Copies the editable state of <paramref name="source"/> into this variable. The
        /// runtime value is not copied.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(Name))]
        public void CopyStateFrom(VariableDefinition source)
        {
            _ = source ?? throw new System.ArgumentNullException(nameof(source));
            Name = source.Name;
            Description = source.Description;
            FolderId = source.FolderId;
            Kind = source.Kind;
            OutputType = source.OutputType;
            EngineeringUnit = source.EngineeringUnit;
            // Expression and InitialValue are both copied whatever the Kind, so changing Kind
            // later still finds the other field's text.
            Expression = source.Expression;
            InitialValue = source.InitialValue;
            Retentive = source.Retentive;
        }

        /// <summary>
        /// A copy of this variable that has kept <see cref="Id"/>.
        /// </summary>
        public VariableDefinition CreateDetachedCopy()
            => new VariableDefinition(this) { Id = Id };
    }
}
