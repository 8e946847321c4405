/*
 * Keeps the signed-in account's profile, tokens and settings, plus device security options, in one
 * State object cached in memory and saved under the storage key "state". Account reads go through
 * GetActiveState. It loads the cache from storage once, or starts an empty State, and then keeps
 * serving that same object until Reset or AddAccountAsync replaces it. Setters change the cached
 * object and then write the whole State back to storage. The pre-auth region and environment URLs
 * are read straight from their own storage keys each time and are never cached.
 */
using System;
using System.Threading.Tasks;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Models.Data;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Utilities;

namespace Pelrevio.Core.Services
{
    public class StateService : IStateService
    {
        private readonly IStorageService _storageService;
        private readonly IBroadcasterService _broadcasterService;

        /// <summary>
        /// In-memory copy of the saved state. It is null until GetActiveState first loads it, and
        /// afterwards only Reset and ScaffoldNewAccountAsync assign a different object.
        /// </summary>
        private State _state;

        public StateService(IStorageService storageService, IBroadcasterService broadcasterService)
        {
            _storageService = storageService;
            _broadcasterService = broadcasterService;
        }

        /// <summary>
        /// Forces the cache to load and writes it straight back, so storage holds a State after
        /// startup even when nothing was stored before.
        /// </summary>
        public async Task Init()
        {
            var state = await GetActiveState();

            await SaveStateToStorageAsync(state);
        }

        /// <summary>
        /// Drops everything, device security included, both in memory and in storage.
        /// </summary>
        public async Task Reset()
        {
            _state = new State();
            await SaveStateToStorageAsync(_state);
        }

        /// <summary>
        /// Any of the three sections may be null when no account has been added, and the Account is
        /// built from them as they are.
        /// </summary>
        public async Task<Account> GetAccountAsync()
        {
            var state = await GetActiveState();
            return new Account(state.AccountProfile, state.AccountTokens, state.AccountSettings);
        }

        /// <summary>
        /// These three helpers return the cached section objects themselves, so a setter that
        /// changes a returned object has already changed the cache before it saves.
        /// </summary>
        private async Task<AccountProfile> GetAccountProfileAsync()
        {
            var state = await GetActiveState();
            return state.AccountProfile;
        }

        private async Task<AccountTokens> GetAccountTokensAsync()
        {
            var state = await GetActiveState();
            return state.AccountTokens;
        }

        private async Task<AccountSettings> GetAccountSettingsAsync()
        {
            var state = await GetActiveState();
            return state.AccountSettings;
        }

        /// <summary>
        /// Null when there is no settings section; the pre-auth region stored under its own key is
        /// not consulted here.
        /// </summary>
        public async Task<Region?> GetActiveUserRegionAsync()
        {
            var account = await GetAccountSettingsAsync();
            return account?.Region;
        }

        public async Task<EnvironmentUrlData> GetEnvironmentUrlsAsync()
        {
            var account = await GetAccountSettingsAsync();
            return account?.EnvironmentUrls;
        }

        public async Task<string> GetAccessTokenAsync()
        {
            var account = await GetAccountTokensAsync();
            return account?.AccessToken;
        }

        /// <summary>
        /// A null, empty or whitespace-only token counts as signed out.
        /// </summary>
        public async Task<bool> IsAuthenticatedAsync()
        {
            var token = await GetAccessTokenAsync();
            return !string.IsNullOrWhiteSpace(token);
        }

        private async Task<State> GetStateFromStorageAsync()
        {
            return await _storageService.GetAsync<State>("state");
        }

        /// <summary>
        /// Read from storage on every call, under a key separate from the cached State.
        /// </summary>
        public async Task<Region?> GetPreAuthRegionAsync()
        {
            return await _storageService.GetAsync<Region?>("regionEnvironment");
        }

        public async Task<EnvironmentUrlData> GetPreAuthEnvironmentUrlsAsync()
        {
            return await _storageService.GetAsync<EnvironmentUrlData>("preAuthEnvironmentUrls");
        }

        public async Task<string> GetActiveUserIdAsync()
        {
            var account = await GetAccountProfileAsync();
            return account?.Username;
        }

        public async Task<string> GetEmailAsync()
        {
            var account = await GetAccountProfileAsync();
            return account?.Email;
        }

