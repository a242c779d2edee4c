/*
 * Links hosts to the license-agent records granted by loaded licenses and switches those records
 * between activated and not activated. A host and a license entry match on serial number, then
 * manual serial number, and otherwise on MAC address or GUID. UpdateLicenseAgents creates records
 * for license entries that have none yet. TryActivateHost activates a host's record only when no
 * active host already carries the same identification.
 */
using System;
using System.Threading.Tasks;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.LicenseAgentEntity;
using Vallalin.Common.Enums;
using Vallalin.Common.Licensing;
using Vallalin.Common.Extensions;
using System.Data;
using log4net;
using Vallalin.Common.Exceptions;
using Vallalin.Common.ApiModels.Licensing;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;


namespace Vallalin.SharedLogic.Licensing
{
    public class LicenseAgentService
    {
        private readonly HostRepository _hostRepository;

        private readonly ILicenseAgentRepository _licenseAgentRepository;

        private readonly LicenseManager _licenseManager;

        private readonly ILog _log = LogManager.GetLogger(typeof(LicenseService));

        public LicenseAgentService(
            HostRepository hostRepository,
            ILicenseAgentRepository licenseAgentRepository,
            LicenseManager licenseManager
            )
        {
            _hostRepository = hostRepository;
            _licenseAgentRepository = licenseAgentRepository;
            _licenseManager = licenseManager;
        }

