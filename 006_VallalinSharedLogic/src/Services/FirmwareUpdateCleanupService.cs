/*
 * Removes firmware-update working directories that no longer match a record. Under the schedule
 * temp root, it deletes subfolders not named after a schedule's FirmwareUpdateRef. Under the
 * firmware update folder, it deletes subfolders not named after a host id. Any exception is logged
 * and swallowed, so a failure in the first pass also skips the second.
 */
using System.IO;
using Vallalin.Common.FirmwareUpdate;
using Vallalin.Dal.Repositories.Host;
using Vallalin.Dal.Repositories.Schedule;
using log4net;

namespace Vallalin.SharedLogic.Services;

public class FirmwareUpdateCleanupService
{
    private readonly ScheduleRepository _scheduleRepository;
    private readonly HostRepository _hostRepository;
    private readonly ILog _log = LogManager.GetLogger(typeof(FirmwareUpdateCleanupService));

    public FirmwareUpdateCleanupService(ScheduleRepository scheduleRepository, HostRepository hostRepository)
    {
        _scheduleRepository = scheduleRepository;
        _hostRepository = hostRepository;
    }

    public async Task Run()
    {
        try
        {
            var rootDir = FirmwareUpdateRepository.GetFirmwareUpdateTmpDirNameForSchedules();
            var schedules = await _scheduleRepository.GetAll();
            var tmpDirNames = schedules.Where(x => !string.IsNullOrEmpty(x.FirmwareUpdateRef)).Select(x => x.FirmwareUpdateRef).ToHashSet();
            CleanupDirectories(rootDir, tmpDirNames);

            rootDir = FirmwareUpdateRepository.FirmwareUpdateFolder;
            var hosts = await _hostRepository.GetAll();
            tmpDirNames = hosts.Select(x => x.Id.ToString()).ToHashSet();
            CleanupDirectories(rootDir, tmpDirNames);
        }
        catch (Exception e)
        {
            _log.Error($"Failed to cleanup firmware update.{Environment.NewLine}{e}");
        } 
    }

    /// <summary>
    /// Only top-level subdirectories are considered and names must match exactly; for example,
    /// folder "42" survives while host 42 exists. Paths ending in the schedule folder name or in
    /// "tmp" are never deleted. Other unmatched folders are removed with all their contents.
    /// </summary>
    private static void CleanupDirectories(string rootDir, HashSet<string?> dirNames)
    {
        var dirs = Directory.GetDirectories(rootDir, "*", SearchOption.TopDirectoryOnly).Where(x => !x.EndsWith(FirmwareUpdateRepository.FirmwareUpdateForScheduleFolder) && !x.EndsWith("tmp"));

        foreach (var dir in dirs)
        {
            var dirInfo = new DirectoryInfo(dir);
            if (!dirNames.Contains(dirInfo.Name))
            {
                Directory.Delete(dir, true);
            }
        }        
    }
}
