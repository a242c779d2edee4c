/*
 * Plain data holders for a report model: a DeviceNote carries device identifiers, preformatted
 * local, device and UTC times, a list of BlockNote sections (each with its ParameterNote
 * name/value pairs) and a list of SoftwareNote entries, while VallalinNote carries a package
 * version and an optional license message. Every class sets its values in the constructor. The
 * lists start empty and are filled by callers through the getter-only references, so these types
 * do no work beyond holding and formatting data.
 */
using System;
using System.Collections.Generic;

namespace Vallalin.SharedLogic.Mustache
{
    public class BlockNote
    {
        public string Header { get; }
        public int? Slot { get; set; }
        public List<ParameterNote> Parameters { get; }
        /// <summary>
        /// Derived on every read, so assigning Slot after construction also switches ShowSlot on or
        /// off.
        /// </summary>
        public bool ShowSlot => Slot.HasValue;

        public BlockNote(string header, int? slot)
        {
            Header = header;
            Slot = slot;
            // Starts empty; callers add parameters through this reference because the property has
            // no setter.
            Parameters = new List<ParameterNote>();
        }
    }
    
    public class DeviceNote
    {
        public DeviceNote(string modelId, string profileId, string deviceModel, string serialNumber, string modelCommitId, string profileCommitId,
            DateTime vallalinTime, DateTime? deviceTime)
        {
            // Day, month and four-digit year, then hours on a 24-hour clock, minutes and seconds;
            // all three time strings share this format.
            string timeFormat = "dd.MM.yyyy HH:mm:ss";

            ModelId = modelId;
            ProfileId = profileId;
            DeviceModel = deviceModel;
            SerialNumber = serialNumber;
            ModelCommitId = modelCommitId;
            ProfileCommitId = profileCommitId;
            VallalinTime = vallalinTime.ToString(timeFormat);
            // Stays null when no device time is supplied, unlike the two Vallalin times, which are
            // always set.
            DeviceTime = deviceTime?.ToString(timeFormat);
            // ToUniversalTime converts Local and Unspecified values as local time and leaves a Utc
            // value unchanged, so this string matches VallalinTime when the input is already UTC.
            VallalinUtcTime = vallalinTime.ToUniversalTime().ToString(timeFormat);
            Blocks = new List<BlockNote>();
        }

        public List<BlockNote> Blocks { get; }

        public string   ModelId { get; }
        public string   ProfileId { get; }
        public string   DeviceModel { get;}
        public string   SerialNumber { get; }
        public string   ModelCommitId { get; }
        public string   ProfileCommitId { get; }
        public string   VallalinTime { get; }
        public string?   DeviceTime { get; }
        public string   VallalinUtcTime { get; }

        /// <summary>
        /// Initialised inline rather than in the constructor, but it behaves the same way: empty at
        /// first and filled by callers.
        /// </summary>
        public List<SoftwareNote> SoftwareList { get; } = new List<SoftwareNote>();
    }

    public class VallalinNote
    {
        public string PackageVersion { get; }
        public string? LicenseMessage { get; }

        public VallalinNote(string packageVersion, string? licenseMessage)
        {
            PackageVersion = packageVersion;
            LicenseMessage = licenseMessage;
        }
    }

    public class ParameterNote
    {
        public string Name { get; }
        public string Value { get; }
        public ParameterNote(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
    
    public class SoftwareNote
    {
        public SoftwareNote(string modelId, string profileId, string deviceModel, string modelCommitId, string profileCommitId)
        {
            ModelId = modelId;
            ProfileId = profileId;
            DeviceModel = deviceModel;
            ModelCommitId = modelCommitId;
            ProfileCommitId = profileCommitId;
        }

        public string   ModelId { get; }
        public string   ProfileId { get; }
        public string   DeviceModel { get;}
        public string   ModelCommitId { get; }
        public string   ProfileCommitId { get; }
    }
}
