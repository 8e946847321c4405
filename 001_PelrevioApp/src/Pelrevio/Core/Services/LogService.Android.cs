/*
 * Implements the native logging interface on Android by passing each call's tag and message to
 * Android's Log.WriteLine at the matching priority, and registers itself through the
 * assembly-level Dependency attribute.
 */
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Services;
using Android.Util;

[assembly: Dependency(typeof(LogService_Android))]
namespace Pelrevio.Core.Services;

public class LogService_Android : INativeLogService
{
    public void Debug(string tag, string message)
    {
        Log.WriteLine(LogPriority.Debug, tag, message);
    }

    public void Info(string tag, string message)
    {
        Log.WriteLine(LogPriority.Info, tag, message);
    }

    public void Warning(string tag, string message)
    {
        // The interface calls this level Warning, but Android's priority is named Warn.
        Log.WriteLine(LogPriority.Warn, tag, message);
    }

    public void Error(string tag, string message)
    {
        Log.WriteLine(LogPriority.Error, tag, message);
    }
}
