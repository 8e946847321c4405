/*
 * Authentication contract in which Init and Authenticate return a LoginStatus, and SetUser has two
 * overloads, one taking the separate login fields and one taking an Account, both returning an
 * Account. The remaining members cover logout, reset, remember-me, stored accounts, the current
 * LoginInfo and token expiration refresh.
 */
using System.Threading.Tasks;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Models.Domain;

namespace Pelrevio.Core.Abstractions;

public interface IAuthenticationService {
    Task<LoginStatus> Init(string username, string password, string passphrase, string country, AccountType accountType, bool rememberMe);
    Task<Account> SetUser(string username, string password, string passphrase, string country, AccountType accountType, bool rememberMe);
    Task<Account> SetUser(Account account);
    Task<LoginStatus> Authenticate(string username);
    Task Logout();
    Task Reset();
    Task<bool> IsAuthenticated();
    Task<Account> GetLoginData();
    Task<bool> HasRememberMe();
    Task ClearAccounts();
    Task UpdateAccountData(string username, string encryptedPassphrase, string pelrevioId);
    Account LoginInfo { get; }
    void RefreshTokenExpiration();
}
