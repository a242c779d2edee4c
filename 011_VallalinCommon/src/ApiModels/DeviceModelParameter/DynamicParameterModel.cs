namespace Vallalin.Common.ApiModels.DeviceModelParameter
{
    public class DynamicParameterModel
    {
        /// <summary>
        /// Id is a long and VariableId an int. Model, profile and block come as names.
        /// </summary>
        public long Id { get; set; }
        public int VariableId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string DataType { get; set; }
        public string VariableUnits { get; set; }
        public string BlockDescription { get; set; }
        public string ModelName { get; set; }
        public string ProfileName { get; set; }
    }
}
