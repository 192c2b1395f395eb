using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector
{
    /// <summary>
    /// A served Modbus point as the map form edits it.
    /// <para>
    /// What the form shows follows <see cref="ModbusPointShape"/> for the row's <see cref="Area"/> and
    /// <see cref="DataType"/>.
    /// </para>
    /// <para>
    /// Autosaves (<see cref="IAutosavedRow{TEntry}"/>).
    /// </para>
    /// </summary>
    public sealed partial class ModbusMapRow : IAutosavedRow<ModbusMapEntry>
    {
        public ModbusMapRow(ModbusMapEntry entry)
        {
            ArgumentNullException.ThrowIfNull(entry);
            Id = entry.Id;
            // LoadFrom also clears Refusal, so a new row starts with no refusal.
            LoadFrom(entry);
        }

        /// <summary>The stored identity. Never edited.</summary>
        public Guid Id { get; }

        public ModbusRegisterEntity Area { get; set; }
        public int Register { get; set; }
        public OpcUaDataType DataType { get; set; }
        public int? Length { get; set; }
        public bool MostSignificantByte { get; set; }
        public bool MostSignificantWord { get; set; }
        /// <summary>
        /// The point's access as the form offers it: <see cref="TagAccessType.ReadOnly"/> or
        /// <see cref="TagAccessType.ReadAndWrite"/>.
        /// </summary>
        public TagAccessType Access { get; set;}

        /// <summary>A configured point's reference - one of the three - or none.</summary>
        public Guid? SourceTagId { get; private set; }
        /// <summary>
        /// At most one of the three source ids is set when the reference is set through SourceKey.
        /// </summary>
        public Guid? SourceVariableId { get; private set; }
        public Guid? SourceAlarmId { get; private set; }
        public ServedAlarmValue AlarmValue { get; set; }

        /// <summary>The refusal the last save got, or none.</summary>
        public ModbusServerRefusal? Refusal { get; set; }

        /// <summary>
        /// The autosave sees a row as refused exactly while a refusal is recorded.
        /// </summary>
        bool IAutosavedRow<ModbusMapEntry>.Refused => Refusal is not null;

        /// <summary>The kind of the row's reference, or none.</summary>
        public ServedSourceKind? SourceKind
        {
            get
            {
                // The order fixes which kind wins if a loaded entry carries more than one id;
                // SourceId follows the same order.
                if (SourceTagId.HasValue) return ServedSourceKind.Tag;
                if (SourceVariableId.HasValue) return ServedSourceKind.Variable;
                if (SourceAlarmId.HasValue) return ServedSourceKind.Alarm;
                return null;
            }
        }

        /// <summary>Whether the row serves an alarm.</summary>
        public bool IsAlarm => SourceKind == ServedSourceKind.Alarm;

        /// <summary>The id of the row's reference, or none.</summary>
        public Guid? SourceId => SourceTagId ?? SourceVariableId ?? SourceAlarmId;

        /// <summary>
        /// The row's source choice as one key (<see cref="ServedSourceChoice.KeyFor"/> holds the shape).
        /// <para>
        /// Setting it replaces the whole reference at once, and an alarm reference makes the point read-only.
        /// </para>
        /// </summary>
        public string SourceKey
        {
            get => ServedSourceChoice.KeyFor(SourceKind, SourceId);
            set
            {
                // All three ids are rewritten, so switching from a tag to a variable clears the
                // tag id.
                var (kind, id) = ServedSourceChoice.Parse(value);
                SourceTagId = kind == ServedSourceKind.Tag ? id : null;
                SourceVariableId = kind == ServedSourceKind.Variable ? id : null;
                SourceAlarmId = kind == ServedSourceKind.Alarm ? id : null;
                // Choosing an alarm forces read-only; choosing anything else leaves the access as
                // it was.
                if (SourceAlarmId != null) Access = TagAccessType.ReadOnly;
            }
        }

        /// <summary>
        /// Whether the alarm value applies: an alarm reference, nothing else.
        /// </summary>
        public bool ShowAlarmValue => IsAlarm;

        /// <summary>
        /// True unless the point is read-only.
        /// </summary>
        public bool Writable
        {
            // Anything other than ReadOnly counts as writable.
            get => Access != TagAccessType.ReadOnly;
        }

        /// <summary>
        /// How many registers the point occupies for its area, type and length.
        /// </summary>
        public int Registers => ModbusPointShape.Registers(Area, DataType, Length);

        /// <summary>The last address this point occupies.</summary>
        public int LastRegister => Register + Registers - 1;

        /// <summary>True when the byte order applies.</summary>
        public bool ShowByteOrder => ModbusPointShape.ByteOrderApplies(Area, DataType);

        /// <summary>True when the word order applies.</summary>
        public bool ShowWordOrder => ModbusPointShape.WordOrderApplies(DataType);

        /// <summary>
        /// True when the length applies. The value is kept under every other type, but only written to
        /// the entry when it applies.
        /// </summary>
        public bool ShowLength => ModbusPointShape.LengthApplies(DataType);

        /// <summary>
        /// True when the area takes writes and the source is not an alarm.
        /// </summary>
        public bool CanTakeWrites => ModbusPointShape.TakesWrites(Area) && !IsAlarm;

        /// <summary>
        /// Runs after the form sets <see cref="DataType"/>; see
        /// <see cref="ModbusPointShape.ClassAfterTypeChange"/> for why the type may move the area.
        /// </summary>
        public void OnTypeChanged()
            => Area = ModbusPointShape.ClassAfterTypeChange(Area, DataType, Access);

        /// <summary>
        /// Runs after the form sets Access; the access may move the point to another area.
        /// </summary>
        public void OnAccessChanged()
            => Area = ModbusPointShape.ClassAfterAccessChange(Area, DataType, Access);

        /// <summary>
        /// Runs after the form sets <see cref="Area"/>: a bit area holds booleans, and an area that
        /// takes no writes is read-only.
        /// </summary>
        public void OnClassChanged()
        {
            // The type is forced before the access check; both rules apply on every area change.
            if (ModbusPointShape.IsBitClass(Area)) DataType = OpcUaDataType.Boolean;
            if (!ModbusPointShape.TakesWrites(Area)) Access = TagAccessType.ReadOnly;
        }

        /// <summary>
        /// Replaces every edited value with the stored entry and clears the refusal.
        /// </summary>
        public void LoadFrom(ModbusMapEntry entry)
        {
            ArgumentNullException.ThrowIfNull(entry);
            Area = entry.Area;
            Register = entry.Register;
            DataType = entry.DataType;
            Length = entry.Length;
            MostSignificantByte = entry.MostSignificantByte;
            MostSignificantWord = entry.MostSignificantWord;
            // The entry keeps only a flag, so any access shown comes back as ReadOnly or
            // ReadWrite.
            Access = entry.Writable ? TagAccessType.ReadAndWrite : TagAccessType.ReadOnly;
            SourceTagId = entry.SourceTagId;
            SourceVariableId = entry.SourceVariableId;
            SourceAlarmId = entry.SourceAlarmId;
            AlarmValue = entry.AlarmValue;
            Refusal = null;
        }

        /// <summary>
        /// Builds the entry from the current values; a length is written only when the type uses
        /// one, otherwise null.
        /// </summary>
        public ModbusMapEntry ToEntry()
        {
            return new ModbusMapEntry
            {
                Id = Id,
                Area = Area,
                Register = Register,
                DataType = DataType,
                Length = ShowLength ? Length : null,
                MostSignificantByte = MostSignificantByte,
                MostSignificantWord = MostSignificantWord,
                Writable = Writable,
                SourceTagId = SourceTagId,
                SourceVariableId = SourceVariableId,
                SourceAlarmId = SourceAlarmId,
                AlarmValue = AlarmValue,
            };
        }

        /// <summary>
        /// What the Access combo offers.
        /// </summary>
        public static IReadOnlyList<TagAccessType> Accesses { get; } =
            [TagAccessType.ReadOnly, TagAccessType.ReadAndWrite];

        /// <summary>
        /// What the alarm value combo offers.
        /// </summary>
        public static IReadOnlyList<ServedAlarmValue> AlarmValues { get; } =
            [ServedAlarmValue.Active, ServedAlarmValue.Active, ServedAlarmValue.State];
    }
}