        public async Task<string> GetPasswordAsync()
        {
            var account = await GetAccountTokensAsync();
            return account?.Password;
        }

        /// <summary>
        /// Does nothing and saves nothing when the state has no tokens section yet. The same holds
        /// for every token setter below that checks for null, unlike SetPassphraseAsync and
        /// SetEncryptedPassphraseAsync.
        /// </summary>
        public async Task SetPasswordAsync(string value)
        {
            var account = await GetAccountTokensAsync();
            if (account != null)
            {
                account.Password = value;
                await SaveAccountAsync(account);
            }
        }

        public async Task SetPasswordAccessTokenAsync(string password, string accessToken)
        {
            var account = await GetAccountTokensAsync();
            if (account != null)
            {
                account.Password = password;
                account.AccessToken = accessToken;
                await SaveAccountAsync(account);
            }
        }

        public async Task<string> GetPassphraseAsync()
        {
            var account = await GetAccountTokensAsync();
            return account?.Passphrase;
        }

        public async Task SetPassphraseAsync(string value)
        {
            // Saving copies the tokens into the state, so a new object serves when none exists yet.
            var account = await GetAccountTokensAsync() ?? new AccountTokens();
            account.Passphrase = value;
            await SaveAccountAsync(account);
        }

        public async Task<string> GetEncryptedPassphraseAsync()
        {
            var account = await GetAccountTokensAsync();
            return account?.EncryptedPassphrase;
        }

        /// <summary>
        /// Creates the tokens section when it is missing and attaches it to the state before
        /// writing, so the value is stored even on a fresh state.
        /// </summary>
        public async Task SetEncryptedPassphraseAsync(string value)
        {
            var state = await GetActiveState();
            var account = await GetAccountTokensAsync();
            if(account == null)
            {
                account = new AccountTokens();
                state.AccountTokens = account;
            }

            account.EncryptedPassphrase = value;
            await SaveStateToStorageAsync(state);
        }

        /// <summary>
        /// Same pattern as the encrypted passphrase: a missing settings section is created and
        /// attached first, then the whole state is saved.
        /// </summary>
        public async Task SetRememberMe(bool value)
        {
            var state = await GetActiveState();
            var account = await GetAccountSettingsAsync();
            if (account == null)
            {
                account = new AccountSettings();
                state.AccountSettings = account;
            }

            account.RememberMe = value;
            await SaveStateToStorageAsync(state);
        }

        /// <summary>
        /// Gives false when no settings section exists.
        /// </summary>
        public async Task<bool> GetRememberMeAsync()
        {
            var account = await GetAccountSettingsAsync();
            return account?.RememberMe ?? false;
        }

        public async Task<Account> GetRememberMeAccountAsync()
        {
            var profile = await GetAccountProfileAsync();
            var tokens = await GetAccountTokensAsync();
            var settings = await GetAccountSettingsAsync();

            return new Account(profile, tokens, settings);
        }

        public async Task<string> GetPelrevioId()
        {
            var account = await GetAccountProfileAsync();
            return account?.PelrevioId;
        }

        /// <summary>
        /// A missing profile is created and attached to the cached state before the id is set and
        /// the state is written.
        /// </summary>
        public async Task SetPelrevioId(string value)
        {
            var state = await GetActiveState();
            var account = await GetAccountProfileAsync();
            if (account == null)
            {
                account = new AccountProfile();
                state.AccountProfile = account;
            }

            account.PelrevioId = value;
            await SaveStateToStorageAsync(state);
        }

        /// <summary>
        /// Creates any missing profile or tokens section, then overwrites only the fields whose
        /// argument is non-empty; a null or empty argument keeps the current value. The username
        /// fills both Email and Username, so passing "user1" sets both to "user1".
        /// </summary>
        public async Task UpdateAccountData(string username, string encryptedPassphrase, string pelrevioId)
        {
            var state = await GetActiveState();
            var account = await GetAccountProfileAsync();
            var tokens = await GetAccountTokensAsync();
            if (account == null)
            {
                account = new AccountProfile();
                state.AccountProfile = account;
            }
            if (tokens == null)
            {
                tokens = new AccountTokens();
                state.AccountTokens = tokens;
            }

            if (!string.IsNullOrEmpty(username))
            {
                account.Email = username;
                account.Username = username;
            }

            if (!string.IsNullOrEmpty(pelrevioId))
            {
                account.PelrevioId = pelrevioId;
            }

            if (!string.IsNullOrEmpty(encryptedPassphrase))
            {
                tokens.EncryptedPassphrase = encryptedPassphrase;
            }

            await SaveStateToStorageAsync(state);
        }

