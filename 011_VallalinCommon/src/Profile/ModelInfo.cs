/*
 * Plain data holder for one hardware model profile: the parsed JSON and its raw text, metadata,
 * display fields, image paths, data source, attributes, checking rules, compatible JBODs and power
 * limits. Only Attributes starts filled, as an empty list, and HasJbods is the only computed
 * member.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vallalin.Common.Enums;

namespace Vallalin.Common.Profile;

public class ModelInfo
{
	public JObject Json;
	public string JsonRaw;
	public string ApiVersion { get; set; }
	public JObject Meta;

	public int? ModelId;
	public string Name;
	public string HostType;
	public string FormFactor;
	public string Description;
	public string FrontImagePath;
	public string BackImagePath;
	public string EventsSource;
	public ModelDataInfo Data;
	/// <summary>
	/// Reads CompatibleJbods.Count directly, so CompatibleJbods must be assigned before this
	/// property is read.
	/// </summary>
	public bool HasJbods => CompatibleJbods.Count > 0;
	public bool RequireLicense;
	public bool ShowMonitoringCard { get; set; }
	public ChassisType? ChassisType;
	public List<ModelAttributeInfo> Attributes = new List<ModelAttributeInfo>();
	public CheckingRules CheckingRules { get; set; }
	public HashSet<string> CompatibleJbods;
	public PowerInfo Power;
}
