/*
 * Maps a schedule stored in the public schema of the raltevex catalog: a named command run over a
 * set of hosts between two dates, starting at a given time, with a frequency, active days and an
 * optional script. Command, frequency and state are stored as text. GetCommand, GetFrequency and
 * GetState parse that text on first call and keep the result in private fields. SetState writes
 * only the cached state.
 */
using Vallalin.Common.Enums;
using NHibernate.Mapping.Attributes;
using System;
using System.Collections.Generic;

namespace Vallalin.Dal.DB.Entities
{
    [Class(Schema = "public", Table = "schedule", Catalog = "raltevex")]
    public class ScheduleEntity
    {
        /// <summary>
        /// Once set, these caches are returned unchanged, so the Get methods do not see later edits
        /// to the Command, Frequency or State text.
        /// </summary>
        private ScheduleCommand? _scheduleCommand;

        private Frequency? _frequency;

        private ScheduleState? _state;

        [Id(Column = "id", Name = nameof(Id), Generator = "sequence")]
        public virtual int Id { get; set; }

        [Property(Column = "name", NotNull = true, Length = 80)]
        public virtual string Name { get; set; }

        [Property(Column = "command", NotNull = true)]
        public virtual string Command { get; set; }

        /// <summary>
        /// Hosts are linked through the schedule_host join table. The save-update cascade saves or
        /// updates the hosts in the set along with the schedule, and extra laziness lets NHibernate
        /// answer some collection calls without loading every host.
        /// </summary>
        [Set(0, Table = "schedule_host", Cascade = "save-update", Lazy = CollectionLazy.Extra)]
        [Key(1, Column = "schedule_id")]
        [ManyToMany(2, ClassType = typeof(HostEntity), Column = "host_id",
            Lazy = RestrictedLaziness.Proxy)]
        public virtual ISet<HostEntity> Hosts { get; set; }
        
        [Property(Column = "from_date", NotNull = true)]
        public virtual DateTime FromDate { get; set; }

        [Property(Column = "to_date")]
        public virtual DateTime? ToDate { get; set; }

        [Property(Column = "start_time", NotNull = true)]
        public virtual DateTime StartTime { get; set; }
        [Property(Column = "last_start_time")]
        public virtual DateTime? LastStartTime { get; set; }

        [Property(Column = "active_days")]
        public virtual string ActiveDays { get; set; }

        [Property(Column = "frequency", NotNull = true)]
        public virtual string Frequency { get; set; }

        [Property(Column = "state", NotNull = true)]
        public virtual string State { get; set; }

        [Property(Column = "description", Length = 250)]
        public virtual string Description { get; set; }

        /// <summary>
        /// New schedules default to running one host at a time.
        /// </summary>
        [Property(Column = "degree_of_parallelism")]
        public virtual int DegreeOfParallelism { get; set; } = 1;

        [Property(Column = "firmware_update_ref")]
        public virtual string FirmwareUpdateRef { get; set; }

        [Property(Column = "script_text")]
        public virtual string ScriptText { get; set; }

        [Property(Column = "script_type")]
        public virtual string ScriptType { get; set; }

        /// <summary>
        /// Parses case-insensitively on every call with no caching. Null or empty text gives null,
        /// and unknown text throws.
        /// </summary>
        public virtual ScriptType? GetScriptType()
        {
            return string.IsNullOrEmpty(ScriptType) ? null : Enum.Parse<ScriptType>(ScriptType, true);
        }

        /// <summary>
        /// This property has no mapping attribute, so it is never stored and is false on every
        /// loaded schedule.
        /// </summary>
        public virtual bool ExecuteImmediately { get; set; } = false;

        public virtual ScheduleCommand GetCommand()
        {
            if (!_scheduleCommand.HasValue)
            {
                // Parsing here is case-sensitive, unlike the parsers in the host entity, and
                // throws for text that matches no member.
                _scheduleCommand =
                    (ScheduleCommand)Enum.Parse(typeof(ScheduleCommand), Command);
            }

            return _scheduleCommand.Value;
        }

        public virtual Frequency GetFrequency()
        {
            if (!_frequency.HasValue)
            {
                _frequency = (Frequency)Enum.Parse(typeof(Frequency), Frequency);
            }

            return _frequency.Value;
        }

        /// <summary>
        /// Used by both GetState and SetState(string), so the two follow the same case-sensitive
        /// rule.
        /// </summary>
        public static ScheduleState ParseState(string state)
        {
            return (ScheduleState)Enum.Parse(typeof(ScheduleState), state);
        }

        public virtual ScheduleState GetState()
        {
            if (!_state.HasValue)
            {
                _state = ParseState(State);
            }

            return _state.Value;
        }

        /// <summary>
        /// Only the cached value changes. The mapped State string keeps its old text, so GetState
        /// returns the new value while State does not.
        /// </summary>
        public virtual void SetState(ScheduleState state)
        {
            _state = state;
        }

        public virtual void SetState(string state)
        {
            // The text is parsed, and any failure thrown, before the cache is touched, so an
            // invalid string leaves the current state as it was.
            SetState(ParseState(state));
        }
    }
}
