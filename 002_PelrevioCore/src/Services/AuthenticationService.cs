/*
 * Manages the stored account through the injected state service. SetUser points the environment
 * service at the user's country, builds an Account with that region and saves it. The other
 * members read, update, remove or clear what the state service holds. Authenticate looks only at
 * the username and the security service's lock state.
 */
using System;
using System.Threading.Tasks;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Models.Domain;

namespace Pelrevio.Core.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        IEnvironmentService environmentService;
        IStateService stateService;
        ISecurityService securityService;

        public AuthenticationService(IEnvironmentService envService, IStateService stateService, ISecurityService securityService)
        {
            environmentService = envService;
            this.stateService = stateService;
            this.securityService = securityService;
        }

        /// <summary>
        /// The account is stored before this returns, and SetUser's errors reach the caller. No
        /// sign-in is made here, so the result is always NoneOrFailed.
        /// </summary>
        public async Task<LoginStatus> Init(string username, string password, string passphrase, string country, AccountType accountType, bool rememberMe)
        {
            await SetUser(username, password, passphrase, country, accountType, rememberMe);
            return LoginStatus.NoneOrFailed;
        }

        public async Task<Account> SetUser(string username, string password, string passphrase, string country, AccountType accountType, bool rememberMe)
        {
            // Setting the region first switches the environment URLs before the account is saved.
            // An unlisted country throws inside SetRegionAsync, so region.Value below is only read
            // for a listed country.
            await environmentService.SetRegionAsync(country);
            var region = environmentService.GetRegion(country);
            var account = new Account(username, password, passphrase, region.Value, accountType, rememberMe);
            await stateService.AddAccountAsync(account);
            return account;
        }

        /// <summary>
        /// This overload stores a ready-made account and leaves the selected region as it is.
        /// </summary>
        public async Task<Account> SetUser(Account account)
        {
            await stateService.AddAccountAsync(account);
            return account;
        }

        /// <summary>
        /// A non-empty username is enough here. No password is checked, and the outcome is Locked
        /// or Authenticated by the lock state alone.
        /// </summary>
        public async Task<LoginStatus> Authenticate(string username)
        {
            if (String.IsNullOrEmpty(username))
            {
                return LoginStatus.NoneOrFailed;
            }
            return await securityService.IsLocked()
                ? LoginStatus.Locked
                : LoginStatus.Authenticated;
        }

        public async Task UpdateAccountData(string username, string encryptedPassphrase, string pelrevioId)
        {
            await stateService.UpdateAccountData(username, encryptedPassphrase, pelrevioId);
        }

        public async Task Logout()
        {
            await stateService.RemoveAccountAsync();
        }

        public async Task Reset()
        {
            // Blanks both tokens while the account stays stored, unlike Logout, which removes it.
            await stateService.SetPasswordAccessTokenAsync(String.Empty, String.Empty);
        }

        public async Task<bool> IsAuthenticated()
        {
            return await stateService.IsAuthenticatedAsync();
        }

        public async Task<Account> GetLoginData()
        {
            return await stateService.GetAccountAsync();
        }

        /// <summary>
        /// Waits on GetAccountAsync's task with Result, so the calling thread blocks until the read
        /// completes.
        /// </summary>
        public Account LoginInfo => stateService.GetAccountAsync().Result;

        public async Task<bool> HasRememberMe()
        {
            return await stateService.GetRememberMeAsync();
        }

        public async Task ClearAccounts()
        {
            await stateService.ClearAccounts();
        }

        /// <summary>
        /// Asks the server whether the session is still active; the authed call first refreshes the
        /// access token when it is close to expiry.
        /// </summary>
        public void RefreshTokenExpiration()
        {
            // Wait blocks the caller, and a failure surfaces as an AggregateException wrapping the
            // original.
            Utilities.ServiceContainer.Resolve<IApiService>("apiService").IsSessionActive().Wait();
        }
    }
}
