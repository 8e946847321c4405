/*
 * Gives the rest of the app access to tokens and identity by passing each call on to the state
 * service, which does the storing. It also keeps the last access token it read or set in
 * _accessTokenForDecoding, which ClearTokenAsync sets back to null. Expiry checks parse the stored
 * expiration time and compare it with the current UTC time.
 */
using System;
using System.Threading.Tasks;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Utilities;

namespace Pelrevio.Core.Services
{
    public class TokenService : ITokenService
    {
        private readonly IStateService _stateService;

        /// <summary>
        /// Updated by GetTokenAsync, SetTokensAsync and the single-argument SetAccessTokenAsync;
        /// ClearCache sets it back to null.
        /// </summary>
        private string _accessTokenForDecoding = null;

        public TokenService(
            IStateService stateService)
        {
            _stateService = stateService;
        }

        public async Task<string> GetEmailAsync()
        {
            return await _stateService.GetEmailAsync();
        }

        public async Task<string> GetUserIdAsync()
        {
            return await _stateService.GetActiveUserIdAsync();
        }

        public async Task<string> GetTokenAsync()
        {
            _accessTokenForDecoding = await _stateService.GetAccessTokenAsync();
            return _accessTokenForDecoding;
        }

        public async Task<string> GetRefreshTokenAsync()
        {
            return await _stateService.GetRefreshTokenAsync();
        }

        public async Task<string> GetLegacyTokenAsync()
        {
            return await _stateService.GetLegacyTokenAsync();
        }

        public async Task<string> GetMFAKeyAsync()
        {
            return await _stateService.GetMFAKeyAsync();
        }

        public async Task<string> GetTokenExpirationTimeAsync()
        {
            return await _stateService.GetTokenExpirationTimeAsync();
        }

        public async Task SetEmailAsync(string email)
        {
            await _stateService.SetEmailAsync(email);
        }

        public async Task SetTokensAsync(string accessToken, string refreshToken, string legacyToken, string expirationTime)
        {
            _accessTokenForDecoding = accessToken;
            await _stateService.SetTokensAsync(accessToken, refreshToken, legacyToken, expirationTime);
        }

        public async Task SetAccessTokenAsync(string accessToken)
        {
            _accessTokenForDecoding = accessToken;
            await _stateService.SetAccessTokenAsync(accessToken);
        }
        /// <summary>
        /// Both writes run at the same time, and the state service skips each of them when no
        /// tokens section exists.
        /// </summary>
        public async Task SetAccessTokenAsync(string accessToken, string expirationTime)
        {
            await Task.WhenAll(SetAccessTokenAsync(accessToken), SetTokenExpirationTimeAsync(expirationTime));
        }
        public async Task SetRefreshTokenAsync(string refreshToken)
        {
            await _stateService.SetRefreshTokenAsync(refreshToken);
        }

        public async Task SetLegacyTokenAsync(string legacyToken)
        {
            await _stateService.SetLegacyTokenAsync(legacyToken);
        }

        public async Task SetMFAKeyAsync(string mfaKey)
        {
            await _stateService.SetMFAKeyAsync(mfaKey);
        }

        public async Task SetTokenExpirationTimeAsync(string expirationTime)
        {
            await _stateService.SetTokenExpirationTimeAsync(expirationTime);
        }

        /// <summary>
        /// Reads the stored access and refresh tokens and writes the same values back, which saves
        /// the state again and updates _accessTokenForDecoding.
        /// </summary>
        public async Task ToggleTokensAsync()
        {
            var token = await GetTokenAsync();
            var refreshToken = await GetRefreshTokenAsync();
            await SetAccessTokenAsync(token);
            await SetRefreshTokenAsync(refreshToken);
        }

        /// <summary>
        /// Clears the access token, refresh token and expiration time; the legacy token and MFA key
        /// stay stored.
        /// </summary>
        public async Task ClearTokenAsync(string userId = null)
        {
            ClearCache();
            
            await Task.WhenAll(new Task[]
            {
                _stateService.SetAccessTokenAsync(null),
                _stateService.SetRefreshTokenAsync(null),
                _stateService.SetTokenExpirationTimeAsync(null),
            });
        }

        private void ClearCache()
        {
            _accessTokenForDecoding = null;
        }

        /// <summary>
        /// Blocks on the async read through Result. Gives 0 when no expiration is stored and a
        /// negative number once it has passed. For example, an expiry that parses to 12:05:00 with
        /// now at 12:00:00 gives 300 seconds.
        /// </summary>
        public int TokenSecondsRemaining(DateTime? currentDateTime = null)
        {
            var tokentime = GetTokenExpirationTimeAsync().Result;
            
            if (tokentime == null)
            {
                return 0;
            }

            var expiry = DateTime.Parse(tokentime);
            var now = currentDateTime ?? DateTime.UtcNow;
            return (int)(expiry - now).TotalSeconds;

        }

        /// <summary>
        /// With the default 5 minutes the limit is 300 seconds: 300 remaining gives false and 299
        /// gives true. With the default, a missing expiration gives 0 and so reports that a refresh
        /// is needed.
        /// </summary>
        public bool TokenNeedsRefresh(int minutes = 5)
        {
            int sec = TokenSecondsRemaining();
            return (sec < (60 * minutes));
        }
    }
}
