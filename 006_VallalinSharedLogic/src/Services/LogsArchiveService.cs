using System.Configuration;
using Vallalin.Common.Types;
using Vallalin.Common.Utils;
using Vallalin.Common.Threading;

namespace Vallalin.SharedLogic.Services
{
	public class LogsArchiveService : IDisposable
	{
		private SequentialTimer? _timer;

		/// <summary>
		/// One archive pass runs at startup, then the timer repeats it every DaysInterval days;
		/// calling Run twice makes a second timer and drops the first without disposing it.
		/// </summary>
		public async Task Run()
		{
			await ArchiveLogs().ConfigureAwait(false);

			_timer = new SequentialTimer();
			_timer.Tick += OnLogsArchiveTimerTick;
			_timer.ChangeTimeout(TimeSpan.FromDays(LogsArchiveConfig.DaysInterval));
		}

		private Task OnLogsArchiveTimerTick(SequentialTimer arg)
		{
			return ArchiveLogs();
		}

		public void Dispose()
		{
			if (_timer != null)
			{
				_timer.Tick -= OnLogsArchiveTimerTick;
				_timer.ChangeTimeout(Timeout.InfiniteTimeSpan);
				_timer.Dispose();
			}
		}

		private static async Task ArchiveLogs()
		{
			var logsDir = ConfigurationManager.AppSettings["LogDirName"] ?? "/var/lib/vallalin-net/logs";
			var date = DateTime.Now;
			// The archive name carries only the date, so two runs on the same day produce the same
			// file name.
			var (file, hasFiles) = await VallalinZip.CreateZipArchive(logsDir, $"logs_{date:yyyy_MM_dd}.zip", filter: path =>
			{
				var doArchive = false;
				// Files that are already .zip are never archived (and so never deleted). Other files
				// are archived, then deleted, if last written before now minus
				// LogsLifeTimeBeforeArchiveInDays; for example, with 7 days, a run on the 10th
				// archives files last written before the 3rd.
				if (Path.GetExtension(path) != ".zip")
				{
					var fileInfo = new FileInfo(path);
					if (fileInfo.LastWriteTime < date.Subtract(TimeSpan.FromDays(LogsArchiveConfig.LogsLifeTimeBeforeArchiveInDays)))
					{
						doArchive = true;
					}
				}
				return doArchive;
			});

			// The zip is written only if something went into it, so a pass with nothing to archive
			// leaves no empty zip behind.
			if (hasFiles)
			{
				await File.WriteAllBytesAsync(Path.Combine(logsDir, file.FileName), file.Content).ConfigureAwait(false);
			}
		}
	}
}
