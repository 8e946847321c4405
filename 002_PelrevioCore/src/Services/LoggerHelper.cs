/*
 * Reports an exception through the resolved ILogger service when one is available, and otherwise
 * sends it directly to App Center Crashes.
 */
using System.Runtime.CompilerServices;
using Microsoft.AppCenter.Crashes;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Utilities;

namespace Pelrevio.Core.Services
{
    public static class LoggerHelper
    {
        public static void LogEvenIfCantBeResolved(Exception ex)
        {
            var logger = ServiceContainer.Resolve<ILogger>("loggerService", true);
            if (logger != null)
            {
                logger.Exception(ex);
            }
            else
            {
                Crashes.TrackError(ex);
            }
        }
    }
}