        public async Task<string> GetRefreshTokenAsync()
        {
            var tokens = await GetAccountTokensAsync();
            return tokens?.RefreshToken;
        }

        public async Task<string> GetLegacyTokenAsync()
        {
            var account = await GetAccountTokensAsync();
            return account?.LegacyToken;
        }

        public async Task<string> GetMFAKeyAsync()
        {
            var account = await GetAccountTokensAsync();
            return account?.MFAKey;
        }

        public async Task<string> GetTokenExpirationTimeAsync()
        {
            var account = await GetAccountTokensAsync();
            return account?.TokenExpirationTime;
        }

        /// <summary>
        /// Email and Username are always set together. A missing profile is created and attached
        /// first, and SaveAccountAsync then replaces it with a new object built from it.
        /// </summary>
        public async Task SetEmailAsync(string value)
        {
            var account = await GetAccountProfileAsync();
            if (account == null)
            {
                account = new AccountProfile();
                var state = await GetActiveState();
                state.AccountProfile = account;
            }

            account.Email = value;
            account.Username = value;
            await SaveAccountAsync(account);
        }

        /// <summary>
        /// Writes the entire State under "state"; every change this class saves goes through here.
        /// </summary>
        private async Task SaveStateToStorageAsync(State state)
        {
            await _storageService.SaveAsync("state", state);
        }

        public async Task SetAccessTokenAsync(string value)
        {
            var account = await GetAccountTokensAsync();
            if (account != null)
            {
                account.AccessToken = value;
                await SaveAccountAsync(account);
            }
        }

        public async Task SetRefreshTokenAsync(string value)
        {
            var account = await GetAccountTokensAsync();
            if (account != null)
            {
                account.RefreshToken = value;
                await SaveAccountAsync(account);
            }
        }

        public async Task SetLegacyTokenAsync(string value)
        {
            var account = await GetAccountTokensAsync();
            if (account != null)
            {
                account.LegacyToken = value;
                await SaveAccountAsync(account);
            }
        }

        public async Task SetMFAKeyAsync(string value)
        {
            var account = await GetAccountTokensAsync();
            if (account != null)
            {
                account.MFAKey = value;
                await SaveAccountAsync(account);
            }
        }

        public async Task SetTokenExpirationTimeAsync(string value)
        {
            var account = await GetAccountTokensAsync();
            if (account != null)
            {
                account.TokenExpirationTime = value;
                await SaveAccountAsync(account);
            }
        }

        public async Task SetTokensAsync(string accessToken, string refreshToken, string legacyToken, string expirationTime)
        {
            var account = await GetAccountTokensAsync();
            if (account != null)
            {
                account.AccessToken = accessToken;
                account.RefreshToken = refreshToken;
                account.LegacyToken = legacyToken;
                account.TokenExpirationTime = expirationTime;
                await SaveAccountAsync(account);
            }
        }

        /// <summary>
        /// Each overload puts a new object built from the given one into the matching section of
        /// the cached state and writes the state. After that the object the caller edited is no
        /// longer the one the state holds.
        /// </summary>
        private async Task SaveAccountAsync(AccountProfile account)
        {
            var state = await GetActiveState();
            state.AccountProfile = new AccountProfile(account);
            await SaveStateToStorageAsync(state);
        }

        private async Task SaveAccountAsync(AccountTokens account)
        {
            var state = await GetActiveState();
            state.AccountTokens = new AccountTokens(account);
            await SaveStateToStorageAsync(state);
        }

        private async Task SaveAccountAsync(AccountSettings account)
        {
            var state = await GetActiveState();
            state.AccountSettings = new AccountSettings(account);
            await SaveStateToStorageAsync(state);
        }

        public async Task AddAccountAsync(Account account)
        {
            await ScaffoldNewAccountAsync(account);
        }

