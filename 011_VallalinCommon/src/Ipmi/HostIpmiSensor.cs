/*
 * Mutable holder for one sensor reading. It carries the name, type, timestamp, numeric value with
 * its scale text, state text and event status, plus six optional thresholds, three below and three
 * above the normal range.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Vallalin.Common.Ipmi {
    /// <summary>
    /// Reading of one sensor. The threshold fields are nullable because a sensor may not define
    /// them.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class HostIpmiSensor {
        /// <summary>
        /// Leaves every property at its default: null strings and thresholds, zero Value,
        /// DateTime.MinValue for Time and the default IpmiSensorStatus.
        /// </summary>
        public HostIpmiSensor() {
        }

        /// <summary>
        /// Passes every property through the full constructor, so later property changes on the
        /// copy do not touch the source. A null sensor throws NullReferenceException.
        /// </summary>
        public HostIpmiSensor(HostIpmiSensor sensor)
            : this(sensor.Name, sensor.Type, sensor.Time, sensor.Value, sensor.Scale, sensor.State, sensor.EventStatus, sensor.LowNonRecoverable, sensor.LowCritical, sensor.LowNonCritical, sensor.UpperNonCritical, sensor.UpperCritical, sensor.UpperNonRecoverable) {
          
        }

        /// <summary>
        /// Arguments map one to one onto the properties of the same name. The thresholds run from
        /// lower non-recoverable up to upper non-recoverable, the order the copy constructor passes
        /// them in.
        /// </summary>
        public HostIpmiSensor(string name, string type, DateTime time, double value, string scale, string state, IpmiSensorStatus eventStatus, double? lowNonRecoverable, double? lowCritical, double? lowNonCritical, double? upperNonCritical, double? upperCritical, double? upperNonRecoverable) {
            Name = name;
            Type = type;
            Time = time;
            Value = value;
            Scale = scale;
            State = state;
            EventStatus = eventStatus;
            LowNonRecoverable = lowNonRecoverable;
            LowCritical = lowCritical;
            LowNonCritical = lowNonCritical;
            UpperNonCritical = upperNonCritical;
            UpperCritical = upperCritical;
            UpperNonRecoverable = upperNonRecoverable;
        }

        public IpmiSensorStatus EventStatus { get; set; }

        public double? LowCritical { get; set; }

        public double? LowNonCritical { get; set; }

        public double? LowNonRecoverable { get; set; }

        public string Name { get; set; }

        public string Scale { get; set; }

        public string State { get; set; }

        public DateTime Time { get; set; }

        public string Type { get; set; }

        public double? UpperCritical { get; set; }

        public double? UpperNonCritical { get; set; }

        public double? UpperNonRecoverable { get; set; }

        public double Value { get; set; }
    }
}
