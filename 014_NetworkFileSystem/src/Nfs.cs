/*
 * Mounts and unmounts NFS exports on Linux by editing /etc/fstab and running system commands, and
 * reports a mount's space usage from df. Mounting first appends an fstab entry, then runs mount
 * with only the local point, so mount takes the source and options from that entry. If mount
 * prints anything, the mount counts as failed and the entry is removed again. Unmounting goes the
 * other way: umount first, then the entry is removed. Every command goes through RunCommand, which
 * returns stdout, or stderr when stdout is empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace NetworkFileSystem;

public class Nfs : INfs
{
    
    private readonly ILog _log = LogManager.GetLogger(typeof(Nfs));

    private const string FstabPath = "/etc/fstab";
    
    public async Task MountStorageAsync(string nfsSource, string localPoint, CancellationToken cancellationToken = default)
    {
        // Unmount builds this line the same way, so the duplicate check, the append and the
        // removal all match on identical text.
        var fstabLine = GetFstabLine(nfsSource, localPoint, cancellationToken);
        var fstabContent = await File.ReadAllTextAsync(FstabPath, cancellationToken);
        // This is a plain substring test: an identical entry anywhere in fstab counts as already
        // mounted, and no command is run.
        if (fstabContent.Contains(fstabLine))
        {
            var msg = $"'{nfsSource}' is already mounted to '{localPoint}'";
            _log.Warn(msg);
            return;
        }

        try
        {
            await AddMountToFstabAsync(fstabLine, cancellationToken);
        }
        catch (Exception e)
        {
            var msg = $"Error occured on add line '{fstabLine}' to '{FstabPath}'";
            _log.Error(msg, e);
            throw new NfsException(msg, e);
        }
        
        string mountOperationResult;
        try
        {
            // Only the mount point is passed, so mount reads the source and options from the fstab
            // entry just written; the append must therefore come first.
            mountOperationResult = RunCommand("mount", localPoint);
        }
        catch (Exception e)
        {
            var msg = $"Error occured on mount '{nfsSource}' to '{localPoint}'";
            _log.Error(msg);
            throw new NfsException(msg, e);
        }

        // A successful mount prints nothing, so any text means failure. The entry is removed so
        // that a retry is not skipped by the duplicate check.
        if (mountOperationResult != string.Empty)
        {
            await RemoveMountFromFstabAsync(fstabLine, cancellationToken);
            var msg = $"Error occured on mount '{nfsSource}' to '{localPoint}':{Environment.NewLine} {mountOperationResult}";
            throw new NfsException(msg);
        }

        try
        {
            // A failure here is only logged; the mount itself stays in place.
            RunCommand("sudo", "chmod", "-R", "777", localPoint);
        }
        catch (Exception)
        {
            _log.Error($"Error on settings write permissions (sudo chmod -R 777) to mounted NFS storage {localPoint}");
        }
    }

    public async Task UnmountStorageAsync(string nfsSource, string localPoint, CancellationToken cancellationToken = default)
    {
        string unmountOperationResult;
        try
        {
            unmountOperationResult = RunCommand("umount", localPoint);
        }
        catch (Exception e)
        {
            var msg = $"Error occured on unmount '{nfsSource}' to '{localPoint}'";
            _log.Error(msg, e);
            throw new NfsException(msg, e);
        }

        // Any output means umount failed, and the fstab entry is then kept, because removal only
        // happens after a silent unmount.
        if (unmountOperationResult != string.Empty) {
            var msg = $"Error occured on unmount '{nfsSource}' to '{localPoint}': {unmountOperationResult}";
            _log.Error(msg);
            throw new NfsException(msg);
        }

        var fstabLine = GetFstabLine(nfsSource, localPoint, cancellationToken);
        try
        {
            await RemoveMountFromFstabAsync(fstabLine, cancellationToken);
        }
        catch (Exception e)
        {
            var msg = $"Error occured on remove line '{fstabLine}' from '{FstabPath}'";
            _log.Error(msg, e);
            throw new NfsException(msg, e);
        }
    }

    public Task<(long, long)> GetMountInfoAsync(string localPoint, CancellationToken cancellationToken = default)
    {
        var dfResult = RunCommand("df", localPoint);
        var mountDfLines = dfResult.Split(Environment.NewLine);
        // df prints a header line and then one data row. Fields 1 and 2 of that row are the total
        // and used sizes in df's block units.
        var mountDf = mountDfLines[1].Split(" ", StringSplitOptions.RemoveEmptyEntries);
        
        var total = long.Parse(mountDf[1]);
        var used = long.Parse(mountDf[2]);
        
        return Task.FromResult((used, total));
    }

    private static async Task AddMountToFstabAsync(string fstabLine, CancellationToken cancellationToken)
    {
        // The newline prefix puts the entry on its own line even when fstab lacks a trailing
        // newline, and removal searches for this same prefix.
        await File.AppendAllTextAsync(FstabPath, Environment.NewLine + fstabLine, cancellationToken);
    }
    
    private static async Task RemoveMountFromFstabAsync(string fstabLine, CancellationToken cancellationToken)
    {
        var fstabContent = await File.ReadAllTextAsync(FstabPath, cancellationToken);
        // This removes every occurrence of a newline followed by the entry; a copy of the entry
        // that is not preceded by a newline stays in the file.
        fstabContent = fstabContent.Replace(Environment.NewLine + fstabLine, string.Empty);
        await File.WriteAllTextAsync(FstabPath, fstabContent, cancellationToken);
    }
    
    private static string RunCommand(string fileName, params string[] arguments)
    {
        using (var process = new Process())
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ApplicationException("no command to run");
            }

            process.StartInfo.FileName = fileName;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;

            // Blank arguments are dropped, so they never become empty argv entries.
            foreach (var argument in arguments.Where(a => !string.IsNullOrWhiteSpace(a)))
            {
                process.StartInfo.ArgumentList.Add(argument);
            }

            try
            {
                if (!process.Start())
                {
                    throw new ApplicationException("unable to run: " + string.Join(' ', arguments.Prepend(fileName)));
                }
            }
            catch (System.Exception)
            {
                throw;
            }

            // Output is read before WaitForExit, so the child cannot block on a full pipe while it
            // is being waited on.
            string strReturn = GetOutput(process);

            process.WaitForExit();

            return strReturn;
        }
    }
    
    private static string GetOutput(Process process)
    {
        // stderr is drained asynchronously while stdout is read synchronously, so neither pipe can
        // fill up and stall the process.
        var errorTask = process.StandardError.ReadToEndAsync();
        string strOutput = process.StandardOutput.ReadToEnd();
        var error = errorTask.Result;

        // The exit code is never examined; callers judge success only by whether this text is
        // empty.
        if (string.IsNullOrEmpty(strOutput))
            strOutput = error;

        return strOutput;
    }

    private static string GetFstabLine(string nfsSource, string localPoint, CancellationToken cancellationToken = default)
    {
        var source = EscapeFstabField(nfsSource, nameof(nfsSource));
        var point = EscapeFstabField(localPoint, nameof(localPoint));
        // For example, source 'srv:/data' and point '/mnt/my data' give 'srv:/data /mnt/my\040data
        // nfs …', with dump and pass both 0.
        return $"{source} {point}  nfs      user,rw,suid,dev,exec,auto,async    0       0";
    }

    private static string EscapeFstabField(string value, string paramName)
    {
        // Control characters such as newlines would break the one-line entry, so they are
        // rejected. Spaces become the fstab octal escape \040, and a null value passes through as
        // null.
        if (value != null && value.Any(char.IsControl))
        {
            throw new ArgumentException("Value must not contain control characters", paramName);
        }

        return value?.Replace(" ", "\\040");
    }
}
