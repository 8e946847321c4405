/*
 * Keeps account state behind async getters and setters: the account, email, passphrase and its
 * encrypted form, password, remember-me, PelrevioId, access, refresh and legacy tokens, MFA key
 * and token expiration time. It also keeps pre-auth and active-user regions and environment URLs,
 * the SecurityOptions choice, the last unlock time and the security PIN, and it adds, removes and
 * clears accounts.
 */
using System;
using System.Threading.Tasks;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Models.Data;
using Pelrevio.Core.Models.Domain;

namespace Pelrevio.Core.Abstractions;

public interface IStateService
{
    Task Init();
    Task Reset();
    Task<bool> IsAuthenticatedAsync();
    Task<Account> GetAccountAsync();
    Task<string> GetActiveUserIdAsync();
    Task<string> GetEmailAsync();
    Task<string> GetPassphraseAsync();
    Task<string> GetPasswordAsync();
    Task<string> GetEncryptedPassphraseAsync();
    Task<bool> GetRememberMeAsync();
    Task<Account> GetRememberMeAccountAsync();
    Task<string> GetPelrevioId();
    Task<string> GetAccessTokenAsync();
    Task<string> GetLegacyTokenAsync();
    Task<string> GetRefreshTokenAsync();
    Task<string> GetMFAKeyAsync();
    Task<string> GetTokenExpirationTimeAsync();
    Task UpdateAccountData(string username, string encryptedPassphrase, string pelrevioId);
    Task SetRememberMe(bool value);
    Task SetEmailAsync(string value);
    Task AddAccountAsync(Account account);
    Task SetPassphraseAsync(string value);
    Task SetPasswordAsync(string value);
    Task SetPasswordAccessTokenAsync(string password, string accessToken);
    Task SetEncryptedPassphraseAsync(string value);
    Task SetPelrevioId(string value);
    Task SetAccessTokenAsync(string value);
    Task SetRefreshTokenAsync(string value);
    Task SetLegacyTokenAsync(string value);
    Task SetMFAKeyAsync(string value);
    Task SetTokenExpirationTimeAsync(string value);
    /// <summary>
    /// Sets all four token values in one call; the expiration time is a string, matching
    /// GetTokenExpirationTimeAsync.
    /// </summary>
    Task SetTokensAsync(string accessToken, 
        string refreshToken, 
        string legacyToken, 
        string expirationTime);
    /// <summary>
    /// Both region getters return a nullable Region, so callers must handle null.
    /// </summary>
    Task<Region?> GetPreAuthRegionAsync();
    Task<Region?> GetActiveUserRegionAsync();
    /// <summary>
    /// Gets the saved environment urls.
    /// </summary>
    Task<EnvironmentUrlData> GetEnvironmentUrlsAsync();
    Task<EnvironmentUrlData> GetPreAuthEnvironmentUrlsAsync();
    Task<SecurityOptions> GetSecurityOption();
    Task SetSecurityOption(SecurityOptions option);
    /// <summary>
    /// The last unlock time is a nullable DateTimeOffset, and SetLastUnlock accepts null as well.
    /// </summary>
    Task<DateTimeOffset?> GetLastUnlock();
    Task SetLastUnlock(DateTimeOffset? unlock);
    Task<string> GetSecurityPIN();
    Task SetSecurityPIN(string value);
    Task RemoveAccountAsync();
    Task ClearAccounts();
}
