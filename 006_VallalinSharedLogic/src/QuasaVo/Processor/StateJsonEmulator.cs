/*
 * Loads a host's state JSON from Redis and parses it into StateInfo, then replaces that result
 * with the contents of result.json when the file parses to an object.
 */
using Vallalin.Dal.Redis.Repositories;
using QuasaVo.Processor.State;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Threading.Tasks;

namespace QuasaVo.Processor
{
  public class StateJsonEmulator
  {
    private readonly StateJsonRedisRepository _stateJsonRedisRepository;

    public StateJsonEmulator(StateJsonRedisRepository stateJsonRedisRepository)
    {
      _stateJsonRedisRepository = stateJsonRedisRepository;
    }

    public async Task<StateInfo> GetStateInfo(int hostId)
    {
      var stateJson = await _stateJsonRedisRepository.GetStateJson(hostId);
      var stateInfo = StateInfo.FromJson(stateJson);

      // The path is relative to the current working directory, and OpenText throws if the file
      // does not exist.
      using (StreamReader file = File.OpenText(@"result.json"))
      using (JsonTextReader reader = new JsonTextReader(file))
      {
        var stub = (JObject)JToken.ReadFrom(reader);
        if (stub != null)
        {
          stateInfo = StateInfo.FromJson(stub);
        }
      }

      return stateInfo;
    }
  }
}
