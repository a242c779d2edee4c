/*
 * Changes the FreeRADIUS setup in two ways and restarts the service after each change, undoing the
 * change if the restart fails. SetAddressAsync renders an embedded template with an IP and port
 * and overwrites a site file on disk. SetSecretAsync stores the secret on the NAS row with short
 * name all through the repository. In both, the previous state is captured before writing, the
 * restart output's Error text decides success, and the rollback uses CancellationToken.None so a
 * cancelled request cannot stop the restore.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.ProcessUtils;
using Vallalin.Radius.Dal.DB.Entities;
using Vallalin.Radius.Dal.Repositories;
using Vallalin.Radius.Exceptions;
using Vallalin.Radius.Protocol;
using log4net;

namespace Vallalin.Radius.Services
{
    internal class RadiusServerConfigurationProvider : IRadiusServerConfigurationProvider
    {
        private const string NasShortName = "all";
        private const string SmdServerPath = "/etc/freeradius/3.0/sites-available/smd";

        private readonly INasRepository _nasRepository;
        private readonly ILog _log = LogManager.GetLogger(typeof(RadiusUserProvider));

        public RadiusServerConfigurationProvider(INasRepository nasRepository)
        {
            _nasRepository = nasRepository;
        }
        
        public async Task SetAddressAsync(RadiusServerAddress serverAddress, CancellationToken cancellationToken)
        {
            var assembly = typeof(RadiusServerConfigurationProvider).Assembly;
            // First throws InvalidOperationException if no embedded resource name ends with smd,
            // so the template must stay compiled into this assembly.
            var resource = assembly.GetManifestResourceNames().First(r => r.EndsWith("smd"));
            string template;
            using (var s = assembly.GetManifestResourceStream(resource))
            using (var sr = new StreamReader(s))
            {
                template = await sr.ReadToEndAsync();
            }

            var content = template
                .Replace("{ipaddr}", serverAddress.Ip)
                .Replace("{port}", serverAddress.Port.ToString());

            string prevContent;
            try
            {
                // The old content is read before writing so that a failed restart can restore it;
                // if the read fails, nothing has been written yet.
                prevContent = await File.ReadAllTextAsync(SmdServerPath, cancellationToken);
            }
            catch (Exception e)
            {
                var msg = "Error occured on read from file '/etc/freeradius/3.0/sites-available/smd'.";
                _log.Error(msg, e);
                throw new RadiusException(msg, e); 
            }

            try
            {
                await File.WriteAllTextAsync(SmdServerPath, content, cancellationToken);
            }
            catch (Exception e)
            {
                var msg = "Error occured on write to file '/etc/freeradius/3.0/sites-available/smd'.";
                _log.Error(msg, e);
                throw new RadiusException(msg, e); 
            }

            try
            {
                var output = ReloadRadiusServer();
                // Any non-blank Error text from the restart is treated as failure and leads to the
                // rollback below.
                if (!string.IsNullOrWhiteSpace(output.Error))
                {
                    throw new Exception(output.Error);
                }
            }
            catch (Exception e)
            {
                var msg = "Error occured on reload radius server.";
                _log.Error(msg, e);
                
                try
                {
                    await File.WriteAllTextAsync(SmdServerPath, prevContent, CancellationToken.None);
                }
                catch (Exception exception)
                {
                    msg = "Error occured on rollback changes in file '/etc/freeradius/3.0/sites-available/smd'.";
                    _log.Error(msg, exception);
                    // A failed restore is thrown in place of the restart error, which then appears
                    // only in the log.
                    throw new RadiusException(msg, exception); 
                }
                
                throw new RadiusException(msg, e); 
            }
        }
        
        public async Task SetSecretAsync(string secret, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(secret))
            {
                throw new ArgumentException("secret is empty");
            }
            
            var nas = await _nasRepository.LoadByShortNameAsync(NasShortName, cancellationToken);
            // newNas and prevSecret record the state before the change, so the rollback can either
            // remove a created row or put the old secret back.
            var newNas = false;
            var prevSecret = nas?.Secret;

            if (nas == null)
            {
                // When no row named all exists, one is built here; it is only written by the save
                // below.
                nas = new NasEntity
                {
                    NasName = "*",
                    ShortName = NasShortName,
                    Type = "other"
                };

                newNas = true;
            }
            
            nas.Secret = secret;
            
            try
            {
                await _nasRepository.SaveAsync(nas, cancellationToken);
            }
            catch (Exception e)
            {
                var msg = "Error occured on save radius nas to db.";
                _log.Error(msg, e);
                throw new RadiusException(msg, e); 
            }

            try
            {
                var output = ReloadRadiusServer();
                if (!string.IsNullOrWhiteSpace(output.Error))
                {
                    throw new Exception(output.Error);
                }
            }
            catch (Exception e)
            {
                var msg = "Error occured on reload radius server.";
                _log.Error(msg, e);
                
                try
                {
                    // A row created by this call is deleted again; an existing row gets its
                    // previous secret, which may be null, saved back.
                    if (newNas)
                    {
                        await _nasRepository.DeleteAsync(nas, CancellationToken.None);
                    }
                    else
                    {
                        nas.Secret = prevSecret;
                        await _nasRepository.SaveAsync(nas, CancellationToken.None);
                    }
                }
                catch (Exception exception)
                {
                    msg = "Error occured on rollback nas changes.";
                    _log.Error(msg, exception);
                    throw new RadiusException(msg, exception); 
                }
                
                throw new RadiusException(msg, e); 
            }
        }

        private static BashOutput ReloadRadiusServer()
        {
            // On Windows nothing is run, and a new BashOutput is returned instead of a restart
            // result.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new BashOutput();
            }

            return Bash.Execute("sudo service freeradius restart");
        }
    }
}
