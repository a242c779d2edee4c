/*
 * Converts schedules between the database entity, the API model and the backup form, and works out
 * when a schedule next runs. GetDifferenceBetweenNextExecutionTimeAndNow picks a calculation by
 * frequency, and the daily and weekly paths then push the result past FromDate. A ToDate cutoff or
 * a Complete state turns the result into InfiniteTimeSpan, which GetNextExecutionTime maps to
 * null. GetDiff renders the changed fields as a summary with Russian labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vallalin.Common.ApiModels.Schedule;
using Vallalin.Common.Enums;
using Vallalin.Common.Extensions;
using Vallalin.Dal.Backup.Entities.Dzbackup;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.Dal.Extensions
{
    public static class ScheduleExtensions
    {
        /// <summary>
        /// ActiveDays is a comma-separated list of DayOfWeek names or numbers parsed into a set,
        /// and null or empty gives an empty set. ScheduledStartTime is computed against the current
        /// UTC clock at the moment of mapping.
        /// </summary>
        public static ScheduleModel ToModel(this ScheduleEntity entity)
        {
            return new ScheduleModel
            {
                Id = entity.Id,
                Name = entity.Name,
                Command = entity.GetCommand(),
                FromDate = entity.FromDate,
                ToDate = entity.ToDate,
                StartTime = entity.StartTime,
                LastStartTime = entity.LastStartTime,
                ScheduledStartTime = GetNextExecutionTime(entity),
                ActiveDays = !string.IsNullOrEmpty(entity.ActiveDays)
                    ? entity.ActiveDays.Split(',').Select(x => (DayOfWeek)Enum.Parse(typeof(DayOfWeek), x))
                        .ToHashSet()
                    : new HashSet<DayOfWeek>(),
                Frequency = entity.GetFrequency(),
                State = entity.GetState(),
                Description = entity.Description,
                HostsIds = entity.Hosts.Select(h => h.Id).ToHashSet(),
                FirmwareUpdateRef = entity.FirmwareUpdateRef,
                DegreeOfParallelism = entity.DegreeOfParallelism,
            };
        }

        /// <summary>
        /// ActiveDays is joined as enum names, e.g. Monday,Friday, which ToModel parses back; null
        /// hosts give an empty host set.
        /// </summary>
        public static ScheduleEntity ToEntity(this ScheduleModel model, IList<HostEntity> hosts)
        {
            return new ScheduleEntity
            {
                Id = model.Id,
                Name = model.Name,
                Command = model.Command.ToString("G"),
                FromDate = model.FromDate,
                ToDate = model.ToDate,
                StartTime = model.StartTime,
                LastStartTime = model.LastStartTime,
                ActiveDays = model.ActiveDays != null ? string.Join(',', model.ActiveDays) : string.Empty,
                Frequency = model.Frequency.ToString("G"),
                State = model.State.ToString("G"),
                Description = model.Description,
                Hosts = hosts != null ? hosts.ToHashSet() : new HashSet<HostEntity>(),
                FirmwareUpdateRef = model.FirmwareUpdateRef,
                DegreeOfParallelism = model.DegreeOfParallelism,
            };
        }

        public static TimeSpan GetDifferenceBetweenNextExecutionTimeAndNow(this ScheduleEntity schedule)
        {
            return GetDifferenceBetweenNextExecutionTimeAndNow(schedule, DateTime.UtcNow);
        }

        /// <summary>
        /// InfiniteTimeSpan (minus one millisecond) is the sentinel for no further run, and it is
        /// also kept for any frequency not handled below.
        /// </summary>
        public static TimeSpan GetDifferenceBetweenNextExecutionTimeAndNow(this ScheduleEntity schedule, DateTime utcNow)
        {
            var difference = System.Threading.Timeout.InfiniteTimeSpan;
            if (schedule.GetState() != ScheduleState.Complete)
            {
                switch (schedule.GetFrequency())
                {
                    case Frequency.Once:
                        difference = GetDifferenceBetweenNextExecutionTimeAndNowOnce(schedule, utcNow);
                        break;
                    case Frequency.Daily:
                        difference = GetDifferenceBetweenNextExecutionTimeAndNowDaily(schedule, utcNow);
                        break;
                    case Frequency.Weekly:
                        difference = GetDifferenceBetweenNextExecutionTimeAndNowWeekly(schedule, utcNow);
                        break;
                }

                // A run landing at or after ToDate is dropped: with ToDate at 18:00 and a computed
                // next run at 18:00, the result is infinite.
                if (schedule.ToDate.HasValue)
                {
                    var nextScheduleTime = utcNow + difference;
                    if (nextScheduleTime >= schedule.ToDate.Value)
                    {
                        difference = System.Threading.Timeout.InfiniteTimeSpan;
                    }
                }
            }

            return difference;
        }

        /// <summary>
        /// The clock is read once and passed down, so the returned instant and the difference share
        /// the same now.
        /// </summary>
        public static DateTime? GetNextExecutionTime(this ScheduleEntity schedule)
        {
            DateTime? time = null;
            var utcNow = DateTime.UtcNow;
            var differenceBetweenNowAndNext = GetDifferenceBetweenNextExecutionTimeAndNow(schedule, utcNow);
            if (differenceBetweenNowAndNext != System.Threading.Timeout.InfiniteTimeSpan)
            {
                time = utcNow + differenceBetweenNowAndNext;
            }

            return time;
        }

        /// <summary>
        /// Once-schedules use the full StartTime: a start still ahead gives the remaining gap, and
        /// one at or before now gives infinite.
        /// </summary>
        private static TimeSpan GetDifferenceBetweenNextExecutionTimeAndNowOnce(ScheduleEntity schedule, DateTime nowUtc)
        {
            var difference = System.Threading.Timeout.InfiniteTimeSpan;
            if (schedule.StartTime > nowUtc)
            {
                difference = schedule.StartTime - nowUtc;
            }

            return difference;
        }

        /// <summary>
        /// The gap to the next StartTime time-of-day comes from the shared DateTime helper and is
        /// then pushed past FromDate if needed; the date part of StartTime is not used.
        /// </summary>
        private static TimeSpan GetDifferenceBetweenNextExecutionTimeAndNowDaily(ScheduleEntity schedule, DateTime nowUtc)
        {
            var difference = nowUtc.CalculateDifferenceWith(schedule.StartTime.TimeOfDay);
            TryAdjustDifferenceWithRespectToAllowedFromDate(schedule, nowUtc, ref difference);

            return difference;
        }

        private static TimeSpan GetDifferenceBetweenNextExecutionTimeAndNowWeekly(ScheduleEntity schedule, DateTime nowUtc)
        {
            // ActiveDays must be non-empty here: splitting an empty string yields one empty entry,
            // and Enum.Parse throws on it.
            var allowedDaysOfWeek = schedule.ActiveDays
                .Split(',')
                .Select(x => (DayOfWeek)Enum.Parse(typeof(DayOfWeek), x));
            var difference = nowUtc.CalculateDifferenceWith(schedule.StartTime.TimeOfDay, allowedDaysOfWeek);
            // After a FromDate shift, the new instant may fall on a day not in ActiveDays, so the
            // helper runs again from there and its gap is added.
            if (TryAdjustDifferenceWithRespectToAllowedFromDate(schedule, nowUtc, ref difference))
            {
                var nextExecution = nowUtc + difference;
                var differenceWithinTheSameWeek = nextExecution.CalculateDifferenceWith(schedule.StartTime.TimeOfDay, allowedDaysOfWeek);
                difference += differenceWithinTheSameWeek;
            }

            return difference;
        }

        /// <summary>
        /// Moves the next run forward to FromDate's day, plus one more day if FromDate's time of
        /// day is later than the run's. Example: a run at day 3 10:00 with FromDate day 5 12:00
        /// gets two days added, then one more since 12:00 &gt; 10:00, giving day 6 10:00. Returns
        /// true only when the difference changed.
        /// </summary>
        private static bool TryAdjustDifferenceWithRespectToAllowedFromDate(ScheduleEntity schedule, DateTime nowUtc, ref TimeSpan difference)
        {
            var adjusted = false;
            var nextExecution = nowUtc + difference;
            if (schedule.FromDate.Date > nextExecution.Date)
            {
                var differenceWithAllowedFromDay = schedule.FromDate.Date - nextExecution.Date;
                difference += differenceWithAllowedFromDay;
                if (schedule.FromDate.TimeOfDay > nextExecution.TimeOfDay)
                {
                    difference = difference.Add(TimeSpan.FromDays(1));
                }
                adjusted = true;
            }
            else if (schedule.FromDate.Date == nextExecution.Date && schedule.FromDate.TimeOfDay > nextExecution.TimeOfDay)
            {
                difference = difference.Add(TimeSpan.FromDays(1));
                adjusted = true;
            }

            return adjusted;
        }

        /// <summary>
        /// Reports each field that differs, using the target's value, joined by ", "; an unchanged
        /// schedule gives an empty string.
        /// </summary>
        public static string GetDiff(this ScheduleEntity source, ScheduleEntity target)
        {
            var diffs = new List<string>();
            if (source.Name != target.Name)
            {
                diffs.Add("Название:" + target.Name);
            }

            if (source.Command != target.Command)
            {
                diffs.Add("Команда:" + target.Command);
            }

            if (source.FromDate != target.FromDate)
            {
                diffs.Add($"Начало:{target.FromDate}");
            }

            if (source.ToDate != target.ToDate)
            {
                diffs.Add($"Окончание:{target.ToDate}");
            }

            if (source.StartTime != target.StartTime)
            {
                diffs.Add($"Время запуска:{target.StartTime}");
            }

            if (source.ActiveDays != target.ActiveDays)
            {
                diffs.Add("Дни запуска:" + target.ActiveDays);
            }

            if (source.Frequency != target.Frequency)
            {
                diffs.Add("Частота запуска:" + target.Frequency);
            }

            if (source.State != target.State)
            {
                diffs.Add("Состояние:" + target.State);
            }

            if (source.Description != target.Description)
            {
                diffs.Add("Описание:" + target.Description);
            }

            // Host sets are compared by sorted ids, so order does not matter; the listing reads
            // Model.Name of each target host, which must be loaded.
            if (!source.Hosts.Select(x => x.Id).OrderBy(x => x)
                .SequenceEqual(target.Hosts.Select(x => x.Id).OrderBy(x => x)))
            {
                var hosts = String.Join(',', target.Hosts.Select(x => $"[{x.Id}] {x.Model.Name}"));
                diffs.Add("Список устройств:" + hosts);
            }

            return string.Join(", ", diffs);
        }

        /// <summary>
        /// Hosts are stored by Guid rather than by database id, and Id, State and LastStartTime are
        /// not saved.
        /// </summary>
        public static ScheduleBackupEntity ToBackupEntity(this ScheduleEntity entity)
        {
            var cmdBackupEntity = new ScheduleBackupEntity()
            {
                Name = entity.Name,
                Command = entity.GetCommand(),
                HostGuids = entity.Hosts.Select(x => x.Guid).ToHashSet(),
                FromDate = entity.FromDate,
                ToDate = entity.ToDate,
                StartTime = entity.StartTime,
                ActiveDays = entity.ActiveDays,
                Frequency = entity.GetFrequency(),
                Description = entity.Description,
                DegreeOfParallelism = entity.DegreeOfParallelism,
            };
            return cmdBackupEntity;
        }

        /// <summary>
        /// Restored schedules always start in the Ready state, and the given host set is used as
        /// is.
        /// </summary>
        public static ScheduleEntity ToEntity(this ScheduleBackupEntity backupEntity, ISet<HostEntity> hosts)
        {
            var requiredEntity = new ScheduleEntity
            {
                Name = backupEntity.Name,
                Command = backupEntity.Command.ToString("G"),
                Hosts = hosts,
                FromDate = backupEntity.FromDate,
                ToDate = backupEntity.ToDate,
                StartTime = backupEntity.StartTime,
                ActiveDays = backupEntity.ActiveDays,
                Frequency = backupEntity.Frequency.ToString("G"),
                Description = backupEntity.Description,
                State = ScheduleState.Ready.ToString("G"),
                DegreeOfParallelism = backupEntity.DegreeOfParallelism,
            };
            return requiredEntity;
        }
    }
}
