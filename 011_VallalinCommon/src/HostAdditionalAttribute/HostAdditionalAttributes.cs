/*
 * Two CsvHelper mappings of the same three attribute columns, differing in how the columns are
 * matched.
 */
using CsvHelper.Configuration.Attributes;

namespace Vallalin.Common.HostAdditionalAttribute
{
    /// <summary>
    /// Maps columns by header name only, so a CSV file must carry exactly these headers.
    /// </summary>
    public class AdditionalAttributeTemplate
    {
        [Name("Серийный номер")]
        public string Id { get; set; }

        [Name("Название параметра")]
        public string ParameterName { get; set; }

        [Name("Значение параметра")]
        public string ParameterValue { get; set; }
    }
    
    /// <summary>
    /// Also fixes the column positions 0 to 2; Id carries no header name, only its index.
    /// </summary>
    public class AdditionalAttributeHeader
    {
        [Index(0)]
        public string Id { get; set; }

        [Name("Название параметра")]
        [Index(1)]
        public string ParameterName { get; set; }

        [Name("Значение параметра")]
        [Index(2)]
        public string ParameterValue { get; set; }
    }
}