        /// <summary>
        /// Reads storage directly rather than the cache and puts the account's three sections on
        /// that state, so any Security already stored is kept. It saves, and only then makes that
        /// state the cache, so if the save throws the previous cache stays in place.
        /// </summary>
        private async Task ScaffoldNewAccountAsync(Account account)
        {
            var state = await GetStateFromStorageAsync();
            if (state == null)
            {
                state = new State();
            }

            state.AccountProfile = account.Profile;
            state.AccountTokens = account.Tokens;
            state.AccountSettings = account.Settings;

            await SaveStateToStorageAsync(state);

            _state = state;
        }

        /// <summary>
        /// When no security section exists, null is passed to FromString.
        /// </summary>
        public async Task<SecurityOptions> GetSecurityOption()
        {
            var state = await GetActiveState();
            var deviceSecurity = state.Security;

            return SecurityOptionsExtensions.FromString(deviceSecurity?.CurrentOption);
        }

        public async Task SetSecurityOption(SecurityOptions option)
        {
            // Creates Security when it is missing, so the assignment to CurrentOption below has an
            // object to write to.
            await SetStateSecurity();

            var state = await GetActiveState();
            var deviceSecurity = state.Security;

            deviceSecurity.CurrentOption = option.Description();

            await SaveStateToStorageAsync(state);
        }

        /// <summary>
        /// The time is stored as text, and a missing or empty value reads back as null.
        /// </summary>
        public async Task<DateTimeOffset?> GetLastUnlock()
        {
            var state = await GetActiveState();
            var deviceSecurity = state.Security;

            var lastUnlock = deviceSecurity?.LastUnlock;

            return string.IsNullOrEmpty(lastUnlock) ? default(DateTimeOffset?) : DateTimeOffset.Parse(lastUnlock);
        }

        public async Task SetLastUnlock(DateTimeOffset? unlock)
        {
            await SetStateSecurity();

            var state = await GetActiveState();
            var deviceSecurity = state.Security;

            // ToString on a null DateTimeOffset? gives an empty string, which GetLastUnlock turns
            // back into null. Otherwise the current culture's default format is written and parsed
            // back with DateTimeOffset.Parse.
            deviceSecurity.LastUnlock = unlock.ToString();

            await SaveStateToStorageAsync(state);
        }

        /// <summary>
        /// Gives an empty string rather than null when there is no security section or no PIN.
        /// </summary>
        public async Task<string> GetSecurityPIN()
        {
            var state = await GetActiveState();
            var account = state.Security;

            return account?.UnlockPIN ?? string.Empty;
        }

        /// <summary>
        /// The PIN is stored only while the current option is PIN. With any other option the call
        /// still creates Security if needed and saves the state, but the PIN is left as it was.
        /// </summary>
        public async Task SetSecurityPIN(string value)
        {
            await SetStateSecurity();

            var state = await GetActiveState();

            if (state?.Security != null &&
                state.Security.CurrentOption == SecurityOptions.PIN.Description())
            {
                state.Security.UnlockPIN = value;
            }

            await SaveStateToStorageAsync(state);
        }

        /// <summary>
        /// Only changes the cache, so each caller saves the state afterwards.
        /// </summary>
        private async Task SetStateSecurity()
        {
            var state = await GetActiveState();
            if (state.Security == null)
            {
                state.Security = new DeviceSecurity();
            }
        }

        /// <summary>
        /// The profile and tokens are cleared. Settings stay in the cached state and in storage.
        /// </summary>
        public async Task RemoveAccountAsync()
        {
            var state = await GetActiveState();
            if (state != null)
            {
                state.AccountProfile = null;
                state.AccountTokens = null;
            }
            await SaveStateToStorageAsync(state);
        }

        /// <summary>
        /// Nulls the three account sections in the cache, while storage is overwritten with a
        /// brand-new State.
        /// </summary>
        public async Task ClearAccounts()
        {
            var state = await GetActiveState();
            if (state != null)
            {
                state.AccountProfile = null;
                state.AccountTokens = null;
                state.AccountSettings = null;
            }
            await SaveStateToStorageAsync(new State());
        }

        /// <summary>
        /// Lazy loader behind the account reads. The first call reads "state" from storage and
        /// falls back to a new State when nothing is stored. Later calls return the cached object
        /// without reading storage.
        /// </summary>
        private async Task<State> GetActiveState()
        {
            if (_state == null)
            {
                var state = await GetStateFromStorageAsync();
                _state = state ?? new State();
            }

            return _state;
        }
    }
}
