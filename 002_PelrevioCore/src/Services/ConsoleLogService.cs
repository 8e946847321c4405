/*
 * Writes log messages to standard output with a level prefix such as "ERROR: ". The tag argument
 * is not printed, so lines from different tags look alike.
 */
using Pelrevio.Core.Abstractions;

namespace Pelrevio.Core.Services
{
    public class ConsoleLogService : INativeLogService
    {
        public void Debug(string tag, string message)
        {
            System.Console.WriteLine("DEBUG: {0}", message);
        }

        public void Info(string tag, string message)
        {
            System.Console.WriteLine("INFO: {0}", message);
        }

        public void Warning(string tag, string message)
        {
            System.Console.WriteLine("WARNING: {0}", message);
        }

        public void Error(string tag, string message)
        {
            System.Console.WriteLine("ERROR: {0}", message);
        }
    }
}
