using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Pelrevio.Core.Abstractions;

/// <summary>
/// Setup and the enabled flag are async. Error and Exception are synchronous, so callers can log
/// from any code path without awaiting.
/// </summary>
public interface ILogger
{
    /// <summary>
    /// Initializes the logger service.
    /// </summary>
    Task InitAsync();
    /// <summary>
    /// Checks if the loggger is enabled.
    /// </summary>
    /// <returns>The status (either enabled or desabled) of the logger.</returns>
    Task<bool> IsEnabled();
    /// <summary>
    /// Sets the state of the logger between enabled or disabled.
    /// </summary>
    /// <param name="value">The new sate of the logger.</param>
    Task SetEnabled(bool value);
    /// <summary>
    /// Prepares an error log with source code locatiom. To be used when no exception object is available.
    /// </summary>
    /// <param name="message">The message for the log entry.</param>
    /// <param name="extraData">Additional data that will be included as part of the log entry.</param>
    /// <param name="memberName">The implicit name of the calling function, do not add or set.</param>
    /// <param name="sourceFilePath">The implicit path of the source file, do not add or set.</param>
    /// <param name="sourceLineNumber">The implicit line number of the method call in the source file, do not add or set.</param>
    void Error(string message, IDictionary<string, string> extraData = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0);
    /// <summary>
    /// Processes the given exception for logging.
    /// </summary>
    /// <param name="ex">The exception that will be reviewed for logging.</param>
    void Exception(Exception ex);
    /// <summary>
    /// Both arguments are optional, so WriteLog() with neither is a valid call. Unlike Error and
    /// Exception, it returns a string.
    /// </summary>
    string WriteLog(string message = "", Exception exception = null);
}
