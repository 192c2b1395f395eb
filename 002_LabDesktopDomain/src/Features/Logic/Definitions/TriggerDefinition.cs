using System;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Definitions
{
    /// <summary>
    /// A configured trigger: its name, interval, kind and the action it runs. It also carries the
    /// runtime's scheduling state (last fire, next due instant, skip count), which is not persisted.
    /// </summary>
    public sealed class TriggerDefinition : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// A fresh id is drawn on construction; the copy constructor keeps it, so only
        /// CreateDetachedCopy carries the source's id over.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public required string Name { get; set; }

        public string? Description { get; set; }

        public Guid? FolderId { get; set; }

        public bool Enabled { get; set; } = true;

        public TriggerKind Kind { get; set; }

        /// <summary>
        /// Milliseconds between fires; nothing here checks that it is positive.
        /// </summary>
        public int IntervalMs { get; set; } = 1000;

        /// <summary>The <see cref="ActionDefinition"/> to run when this trigger fires.</summary>
        public Guid? ActionId { get; set; }

        // The runtime's scheduling state on the trigger.
        private DateTimeOffset? _lastFiredAt;
        /// <summary>
        /// Set only through Schedule, ResetSchedule, RecordFired and RecordSkip, so every change
        /// raises PropertyChanged.
        /// </summary>
        private DateTimeOffset? _nextDueAt;
        private int _skipCount;

        /// <summary>
        /// The application clock's time of the trigger's last fire, or <c>null</c> if it has not
        /// fired this run.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public DateTimeOffset? LastFiredAt => _lastFiredAt;

        /// <summary>
        /// The application clock instant the trigger will next fire, or <c>null</c> while it is
        /// not scheduled.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public DateTimeOffset? NextDueAt => _nextDueAt;

        /// <summary>The number of times firing this trigger has been skipped.</summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int SkipCount => _skipCount;

        /// <summary>
        /// Places the trigger on the wheel at the given application-clock due instant.
        /// </summary>
        public void Schedule(DateTimeOffset nextDue)
        {
            _nextDueAt = nextDue;
            OnPropertyChanged(nameof(NextDueAt));
        }

        /// <summary>
        /// Takes the trigger off the wheel.
        /// </summary>
        public void ResetSchedule()
        {
            _nextDueAt = null;
            OnPropertyChanged(nameof(NextDueAt));
        }

        /// <summary>
        /// Records a firing at the given application-clock instant and sets the next due instant
        /// to <paramref name="nextDue"/>.
        /// </summary>
        public void RecordFired(DateTimeOffset at, DateTimeOffset nextDue)
        {
            _lastFiredAt = at;
            _nextDueAt = nextDue;
            // Both notifications follow both assignments, so a listener reading either property
            // already sees the new pair.
            OnPropertyChanged(nameof(LastFiredAt));
            OnPropertyChanged(nameof(NextDueAt));
        }

        /// <summary>
        /// Records that firing this trigger was skipped, adding one to <see cref="SkipCount"/>,
        /// and sets the next due instant to <paramref name="nextDue"/>.
        /// </summary>
        public void RecordSkip(DateTimeOffset nextDue)
        {
            // Counts skips for the life of this object; nothing here resets it, and the copy
            // methods do not carry it over.
            _skipCount++;
            _nextDueAt = nextDue;
            OnPropertyChanged(nameof(SkipCount));
            OnPropertyChanged(nameof(NextDueAt));
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        /// <summary>
        /// The parameterless constructor, used when materialising a stored trigger.
        /// </summary>
        public TriggerDefinition()
        {
        }

        /// <summary>
        /// Builds a new trigger with the editable state of <paramref name="source"/>. The copy
        /// gets its own <see cref="Id"/>.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
        public TriggerDefinition(TriggerDefinition source)
        {
            // Runtime scheduling state is not copied, so the new trigger starts unscheduled with a
            // skip count of zero.
            CopyStateFrom(source);
        }

        /// <summary>Copies the editable state of <paramref name="source"/> into this trigger.</summary>
        [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(Name))]
        public void CopyStateFrom(TriggerDefinition source)
        {
            // Fails before any field is touched, so a null source never leaves a half-copied
            // trigger.
            _ = source ?? throw new System.ArgumentNullException(nameof(source));
            Name = source.Name;
            Description = source.Description;
            FolderId = source.FolderId;
            Enabled = source.Enabled;
            Kind = source.Kind;
            IntervalMs = source.IntervalMs;
            // Id and the scheduling fields are left as they are; only the editable state moves.
            ActionId = source.ActionId;
        }

        /// <summary>
        /// A copy of this trigger that has kept <see cref="Id"/>.
        /// </summary>
        public TriggerDefinition CreateDetachedCopy()
            => new TriggerDefinition(this) { Id = Id };
    }
}
