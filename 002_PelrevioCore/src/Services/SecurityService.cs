using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;

namespace Pelrevio.Core.Services
{
    // Lets the client app control their own security options.
    // We can default then but let it be customized end to end.
    public class SecurityService : ISecurityService
    {

        readonly IStateService _stateService;
        public readonly Dictionary<string, SecurityOptions> LocalSecurityOptions;

        public SecurityService(IStateService stateService)
        {
            _stateService = stateService;
            // Maps option names to the enum; not used by the methods below.
            LocalSecurityOptions = new Dictionary<string, SecurityOptions>
            {
                { "Unset", SecurityOptions.Unset },
                { "None", SecurityOptions.None },
                { "PIN", SecurityOptions.PIN },
                { "Biometric", SecurityOptions.Biometric }
            };
        }

        /// <summary>
        ///     Checks whether their security option has not been chosen yet.
        /// </summary>
        public async Task<bool> NeedsSetup()
        {
            return (await _stateService.GetSecurityOption() == SecurityOptions.Unset);
        }

        /// <summary>
        ///     Sets their security option.
        /// </summary>
        public async Task Setup(SecurityOptions option)
        {
            await _stateService.SetSecurityOption(option);

            if (option is SecurityOptions.Biometric or SecurityOptions.PIN)
            {
                // PIN and Biometric start unlocked, so setup is not followed at once by a lock
                // prompt.
                await _stateService.SetLastUnlock(DateTimeOffset.Now);
            }
        }

        public async Task Reset()
        {
            await _stateService.SetSecurityOption(SecurityOptions.Unset);
            // Clearing the last unlock means that if an option is set again without Setup, the app
            // is locked at once.
            await _stateService.SetLastUnlock(null);
        }

        public async Task<bool> IsLocked()
        {
            // Unset and None are never locked; a null last unlock always is.
            bool locked = true;

            if (await NeedsSetup()) { return !locked; }

            if (await _stateService.GetSecurityOption() == SecurityOptions.None)
            {
                return !locked;
            }

            // No last unlock means this needs to be presented.
            var lastUnlock = await _stateService.GetLastUnlock();

            if (lastUnlock == null) return locked;

            // We check and see if the time 10 minutes has passed.
            var delta = DateTimeOffset.Now - lastUnlock;
            var timeout = TimeSpan.FromMinutes(Constants.SecurityMaxIdleMinutes);

            // Locked only when more than 10 minutes have passed; exactly 10 minutes still counts
            // as unlocked.
            locked = delta > timeout;

            return locked;
        }


        // User Interaction allows unlocking without having to go back through Single Sign On
        public async Task Unlock()
        {
            var option = await _stateService.GetSecurityOption();
            bool ignore = (
                    option == SecurityOptions.Unset ||
                    option == SecurityOptions.None
            );

            // Because of precedence this reads (!ignore && PIN) or Biometric; the result is still
            // PIN or Biometric only, since ignore is false for both.
            if (!ignore && option is SecurityOptions.PIN or SecurityOptions.Biometric)
            {
                // Update the last unlock time.
                await _stateService.SetLastUnlock(DateTimeOffset.Now);
            }
        }

        public async Task Lock()
        {
            var option = await _stateService.GetSecurityOption();
            bool ignore = (
                    option == SecurityOptions.Unset ||
                    option == SecurityOptions.None
            );

            // A null last unlock makes IsLocked return true until the next Unlock.
            if (!ignore && option is SecurityOptions.PIN or SecurityOptions.Biometric)
            {
                //  update the last unlock as null so when lock is checked it's always true.
                await _stateService.SetLastUnlock(null);
            }
        }

        public async Task SetPIN(string pin)
        {
            // The PIN is stored only when the option is already PIN, so call Setup(PIN) first;
            // otherwise the call is silently ignored.
            if (await _stateService.GetSecurityOption() == SecurityOptions.PIN)
            {
                await _stateService.SetSecurityPIN(pin);
            }
        }

        public async Task<bool> ValidatePIN(string value)
        {

            if (string.IsNullOrEmpty(value)) return false;

            if (await _stateService.GetSecurityOption() != SecurityOptions.PIN)
            {
                return false;
            }

            var savedPIN = await _stateService.GetSecurityPIN();
            // Plain ordinal string equality; a null saved PIN never matches.
            return (value.Equals(savedPIN));
        }
    }
}
