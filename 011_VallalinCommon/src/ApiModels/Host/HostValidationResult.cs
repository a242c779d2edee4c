/*
 * Holds a validation result: an Id, a status and a slot, error and warning sets that start empty
 * and drop duplicate messages, and nested module results of the same type.
 */
using System;
using Vallalin.Common.Enums;
using System.Collections.Generic;

namespace Vallalin.Common.ApiModels.Host
{
    public class HostValidationResult
    {
        public Guid Id { get; set; }
        public HashSet<string> Errors { get; set; } = new HashSet<string>();
        public HashSet<string> Warnings { get; set; } = new HashSet<string>();
        public HostValidationStatus Status { get; set; }
        public string Slot { get; set; }
        public List<HostValidationResult> Modules { get; set; }
    }
}
