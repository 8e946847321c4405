/*
 * Declares bool-returning checks for rooted or emulated devices, including file-based and
 * command-based root tests.
 */
namespace Pelrevio.Core.Services;

public interface IDeviceUtils
{
    bool IsDeviceRooted();
    bool IsDeviceRootedFiles();
    bool IsDeviceRootedCommands();
    bool CanExecuteCommand(string command);
    bool DeviceIsEmulated();
}
