/*
 * Local lock contract: set a SecurityOptions choice through Setup, lock and unlock, query the lock
 * state, and set or validate a PIN string.
 */
using Pelrevio.Core.Enums;
using System.Threading.Tasks;
using Pelrevio.Core.Services;

namespace Pelrevio.Core.Abstractions;

public interface ISecurityService {
    Task<bool> NeedsSetup();
    Task Setup(SecurityOptions option);
    Task Reset();
    Task<bool> IsLocked();
    Task Unlock();
    Task Lock();
    Task SetPIN(string value);
    Task<bool> ValidatePIN(string value);
}
