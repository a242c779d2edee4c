/*
 * Keeps per-host sensor rows in the database in step with the agent's monitored variables. Only
 * parameters whose VariableId matches a variable of Global scope take part, with the scope
 * compared case-insensitively against the enum name; the rest are skipped. EnsureSensors creates
 * missing rows with Unknown state and no current value. UpdateSensorValues then finds those rows
 * by parameter id and overwrites their value, state and change date from the processor's
 * StateInfo. Both methods collect the rows that need writing and save them in one batch call,
 * skipping the call when the list is empty.
 */
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.HostSensor;
using QuasaVo.Processor.State;
using Vallalin.SharedLogic.Extensions;

namespace Vallalin.SharedLogic.Services

{
    public class HostSensorService
    {
        private readonly HostSensorRepository _hostSensorRepository;

        public HostSensorService(HostSensorRepository hostSensorRepository)
        {
            _hostSensorRepository = hostSensorRepository;
        }

        public async Task UpdateSensorValues(StateInfo state, IList<VariableEntity> variables, IList<ParameterEntity> sensors, int hostId)
        {
            // variables - все переменные агента, sensors - сенсоры агента из БД

            // из БД достаются текущие значения сенсоров - чтобы мониторинг был не потоковым а данные сохранялись в БД
            // вычисление на сервере, сохранить в БД
            var existing = await _hostSensorRepository.GetAllByHostId(hostId).ConfigureAwait(false);

            var hostSensorsToBeSavedOrUpdated = new List<HostSensorEntity>();
            var sensorVars = variables.Where(x => string.Equals(x.Scope, VariableScope.Global.ToString("G"),
                StringComparison.InvariantCultureIgnoreCase)).ToList();

            // перебрать все сенсоры
            foreach (var sensor in sensors)
            {
                // сенсоры, которые не ссылаются на переменную - пропустить
                var variable = sensorVars.FirstOrDefault(x => x.Id == sensor.VariableId);
                if (variable == null)
                {
                    continue;
                }

                var existingHostSensor = existing.FirstOrDefault(x => x.Parameter.Id == sensor.Id);
                // Reads the live state by the variable's GlobalUniqueId together with the sensor's
                // Index, so sensors that share a variable are told apart by Index.
                var variableStateInfo = state.GetVariable(variable.GlobalUniqueId, sensor.Index);
                // Taken once per sensor, so rows saved in the same call may carry slightly
                // different timestamps.
                var changeDate = DateTime.UtcNow;

                // A row is rewritten when it has no value yet, as after EnsureSensors, or when its
                // value or state text differs ignoring case. For example, a stored "OK" against a
                // new "ok" counts as unchanged and is not saved.
                if (existingHostSensor.CurrentValue == null ||
                    !string.Equals(existingHostSensor.CurrentValue, variableStateInfo.Value?.ToString(), StringComparison.InvariantCultureIgnoreCase) ||
                    !string.Equals(existingHostSensor.State, variableStateInfo.Status.GetString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    existingHostSensor.CurrentValue = variableStateInfo.Value?.ToString();
                    existingHostSensor.ChangeDate = changeDate;
                    existingHostSensor.State = variableStateInfo.Status.GetString();

                    hostSensorsToBeSavedOrUpdated.Add(existingHostSensor);
                }
            }

            if (hostSensorsToBeSavedOrUpdated.Any())
            {
                await _hostSensorRepository.SaveOrUpdate(hostSensorsToBeSavedOrUpdated).ConfigureAwait(false);
            }
        }

        public Task<IList<HostSensorEntity>> GetAllByHostId(int hostId)
        {
            return _hostSensorRepository.GetAllByHostId(hostId);
        }

        /// <summary>
        /// Returns one row per matching parameter, new or existing, in parameter order; only the
        /// new rows are written to the database.
        /// </summary>
        public async Task<IList<HostSensorEntity>> EnsureSensors(IList<VariableEntity> variables, IList<ParameterEntity> parameters, int hostId)
        {
            var result = new List<HostSensorEntity>();
            var existing = await _hostSensorRepository.GetAllByHostId(hostId).ConfigureAwait(false);
            var hostSensorsToBeSavedOrUpdated = new List<HostSensorEntity>();

            var sensorVars = variables.Where(x => string.Equals(x.Scope, VariableScope.Global.ToString("G"),
                StringComparison.InvariantCultureIgnoreCase)).ToList();

            // перебрать все сенсоры
            foreach (var sensor in parameters)
            {
                // сенсоры, которые не ссылаются на переменную - пропустить
                var variable = sensorVars.FirstOrDefault(x => x.Id == sensor.VariableId);

                if (variable == null)
                {
                    continue;
                }

                var existingHostSensor = existing.FirstOrDefault(x => x.Parameter.Id == sensor.Id);

                var changeDate = DateTime.UtcNow;
                if (existingHostSensor == null)
                {
                    // CurrentValue is left unset, so the next UpdateSensorValues finds it null and
                    // fills it in.
                    var hostSensor = new HostSensorEntity
                    {
                        HostId = hostId, Parameter = sensor, ChangeDate = changeDate, State = HostStatus.Unknown.ToString()
                    };

                    hostSensorsToBeSavedOrUpdated.Add(hostSensor);
                    result.Add(hostSensor);
                } else result.Add(existingHostSensor);
            }

            if (hostSensorsToBeSavedOrUpdated.Any())
            {
                await _hostSensorRepository.SaveOrUpdate(hostSensorsToBeSavedOrUpdated).ConfigureAwait(false);
            }

            return result;
        }
    }
}
