/*
 * Carries one boolean agent setting, CauseAgentByName, as a settable model.
 */
namespace Vallalin.Common.ApiModels
{
    public class AgentSettingsModel
    {
        public bool CauseAgentByName { get; set; }
    }
}
