/*
 * Pairs a model's DataSource with its NetApp API settings.
 */
using System.Runtime.CompilerServices;
using Vallalin.Common.Enums;
using Newtonsoft.Json;

namespace Vallalin.Common.Profile;

public class ModelDataInfo
{
	public DataSource DataSource;
	public NetAppInfo NetAppInfo;

	public ModelDataInfo() { }
}
