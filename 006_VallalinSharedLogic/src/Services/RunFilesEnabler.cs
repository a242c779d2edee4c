/*
 * On systems other than Windows, marks the file torderio in the current working directory as
 * executable by running chmod through Bash. Any error is logged and swallowed, and on Windows
 * nothing is done.
 */
using System.Runtime.InteropServices;
using Vallalin.Common.ProcessUtils;
using log4net;

namespace Vallalin.SharedLogic.Services;

public static class RunFilesEnabler
{
    private static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    private static readonly ILog Log = LogManager.GetLogger(typeof(CoreService));

    public static void Run()
    {
        try
        {
            if (!IsWindows)
            {
                Bash.Execute("chmod +x torderio");
            }
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
    }
}
