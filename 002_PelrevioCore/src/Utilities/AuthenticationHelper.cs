/*
 * Drives sign-in and sign-out through the authentication, API and sync services. Both Login
 * overloads first register the account with the authentication service. ProcessLogin then chooses
 * the API call by account type and turns its Results, or any exception, into a LoginResults
 * holding a status, an MFA type or a message. Logout calls Reset when remember-me is stored and
 * Logout otherwise, then resets sync and clears autofill data when autofill is on.
 */
using System;
using System.Threading.Tasks;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Models.Legacy;
using Enums = Pelrevio.Core.Enums;
using Models = Pelrevio.Core.Models;
using Pelrevio.Core.Services;

namespace Pelrevio.Core.Utilities
{
    public class AuthenticationHelper
    {
        private IAuthenticationService _authenticationService;
        private IApiService _apiService;
        private ISyncService _syncService;
                
        public AuthenticationHelper(IAuthenticationService authenticationService, IApiService apiService, ISyncService syncService)
        {
            _authenticationService = authenticationService;
            _apiService = apiService;
            _syncService = syncService;
        }

        public async Task<LoginResults> Login(Account account)
        {
            await _authenticationService.SetUser(account);
            return await ProcessLogin(account);
        }
        
        public async Task<LoginResults> Login(string username, string password, string passphrase, string country,
            Enums.AccountType accountType, bool rememberMe)
        {
            // This overload gets its Account from SetUser, so both overloads reach ProcessLogin
            // with an account the authentication service already holds.
            var account = await _authenticationService.SetUser(username, password, passphrase, country,
                accountType, rememberMe);
            return await ProcessLogin(account);
        }

        /// <summary>
        /// Any failure ends up as NoneOrFailed with a message; an account type other than Pelrevio
        /// or Nable throws inside the try and reports "Failed to authenticate".
        /// </summary>
        private async Task<LoginResults> ProcessLogin(Account account)
        {
            // The status starts as NoneOrFailed, so every early return from a catch reports
            // failure without setting it again.
            LoginResults loginResults = new LoginResults { LoginStatus = Enums.LoginStatus.NoneOrFailed };
            
            Models.Results results;
            try
            {
                switch (account.Settings.AccountType) 
                {
                    case Enums.AccountType.Pelrevio:
                        // Both API calls are synchronous and take the same scope string
                        // everything; only the call made differs by account type.
                        results = _apiService.V2UserAuthentication("everything", account);
                        break;
                    case Enums.AccountType.Branovik:
                        results = _apiService.SSOAuthentication("everything", account);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            catch (Exceptions.NetworkException)
            {
                // The network and session exceptions are caught before the general one so that
                // each gets its own message instead of the generic one.
                loginResults.Message = "Network not available.";
                return loginResults;
            } 
            catch (Exceptions.SessionException)
            {
                loginResults.Message = "Session expired, please login again.";
                return loginResults;
            } 
            catch (Exception) 
            {
                loginResults.Message = "Failed to authenticate";
                return loginResults;
            }
       
            if (results.Success)
            {
                // Only a successful result reaches the authentication service, and the status it
                // returns becomes the login status.
                loginResults.LoginStatus = await _authenticationService.Authenticate(
                    account.Profile.Username);
            } 
            else if (results.MFAMethod != null && results.MFAMethod != "")
            {
                // A failed result with a non-empty MFAMethod asks for a second factor, and the
                // method name goes back to the caller.
                loginResults.LoginStatus = Enums.LoginStatus.MFARequired;
                loginResults.MFAType = results.MFAMethod;
            }
            else
            {
                loginResults.LoginStatus = Enums.LoginStatus.NoneOrFailed; 
                // Any other failure passes the message from the result through unchanged.
                loginResults.Message = results.Message;
            }

            return loginResults;
        }

        public async Task Logout()
        {
            if (await _authenticationService.HasRememberMe())
            {
                await _authenticationService.Reset();   
            }
            else
            {
                await _authenticationService.Logout();
            }
            // Sync state is reset in both branches, after the credentials step.
            _syncService.Reset();
            
            // The device action service is looked up by name when Logout runs; its autofill data
            // is cleared only when autofill is enabled.
            Services.IDeviceAction deviceActionService = ServiceContainer.Resolve<Services.IDeviceAction>("deviceAction", false);
            if (deviceActionService.AutofillEnabled()) 
            {
                deviceActionService.ClearAutofillData();
            }
        }
    }
}
