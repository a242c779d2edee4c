/*
 * Plain data record filled from the service's JSON reply. WibsClient reads it with a camel-case
 * policy, so serialNumber binds to SerialNumber. EnsureWarrantyIsValid rejects an active record
 * whose serial number, program id, warranty name and manufacturer are all unset.
 */
using System;

namespace Wibs
{
    public class Warranty
    {
        public string Name { get; set; }
        public string ModelName { get; set; }
        public string ProductClassName { get; set; }
        public string SerialNumber { get; set; }
        public string Manufacturer { get; set; }
        public DateTime WarrantyStartDate { get; set; }
        public DateTime WarrantyFinishDate { get; set; }
        public int WarrantyMonth { get; set; }
        public int WarrantyProgramId { get; set; }
        public string WarrantyName { get; set; }
        public string WarrantyShortName { get; set; }
        public string WarrantyDescription { get; set; }
        public bool IsWarrantyActive { get; set; }
        public bool NeedContactWithSd { get; set; }
    }
}
