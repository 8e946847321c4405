/*
 * Token contract with async getters and setters for the email, user id, access, refresh and legacy
 * tokens, MFA key and expiration time, plus clearing, toggling and expiry checks.
 */
using System;
using System.Threading.Tasks;

namespace Pelrevio.Core.Abstractions;

public interface ITokenService
{
    /// <summary>
    /// userId defaults to null, so ClearTokenAsync() is a valid call.
    /// </summary>
    Task ClearTokenAsync(string userId = null);
    Task<string> GetEmailAsync();
    Task<string> GetUserIdAsync();
    Task<string> GetRefreshTokenAsync();
    Task<string> GetTokenAsync();
    Task<string> GetLegacyTokenAsync();
    Task<string> GetMFAKeyAsync();
    Task<string> GetTokenExpirationTimeAsync();
    Task ToggleTokensAsync();
    Task SetEmailAsync(string email);
    Task SetRefreshTokenAsync(string refreshToken);
    Task SetAccessTokenAsync(string token);
    Task SetAccessTokenAsync(string token, string expirationTime);
    Task SetTokensAsync(string accessToken, 
        string refreshToken, 
        string legacyToken, 
        string expirationTime);
    Task SetLegacyTokenAsync(string legacyToken);
    Task SetMFAKeyAsync(string mfaKey);
    Task SetTokenExpirationTimeAsync(string expirationTime);
    /// <summary>
    /// minutes defaults to 5, so TokenNeedsRefresh() passes 5.
    /// </summary>
    bool TokenNeedsRefresh(int minutes = 5);
    /// <summary>
    /// currentDateTime is a nullable DateTime that defaults to null, so callers may leave it out.
    /// </summary>
    int TokenSecondsRemaining(DateTime? currentDateTime = null);
}
