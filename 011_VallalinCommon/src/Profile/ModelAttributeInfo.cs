/*
 * Plain data holder describing one model attribute by name, type and value.
 */
using Newtonsoft.Json;

namespace Vallalin.Common.Profile
{
	public class ModelAttributeInfo
	{
		public string Name;
		public string Type;
		public string Value;
		
		public ModelAttributeInfo() { }
	}
}
