/*
 * Holds a device's state and builds it from a device profile plus collected data. The full
 * constructor fills the model, device, monitoring, block and management state from the profile and
 * its arguments, in that order. The parameterless constructor only marks the device off, and
 * FromJson starts from it. Initialize is a separate async step run after construction: it asks the
 * profile repository for the parameter entity behind each internal variable id and stores that
 * entity's id in the variable. Management state comes from the profile's remote management
 * settings and the host's first IP address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Common.Scripting;
using Vallalin.Dal.Repositories.DeviceProfile;
using Vallalin.Dal.DB.Entities;
using Newtonsoft.Json.Linq;
using Vallalin.Inventory.Data.State.Extensions;
using log4net;

namespace Vallalin.Inventory.Data.State
{
    public partial class StateInfo
    {   
        /// <summary>
        /// FromJson starts from this instance, so JSON without a monitoring section reads back as
        /// off.
        /// </summary>
        public StateInfo()
        {
            Monitoring.DeviceStatus = HostStatus.off;
        }

        /// <summary>
        /// collectedData may be null, which gives no blocks at all. ip1 also serves as the host
        /// address in management URLs.
        /// </summary>
        public StateInfo(ProfileInfo profile, CollectedDeviceData collectedData, int hostId, Guid guid, string serialNumber, string ip1, string ip2, DateTime? lastInventory, DateTime? lastSensors, HostStatus deviceStatus, string name)
        {
            InitializeModelState(profile);
            InitializeDeviceState(profile, hostId, guid, serialNumber, ip1, ip2, name);
            InitializeMonitoringState(lastInventory, lastSensors, deviceStatus);
            InitializeDataState(collectedData, profile);
            InitializeManagementState(profile, ip1);
        }
        
        public ModelStateInfo Model { get; } =  new ModelStateInfo();
        public DeviceStateInfo Device { get; } =  new DeviceStateInfo();
        public MonitoringStateInfo Monitoring { get;  } =  new MonitoringStateInfo();
        /// <summary>
        /// Settable, unlike the sections above, so that WriteManagementState can swap in a fresh
        /// instance before recomputing.
        /// </summary>
        public ManagementStateInfo Management { get; set; } =  new ManagementStateInfo();
        public List<ObjectBlockStateInfo> ObjectBlocks { get; } = new List<ObjectBlockStateInfo>();
        public List<ListBlockStateInfo> ListBlocks { get; } = new List<ListBlockStateInfo>();

        /// <summary>
        /// Nested states of attached devices. FromJson fills them from the VALLALIN:JBODS,
        /// VALLALIN:SOFTWARE and VALLALIN:MODULES objects, and ToJson writes them back keyed by
        /// each device id.
        /// </summary>
        public List<StateInfo> Jbods { get; } = new List<StateInfo>();
        public List<StateInfo> SoftwareList { get; } = new List<StateInfo>();
        public List<StateInfo> Modules { get; } = new List<StateInfo>();

        /// <summary>
        /// Must run after the blocks exist and Device.Id is set, because each lookup uses the
        /// variable id and the host id. Only blocks whose summary allows processing, and only
        /// variables with an internal id, are touched. Lookups are awaited one after another. A
        /// variable with no single matching parameter makes GetParameterEntity throw, which stops
        /// the loop and leaves the variables before it already updated.
        /// </summary>
        public async Task Initialize(IDeviceProfileRepository deviceProfileRepository)
        {
            // Инициализируем скрытые идентификаторы переменных объектных блоков
            foreach (var objectBlock in ObjectBlocks)
            {
                // Только те блоки и переменные, которые должны быть обработаны
                if (objectBlock.Summary.Internal.MayBeProcessed)
                {
                    foreach (var variable in objectBlock.Variables)
                    {
                        if (variable.Internal != null && variable.Internal.Id != null)
                        {
                            var parameter = await GetParameterEntity(deviceProfileRepository, variable.Internal.Id.Value);
                            variable.Internal.ParameterId = parameter.Id;
                        }
                    }
                }
            }

            // Инициализируем скрытые идентификаторы переменных групповых блоков
            foreach (var listBlock in ListBlocks.Where(x => x.Summary.Internal.MayBeProcessed))
            {
                foreach (var listBlockItem in listBlock.Items)
                {
                    foreach (var variableInfo in listBlockItem.Variables)
                    {
                        if (variableInfo.Internal != null && variableInfo.Internal.Id != null)
                        {
                            // List items pass their own index and string index, so when one
                            // variable id covers several rows the parameter of this row is chosen.
                            var parameter = await GetParameterEntity(deviceProfileRepository, variableInfo.Internal.Id.Value, listBlockItem.Summary.Index, listBlockItem.Summary.StringIndex);
                            variableInfo.Internal.ParameterId = parameter.Id;
                        }
                    }
                }
            }
        }

        private void InitializeModelState(ProfileInfo profile)
        {
            Model.Name = profile.Model.Name;
            Model.Description = profile.Model.Description;
            Model.FormFactor = profile.Model.FormFactor;
        }

        private void InitializeDeviceState(ProfileInfo profile, int hostId, Guid guid, string serialNumber, string ip1, string ip2, string name)
        {
            Device.Id = hostId;
            Device.ModelName = profile.Model.Name;
            Device.HostType = profile.Model.HostType;
            // A profile without an id gives 0.
            Device.ProfileId = profile.ProfileId.GetValueOrDefault();
            Device.ProfileName = profile.Name;
            Device.SerialNumber = serialNumber;
            Device.Ip1 = ip1;
            Device.Ip2 = ip2;
            // With name "Rack1" and model "M" the title is "Rack1 - M". An empty or null name
            // gives just the model name, or "" when that is null too.
            Device.Title = (string.IsNullOrEmpty(name) ? profile.Model.Name ?? "" : name + " - " + profile.Model.Name);
            Device.Guid = guid;
        }

        private void InitializeMonitoringState(DateTime? lastInventory, DateTime? lastSensors, HostStatus deviceStatus)
        {
            Monitoring.LastInvetory = lastInventory;
            Monitoring.LastSensors = lastSensors;
            Monitoring.DeviceStatus = deviceStatus;
        }

        /// <summary>
        /// Both checks always run, so each problem is logged; the result is false if either one
        /// fails. The port must be positive.
        /// </summary>
        private bool ValidateWebRemoteManagementSectionParameters(ProfileInfo profile,
            string hostIpAddress)
        {
            var result = true;
            if (string.IsNullOrEmpty(hostIpAddress))
            {
                Log.Warn(
                    $"Unable to initialize web section of management state by profile with id '{profile.ProfileId}'. Host ip address not set.");
                result = false;
            }

            if (!(profile.RemoteManagement.Web.Port > 0))
            {
                Log.Warn(
                    $"Unable to initialize web section of management state by profile with id '{profile.ProfileId}'. Invalid port '{profile.RemoteManagement.Web.Port}'");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Only the port is checked, since SSH needs no URL here; it must be positive.
        /// </summary>
        private bool ValidateSshRemoteManagementSectionParameters(ProfileInfo profile)
        {
            var result = true;
            if (!(profile.RemoteManagement.Ssh.Port > 0))
            {
                Log.Warn(
                    $"Unable to initialize ssh section of management state by profile with id '{profile.ProfileId}'. Invalid port '{profile.RemoteManagement.Ssh.Port}'");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Enables web access only for a known protocol with a host address and a positive port,
        /// and builds a URL that omits the port when it is the protocol's default. The SSH and KVM
        /// checks sit inside the web branch, so they are reached only when a web section exists and
        /// passes validation. Web and SSH flags are only ever set to true here, so
        /// WriteManagementState replaces Management before calling this.
        /// </summary>
        private void InitializeManagementState(ProfileInfo profile, string hostIpAddress)
        {
            if (profile.RemoteManagement?.Web != null && ValidateWebRemoteManagementSectionParameters(profile, hostIpAddress))
            {
                switch (profile.RemoteManagement.Web.Protocol)
                {
                    case WebRemoteManagementInfo.WebProtocol.http:
                        Management.WebManagement.Enabled = true;
                        Management.WebManagement.Url = "http://" + hostIpAddress + (profile.RemoteManagement.Web.Port != 80 ? $":{profile.RemoteManagement.Web.Port}" : "");
                        break;
                    case WebRemoteManagementInfo.WebProtocol.https:
                        Management.WebManagement.Enabled = true;
                        Management.WebManagement.Url = "https://" + hostIpAddress + (profile.RemoteManagement.Web.Port != 443 ? $":{profile.RemoteManagement.Web.Port}" : "");
                        break;
                    // An unknown protocol only logs a warning: web stays disabled, while SSH and
                    // KVM below are still evaluated.
                    default:
                        Log.Warn($"Unknown remote management web protocol '{profile.RemoteManagement.Web.Protocol}' in profile with id '{profile.ProfileId}'.");
                        break;
                }
                if (profile.RemoteManagement?.Ssh != null && ValidateSshRemoteManagementSectionParameters(profile))
                {
                    Management.SshManagement.Enabled = true;
                }
                if (profile.RemoteManagement?.Kvm != null)
                {
                    Management.KvmManagement.Enabled = profile.RemoteManagement.Kvm.Enabled;
                }
            }
        }

        private void InitializeDataState(CollectedDeviceData collectedData, ProfileInfo profile)
        {
            if (collectedData != null)
            {
                InitializeObjectBlocks(collectedData, profile);
                InitializeListBlocks(collectedData, profile);
            }
        }

        /// <summary>
        /// Adds one ObjectBlockStateInfo per profile object block, in profile order, even when the
        /// collected data has no values for it. A status of "calculated" maps directly to
        /// HostStatus.calculated; any other text is parsed ignoring case and throws if it names no
        /// HostStatus member. Variables are taken from the values of the collected map.
        /// </summary>
        private void InitializeObjectBlocks(CollectedDeviceData collectedData, ProfileInfo profile)
        {
            foreach (var objectBlock in profile.ObjectBlocks)
            {
                var variableMap = collectedData.ObjectBlockDataToMap(objectBlock.Name);
                ObjectBlocks.Add(new ObjectBlockStateInfo
                {
                    Summary = new ObjectBlockSummary
                    {
                        BlockDescription = objectBlock.Description,
                        BlockName = objectBlock.Name,
                        ParentBlockName = objectBlock.ApiInfo.ParentBlockName,
                        View = objectBlock.View,
                        Status = objectBlock.BlockStatus != "calculated" ? Enum.Parse<HostStatus>(objectBlock.BlockStatus, true) :  HostStatus.calculated,
                        Internal = new  SummaryInternal()
                        {
                            MayBeProcessed = Validation.VallalinDb.Vallalin31DbCompatibilityChecks.GetMayBeProcessedField(objectBlock.BlockStatus)
                        }
                    },
                    
                    Variables = variableMap.Select(x => x.Value.ToVariableStateInfo()).ToList()
                });
            }
        }

        /// <summary>
        /// Each row of the collected map, keyed by integer index, becomes one item, and every item
        /// gets the block's status. The string index is taken from the row's first variable, or is
        /// null for an empty row. Count keeps the profile value unless that is 0, in which case it
        /// is the number of rows: a profile count of 0 with 3 collected rows gives 3.
        /// </summary>
        private void InitializeListBlocks(CollectedDeviceData collectedData, ProfileInfo profile)
        {
            foreach (var listBlock in profile.ListBlocks)
            {
                Dictionary<int, Dictionary<string, VariableData>> variableMap = collectedData.ListBlockDataToMap(listBlock.Name);
                var itemsStates = new List<ListBlockItem>();
                var status = listBlock.BlockStatus != "calculated" ? Enum.Parse<HostStatus>(listBlock.BlockStatus, true) : HostStatus.calculated;
                foreach (var row in variableMap)
                {
                    var summary = new ListBlockItemSummary
                    {
                        Status = status,
                        Index = row.Key,
                        StringIndex = row.Value.Any() ? row.Value.First().Value.StringIndex : null
                    };
                    itemsStates.Add(new ListBlockItem()
                    {
                        Summary = summary,
                        Variables = row.Value.Values.Select(x => x.ToVariableStateInfo()).ToList()
                    });
                }
                ListBlocks.Add(new ListBlockStateInfo
                {
                    Items = itemsStates,
                    Summary = new ListBlockSummary
                    {
                        BlockName = listBlock.Name,
                        ParentBlockName = listBlock.ApiInfo.ParentBlockName,
                        BlockDescription = listBlock.Description,
                        Count = listBlock.Count != 0 ? listBlock.Count : itemsStates.Count,
                        StartIndex = listBlock.StartIndex,
                        Status = status,
                        View = listBlock.View,
                        Internal = new  SummaryInternal()
                        {
                            MayBeProcessed = Validation.VallalinDb.Vallalin31DbCompatibilityChecks.GetMayBeProcessedField(listBlock.BlockStatus)
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Fetches every parameter for the variable id on this host, then picks one by string index
        /// when one is given, otherwise by numeric index. Single throws InvalidOperationException
        /// when no parameter or several parameters match. That case is logged with all lookup keys
        /// and rethrown to Initialize.
        /// </summary>
        private async Task<DeviceModelParameterEntity> GetParameterEntity(IDeviceProfileRepository deviceProfileRepository, int variableId, int? index = null, string stringIndex = null)
        {
            try
            {
                if (String.IsNullOrEmpty(stringIndex))
                    return (await deviceProfileRepository.GetAllParametersFromApiVariable(variableId, Device.Id)).Single(x => x.Index == index);
                else
                    return (await deviceProfileRepository.GetAllParametersFromApiVariable(variableId, Device.Id)).Single(x => x.StringIndex == stringIndex);
            }
            catch (InvalidOperationException)
            {
                Log.Error($"No single parameter for variable id = {variableId}, host id = {Device.Id}, index = {index}, string index = {stringIndex}");
                throw;
            }
        }

        /// <summary>
        /// Shared by all instances; used by the management checks and the parameter lookup.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(StateInfo));
    }
}
