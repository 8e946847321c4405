/*
 * Checks whether an Android device is rooted or emulated. Root detection looks for su binaries at
 * common paths, and a separate check runs "which su"; IsDeviceRooted uses only the file check.
 */
using Android.Content;
using Microsoft.Maui.Devices;
using Pelrevio.Core.Services;
using System;
using System.IO;

namespace Pelrevio.App.Droid.Services
{
    public class DeviceUtils_Android : IDeviceUtils
    {
        #region IDeviceUtils - Implementation       

        public bool IsDeviceRooted()
        {
            return IsDeviceRootedFiles();
        }

        public bool IsDeviceRootedCommands()
        {
            return CanExecuteCommand("/system/xbin/which su")
                || CanExecuteCommand("/system/bin/which su")
                || CanExecuteCommand("which su");
        }

        public bool IsDeviceRootedFiles()
        {
            // A match on any path, whether a file or a directory, counts as rooted; only when no
            // path exists does the method return false.
            var files = new[]
            {
                "/system/app/Superuser.apk", "/sbin/su", "/system/bin/su",
                "/system/xbin/su", "/data/local/xbin/su", "/data/local/bin/su",
                "/system/sd/xbin/su", "/system/bin/failsafe/su", "/data/local/su", "/su/bin/su"
            };

            foreach (var file in files)
            {
                if (File.Exists(file) || Directory.Exists(file))
                    return true;
            }

            return false;
        }

        public bool CanExecuteCommand(string command)
        {
            try
            {
                // Counts only a command that succeeds, as which does when it finds su; the process is
                // then released.
                var process = Java.Lang.Runtime.GetRuntime().Exec(command);
                var succeeded = process.WaitFor() == 0;
                process.Destroy();
                return succeeded;
            }
            catch (Exception)
            {
                // Any failure to start or wait for the process, such as a missing binary, counts
                // as not rooted.
                return false;
            }
        }

        public bool DeviceIsEmulated()
        {
            // Relies on MAUI's DeviceInfo reporting the device type as virtual.
            return DeviceInfo.DeviceType == DeviceType.Virtual;
        }
        #endregion
    }
}
