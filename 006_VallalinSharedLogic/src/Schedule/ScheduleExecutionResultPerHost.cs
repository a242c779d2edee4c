/*
 * Tracks one host's progress within a schedule run: its outcome, status, completion flag and extra
 * data, plus a deadline fixed at construction. Callers poll
 * GetDifferenceBetweenNextExecutionTimeAndNow for the next wait step, which becomes infinite once
 * another step would reach the deadline.
 */
using Vallalin.Common.Enums;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Schedule
{
    public class ScheduleExecutionResultPerHost
    {
        private readonly DateTime _endTime;
        private readonly TimeSpan _timeoutStep;

        /// <summary>
        /// These fields are volatile, so a value written on one thread is seen by readers on other
        /// threads without locking.
        /// </summary>
        private volatile bool _completed;
        private volatile ScheduleStatus _status;
        private volatile ScheduleExecutionResult _result;
        
        public Dictionary<object,object> CustomData { get; set; } = new Dictionary<object, object>();
        public ScheduleExecutionResultPerHost(HostEntity host, TimeSpan timeoutStep, TimeSpan timeout,long? attachmentId = null,
             bool completed = false, Dictionary<object,object> customData = null)
        {
            Host = host;
            AttachmentId = attachmentId;
            Completed = completed;
            if (customData != null)
            {
                // A caller-supplied dictionary is kept by reference. Otherwise the empty
                // dictionary from the property initializer stays.
                CustomData = customData;
            }

            _timeoutStep = timeoutStep;
            _endTime = DateTime.Now + timeout;
        }
        
        public TimeSpan GetDifferenceBetweenNextExecutionTimeAndNow()
        {
            TimeSpan difference = Timeout.InfiniteTimeSpan;

            DateTime now = DateTime.Now;
            DateTime nextExecutionTime = now + _timeoutStep;
            // Example with a 60 s timeout and a 10 s step: at 45 s, next is 55 s, so 10 s is
            // returned. At 52 s, next is 62 s, so InfiniteTimeSpan is returned. A finite result
            // always equals _timeoutStep.
            if (nextExecutionTime < _endTime)
            {
                difference = nextExecutionTime - now;
            }

            return difference;
        }

        public HostEntity Host { get; }

        public long? AttachmentId { get; }

        public ScheduleExecutionResult Result
        {
            get => _result;
            set => _result = value;
        }

        public ScheduleStatus Status
        {
            get => _status;
            set => _status = value;
        }

        public bool Completed
        {
            get => _completed;
            set => _completed = value;
        }
    }
}
