using System.Runtime.CompilerServices;
using Pelrevio.Core.Abstractions;

namespace Pelrevio.Core.Services
{
    /// <summary>
    /// A protected constructor and a static Instance field that is never assigned here, so Instance
    /// stays null unless a subclass sets it.
    /// </summary>
    public class DebugLogger
    {
        protected DebugLogger() { }

        public static ILogger Instance => _instance;
        private static ILogger _instance;

        /// <summary>
        /// Caller attributes fill in the file, member and line at compile time; the values are
        /// computed but not used.
        /// </summary>
        public void Error(string message,
            IDictionary<string, string> extraData = null,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            var attemptedClassName = Path.GetFileNameWithoutExtension(sourceFilePath);
            var attemptedMethodName = memberName;

            var fileLocation = $"{Path.GetFileName(sourceFilePath)}:{sourceLineNumber}";
            var callerName = $"{attemptedClassName}.{attemptedMethodName}";

            if (!string.IsNullOrEmpty(message))
            {
            }
        }
        public void Exception(Exception ex)
        {
        }
        /// <summary>
        /// Some early initalization might be needed for the logger to startup properly
        /// Call InitAsync to set that already created instance.
        /// </summary>
        public Task InitAsync()
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// Checks to see if the logger is enabled or not.
        /// </summary>
        public Task<bool> IsEnabled()
        {
            // Always reports enabled, whatever SetEnabled was given.
            return Task.FromResult(true);
        }
        /// <summary>
        /// Used to set the enabled property of this logger.
        /// </summary>
        public Task SetEnabled(bool value)
        {
            return Task.CompletedTask;
        }
    }
}