        /// <summary>
        /// Returns true only when three things hold: the host matches an entry in the loaded
        /// licenses, a stored record exists for that entry, and no active host already uses the
        /// record's identification. Every other path returns false and changes nothing.
        /// </summary>
        public async Task<bool> TryActivateHost(HostEntity host)
        {
            // && binds tighter than ||. A host therefore matches on an equal non-empty serial or
            // an equal non-empty manual serial. Only when the host has no serial can it also match
            // on an equal non-empty MAC or an equal GUID. Example: a host with serial "A" and an
            // entry with serial "B" but the same MAC do not match. A null list gives null, so the
            // method returns false.
            var licenseAgentsFromFile = _licenseManager.LicenseAgentsFromLicenses
                ?.Find(x =>
                    !string.IsNullOrEmpty(host.SerialNumber) && host.SerialNumber == x.SerialNumber ||
                    !string.IsNullOrEmpty(host.ManualSerialNumber) && host.ManualSerialNumber == x.ManualSerialNumber ||
                    string.IsNullOrEmpty(host.SerialNumber) && ((!string.IsNullOrEmpty(host.Mac) && host.Mac == x.Mac) || host.Guid == x.Uid));

            if (licenseAgentsFromFile != null)
            {
                var licenseAgentIdentification = new LicenseAgentIdentification()
                {
                    SerialNumber = licenseAgentsFromFile.SerialNumber,
                    ManualSerialNumber = licenseAgentsFromFile.ManualSerialNumber,
                    Mac = licenseAgentsFromFile.Mac,
                    Uid = licenseAgentsFromFile.Uid
                };

                var activatedLicenseAgents = await _licenseAgentRepository.GetByIdentificator(licenseAgentIdentification);
                if (activatedLicenseAgents != null)
                {
                    // If an active host already has the record's identification, activation is
                    // refused and logged instead.
                    var alreadyActivatedHost = await _hostRepository.GetBy(ActivationStatus.Active, activatedLicenseAgents.SerialNumber, activatedLicenseAgents.ManualSerialNumber, activatedLicenseAgents.Uid, activatedLicenseAgents.Mac);
                    if (alreadyActivatedHost == null)
                    {
                        await ActivateLicenseAgent(licenseAgentIdentification);
                        return true;
                    }

                    _log.Info($"Another agent (id={alreadyActivatedHost.Id}) has already been activated with the same parameters (serialNumber:{activatedLicenseAgents.SerialNumber}, manualSerialNumber:{activatedLicenseAgents.ManualSerialNumber}, mac:{activatedLicenseAgents.Mac},guid:{activatedLicenseAgents.Uid})");
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Throws VallalinNotFoundException when no stored record matches. Otherwise it sets
        /// IsActivated and saves the record, even when the flag was already set.
        /// </summary>
        public async Task ActivateLicenseAgent(LicenseAgentIdentification licenseAgentIdentification)
        {
            var licenseAgent = await _licenseAgentRepository.GetByIdentificator(licenseAgentIdentification);
            if (licenseAgent == null)
            {
                throw new VallalinNotFoundException($"can't find license for host with guid: {licenseAgentIdentification.Uid}");
            }

            licenseAgent.IsActivated = true;

            await _licenseAgentRepository.SaveAsync(licenseAgent);

            _log.Info($"Activated {licenseAgent.Id}");
        }

        /// <summary>
        /// Unlike activation, a missing record is only logged as a warning, so callers can
        /// deactivate without checking first.
        /// </summary>
        public async Task DeactivateLicenseAgent(LicenseAgentIdentification licenseAgentIdentification)
        {
            var agent = await _licenseAgentRepository.GetByIdentificator(licenseAgentIdentification);
            if (agent != null)
            {
                agent.IsActivated = false;
                await _licenseAgentRepository.SaveAsync(agent);
                _log.Info($"Deactivated licenseAgentEntity: {agent.Id}");
            }
            else
            {
                _log.Warn($"Not found license when try to deactivate: (serialNumber:{licenseAgentIdentification.SerialNumber}, manualSerialNumber:{licenseAgentIdentification.ManualSerialNumber}, mac:{licenseAgentIdentification.Mac},guid:{licenseAgentIdentification.Uid})");
            }
        }

        /// <summary>
        /// Returns host ids, not record ids: these are the hosts whose new records were created
        /// already activated.
        /// </summary>
        public async Task<List<int>> UpdateLicenseAgents(ILicense activatedLicense, int licenseInternalId)
        {
            var hostsToActivate = new List<int>();
            var licenseAgents = new List<LicenseAgentEntity>();
            var licenses = activatedLicense.ToLicenseInfo();
            var existedHosts = await _hostRepository.GetAll();
            var currentLicenseAgents = await _licenseAgentRepository.GetAll();
            // An entry counts as existing when any stored record shares its non-empty serial, its
            // non-empty manual serial, its non-empty MAC, or its Uid. Unlike the host match, MAC
            // and Uid are compared here even when the entry has a serial.
            var licenseAgentsForCreate = licenses.Where(x => !currentLicenseAgents.Any(y => !string.IsNullOrEmpty(x.SerialNumber) && x.SerialNumber == y.SerialNumber ||
                !string.IsNullOrEmpty(x.ManualSerialNumber) && x.ManualSerialNumber == y.ManualSerialNumber ||
                (!string.IsNullOrEmpty(x.Mac) && x.Mac == y.Mac || x.Uid == y.Uid))).ToList();
            foreach (var licenseAgent in licenseAgentsForCreate)
            {
                var hostToActivate = existedHosts.FirstOrDefault(x => !string.IsNullOrEmpty(licenseAgent.SerialNumber) && licenseAgent.SerialNumber == x.SerialNumber ||
                    !string.IsNullOrEmpty(licenseAgent.ManualSerialNumber) && licenseAgent.ManualSerialNumber == x.ManualSerialNumber ||
                    (string.IsNullOrEmpty(x.SerialNumber) && ((!string.IsNullOrEmpty(licenseAgent.Mac) && licenseAgent.Mac == x.Mac) || licenseAgent.Uid == x.Guid)));
                // Amounts to: no matching host, or a matching host that is not active. Entries
                // whose host is already active get no record.
                if ((hostToActivate is not null && hostToActivate.GetActivationStatus() != ActivationStatus.Active) || hostToActivate is null)
                {
                    var agent = new LicenseAgentEntity()
                    {
                        SerialNumber = licenseAgent.SerialNumber,
                        ManualSerialNumber = licenseAgent.ManualSerialNumber,
                        Mac = licenseAgent.Mac,
                        Uid = licenseAgent.Uid,
                        LicenseId = licenseInternalId,
                        ActivationDateUtc = DateTime.UtcNow
                    };
                    // Example: an entry with serial "S2" and an inactive host with serial "S2"
                    // give a record with IsActivated true, and that host's id goes into the
                    // result. With no matching host, the record is saved as not activated.
                    if (hostToActivate is not null)
                    {
                        agent.IsActivated = true;
                        hostsToActivate.Add(hostToActivate.Id);
                    }

                    licenseAgents.Add(agent);
                }
            }
            // All new records are saved in one call after the loop, even when the list is empty.
            await _licenseAgentRepository.SaveAsync(licenseAgents);
            return hostsToActivate;
        }
    }
}
