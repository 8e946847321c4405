/*
 * Records an error by first writing it to the platform's native log service, then building a
 * LogEvent with time, device, user and exception details, and posting it through the API service
 * under a freshly generated request ID. WriteLog returns that ID, or an empty string if any step
 * throws. The static Set* helpers fill in the same LogEvent instance they are given and return it,
 * so they can be chained in sequence. SendLog hands the event to SendLogAnonymous when its own
 * send throws.
 */
using System.Runtime.CompilerServices;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Utilities;

namespace Pelrevio.Core.Services
{
    public class Logger : ILogger
    {
        public string WriteLog(string message = "", Exception exception = null)
        {
            try
            {
                // Native logging runs before the event is built, so the message still reaches the
                // platform log even if a later step throws.
                LogNatively(message, exception);
                var logEvent = new LogEvent { EventTime = DateTime.UtcNow };

                logEvent = SetDeviceInfo(logEvent);
                logEvent = SetUserInformation(logEvent);
                logEvent = SetExceptionInfo(logEvent, exception);
                logEvent.Message = message;

                // The same GUID is sent with the event and returned to the caller, so a caller can
                // quote it to match the stored server-side record.
                var ppRequestID = Guid.NewGuid().ToString();

                SendLog(logEvent, ppRequestID);

                return ppRequestID;
            }
            catch (Exception)
            {
                // An empty string tells the caller the log was not sent. Exceptions from resolving
                // services, reading device or user data, or sending all end up here.
                return string.Empty;
            }
        }

        /// <summary>
        /// Simply calls the native implementation for logging.
        /// </summary>
        void LogNatively(string message = "", Exception exception = null)
        {
            var nativeSvc = ServiceContainer.Resolve<INativeLogService>("nativeLogService", false);
            if (nativeSvc is not null)
            {
                // With no exception, the message goes in the second argument and the first is
                // empty. With an exception, the message moves to the first argument and
                // exception.ToString(), which includes type, message and stack trace, goes in the
                // second.
                if (exception is null)
                {
                    nativeSvc.Error("", message);
                }
                else
                {
                    nativeSvc.Error(message, exception.ToString());
                }
            }
        }

        static LogEvent SetExceptionInfo(LogEvent logEvent, Exception exception)
        {
            // Plain messages leave the exception fields untouched. Otherwise, null exception
            // properties are stored as empty strings.
            if (exception == null)
            {
                return logEvent;
            }

            logEvent.StackTrace = exception.StackTrace ?? "";
            logEvent.ErrorMessage = exception.Message ?? "";
            logEvent.Source = exception.Source ?? "";
            logEvent.Method = (exception.TargetSite != null ? exception.TargetSite.ToString() : "") ?? "";
            logEvent.FullException = exception;
            return logEvent;
        }

        /// <summary>
        /// Reads the MAUI AppInfo and DeviceInfo values. Enum-typed values such as platform, device
        /// type and idiom are stored in their ToString form.
        /// </summary>
        static LogEvent SetDeviceInfo(LogEvent logEvent)
        {
            logEvent.AppVersion = AppInfo.VersionString;
            logEvent.OS = DeviceInfo.Platform.ToString() ?? "";
            logEvent.OSVersion = DeviceInfo.VersionString ?? "";
            logEvent.PhoneType = DeviceInfo.DeviceType.ToString() ?? "";
            logEvent.Model = DeviceInfo.Model ?? "";
            logEvent.Idiom = DeviceInfo.Idiom.ToString() ?? "";
            logEvent.Manufacturer = DeviceInfo.Manufacturer ?? "";
            return logEvent;
        }

        static LogEvent SetUserInformation(LogEvent logEvent)
        {
            var authSvc = ServiceContainer.Resolve<IAuthenticationService>("authenticationService", false);
            var environmentService = ServiceContainer.Resolve<IEnvironmentService>("environmentService", false);
            var loginInfo = authSvc.LoginInfo;

            // With no login info, both email and user id become empty strings.
            logEvent.UserEmail = loginInfo?.Profile.Email ?? "";
            logEvent.UserId = loginInfo?.Profile.Username ?? "";
            if (loginInfo != null)
            {
                // The user's saved region is mapped to a country, and the country to the
                // datacenter the event is tagged with.
                logEvent.Datacenter = environmentService.GetDatacenter(environmentService.GetCountry(loginInfo.Settings.Region));
            }
            else // Defaults to the US
            {
                // Only the event is sent to the US datacenter; the region the user chose stays.
                logEvent.Datacenter = environmentService.GetDatacenter(Models.Data.EnvironmentUrlData.DefaultUS.Name);
            }

            return logEvent;
        }

        static void SendLog(LogEvent logEvent, string ppRequestID)
        {
            try
            {
                // An exception from resolving or calling the API service falls back to
                // SendLogAnonymous, which swallows its own exceptions, so SendLog never throws to
                // WriteLog.
                var apiSvc = ServiceContainer.Resolve<IApiService>("apiService", false);
                apiSvc.Log("error", logEvent, ppRequestID);
            }
            catch (Exception)
            {
                SendLogAnonymous(logEvent, ppRequestID);
            }
        }
        static void SendLogAnonymous(LogEvent logEvent, string ppRequestID)
        {
            try
            {
                var apiSvc
 = ServiceContainer.Resolve<IApiService>("apiService", false);
                apiSvc.Log("error", logEvent, ppRequestID);
            }
            catch (Exception)
            {
            }
        }

        #region Backwards Compatibility Stuff

        public void Exception(Exception ex)
        {
        }

        public Task InitAsync()
        {
            return Task.CompletedTask;
        }

        public Task<bool> IsEnabled()
        {
            return Task.FromResult(true);
        }

        public Task SetEnabled(bool value)
        {
            return Task.CompletedTask;
        }

        public void Error(string message,
        IDictionary<string, string> extraData = null,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0)
        {
            var attemptedClassName = Path.GetFileNameWithoutExtension(sourceFilePath);
            var attemptedMethodName = memberName;

            _ = $"{Path.GetFileName(sourceFilePath)}:{sourceLineNumber}";
            _ = $"{attemptedClassName}.{attemptedMethodName}";

            if (!string.IsNullOrEmpty(message))
            {
            }
        }
        #endregion
    }
}
