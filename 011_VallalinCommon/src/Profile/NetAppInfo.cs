/*
 * Holds which NetAppApi variant a model's data comes from.
 */
using Vallalin.Common.Enums;
using Newtonsoft.Json;

namespace Vallalin.Common.Profile;

public class NetAppInfo
{
	public NetAppApi Api;
}
