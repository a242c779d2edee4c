/*
 * Defines LicenseAgent, one row of agent licence data, and LicenseAgentIdentification, the fields
 * that identify an agent. CsvHelper's Name attributes map each LicenseAgent property to a Russian
 * column header, so a CSV file must use those header texts and not the property names.
 */
using System;
using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
using Vallalin.Common.Enums;

namespace Vallalin.Common.Licensing;

public class LicenseAgent
{
    [Name("Серийный номер")]
    public string SerialNumber { get; set; }

    [Name("UID")]
    public Guid Uid { get; set; }

    [Name("MAC")]
    public string Mac { get; set; }

    [Name("Ручной серийный номер")]
    public string ManualSerialNumber { get; set; }

    [Name("ID лицензии")]
    public string LicenseId { get; set; }

    [Name("Срок техподдержки")]
    public DateTime SupportExpirationDateUtc { get; set; }

    [Name("Уровень техподдержки")]
    public SupportLevel SupportLevel { get; set; }

    [Name("Дополнительные параметры")]
    public Dictionary<string, string> Params { get; set; }
}


public class LicenseAgentIdentification
{
    public string Mac { get; set; }
    /// <summary>
    /// Uid is nullable here, unlike in LicenseAgent, so an identification may leave it out.
    /// </summary>
    public Guid? Uid { get; set; }
    public string SerialNumber { get; set; }
    public string ManualSerialNumber { get; set; }
}
