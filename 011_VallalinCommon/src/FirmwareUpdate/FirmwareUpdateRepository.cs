/*
 * Builds firmware update directory paths under one root folder. The root comes from the
 * FirmwareUpdateFolder app setting, or "FirmwareUpdate" when that setting is missing. The static
 * constructor runs once before first use and creates the root's tmp folder and its Schedule/tmp
 * folder. The path getters only combine strings and create nothing. With a relative root, the
 * paths resolve against the process's working directory.
 */
using System.Configuration;
using System.IO;
using Vallalin.Common.IO;

namespace Vallalin.Common.FirmwareUpdate
{
    public class FirmwareUpdateRepository
    {
        public const string TmpFolder = "tmp";
        public static readonly string FirmwareUpdateFolder;
        public static readonly string FirmwareUpdateForScheduleFolder;

        /// <summary>
        /// Runs before any member is used, so both tmp folders exist before any getter is called.
        /// If creating them fails, the class cannot be initialized.
        /// </summary>
        static FirmwareUpdateRepository()
        {
            FirmwareUpdateFolder = ConfigurationManager.AppSettings["FirmwareUpdateFolder"] != null
                ? ConfigurationManager.AppSettings["FirmwareUpdateFolder"]
                : "FirmwareUpdate";
            FirmwareUpdateForScheduleFolder = "Schedule";

            DirectoryEx.CreateIfNotExists(Path.Combine(FirmwareUpdateFolder, TmpFolder));
            DirectoryEx.CreateIfNotExists(Path.Combine(FirmwareUpdateFolder, FirmwareUpdateForScheduleFolder, TmpFolder));
        }

        /// <summary>
        /// For host 5 and temp dir "a", this gives FirmwareUpdate/tmp/5/a (joined with the
        /// platform's separator).
        /// </summary>
        public static string GetFirmwareUpdateTmpDirName(int hostId, string temDir) => 
            Path.Combine(FirmwareUpdateFolder, TmpFolder, hostId.ToString(), temDir);

        /// <summary>
        /// Schedule temp folders are not split by host, unlike the per-host path above.
        /// </summary>
        public static string GetFirmwareUpdateTmpDirNameForSchedule(string tempDir) => 
            Path.Combine(FirmwareUpdateFolder, FirmwareUpdateForScheduleFolder, TmpFolder, tempDir);
        
        public static string GetFirmwareUpdateDirName(int hostId) => 
            Path.Combine(FirmwareUpdateFolder, hostId.ToString());

        /// <summary>
        /// The timestamp string is used as given as a folder name, so it must hold no characters
        /// the file system rejects.
        /// </summary>
        public static string GetFirmwareUpdateResultDirName(int hostId, string timestamp) => 
            Path.Combine(FirmwareUpdateFolder, hostId.ToString(), timestamp);

        public static string GetFirmwareUpdateTmpDirNameForSchedules() =>
            Path.Combine(FirmwareUpdateFolder, FirmwareUpdateForScheduleFolder, TmpFolder);
    }
}
