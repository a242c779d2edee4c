/*
 * A log4net rolling file appender that also deletes old log files. After the base class rolls the
 * file, every file matching "*.log*" in the log file's directory is deleted if it was last written
 * more than MaxAgeInHours ago.
 */
using System;
using System.IO;
using log4net.Appender;

namespace Vallalin.Common.Logging.log4net.Appenders;

public class RollingFileByMaxAgeAppender: RollingFileAppender
{
    protected override void AdjustFileBeforeAppend()
    {
        base.AdjustFileBeforeAppend();

        var directoryName = Path.GetDirectoryName(File);
        
        if (directoryName is null)
        {
            return;
        }
        
        // The pattern covers every matching file in the directory, including files from other
        // appenders.
        var files = Directory.GetFiles(directoryName, "*.log*");

        foreach (var file in files)
        {
            // For example, with 720 hours, a file last written 31 days ago is deleted and one from
            // 29 days ago is kept.
            if (System.IO.File.GetLastWriteTime(file) < DateTime
                    .Now.Subtract(TimeSpan.FromHours(RollingFileAppenderConfig.MaxAgeInHours)))
            {
                DeleteFile(file);
            }
        }
    }
}
