/*
 * String constants used as command and notification names, where each value equals its own
 * identifier through nameof, so LOGIN holds "LOGIN". The names fall into groups: actions such as
 * LOGIN, LOCK and FACTORY_RESET, outcome names ending in _SUCCESS, _FAILURE or _CANCEL, and
 * authentication, sync and network status names.
 */
namespace Pelrevio.Core;

public static class Commands
{
    /// <summary>
    /// Renaming a constant also changes its string value, because nameof yields the identifier, so
    /// any stored or compared strings would stop matching.
    /// </summary>
    public const string LOGIN = nameof(LOGIN);
    public const string LOGIN_CHOICE = nameof(LOGIN_CHOICE);
    public const string LOGOUT = nameof(LOGOUT);
    public const string LOCK = nameof(LOCK);
    public const string UNLOCK = nameof(UNLOCK);
    public const string SSO_DATACENTER = nameof(SSO_DATACENTER);
    public const string SSO_LOGIN = nameof(SSO_LOGIN);
    public const string THEME_CHANGE = nameof(THEME_CHANGE);
    public const string BRANDING_CHANGE = nameof(BRANDING_CHANGE);
    public const string FACTORY_RESET = nameof(FACTORY_RESET);

    /// <summary>
    /// Service Action Complete Alert
    /// </summary>
    public const string UNLOCK_SUCCESS = nameof(UNLOCK_SUCCESS);
    public const string UNLOCK_FAILURE = nameof(UNLOCK_FAILURE);

    public const string LOGIN_SUCCESS = nameof(LOGIN_SUCCESS);
    public const string LOGIN_FAILURE = nameof(LOGIN_FAILURE);
    public const string LOGIN_CANCEL = nameof(LOGIN_CANCEL);
    public const string LOGOUT_FAILURE = nameof(LOGOUT_FAILURE);
    public const string LOGOUT_SUCCESS = nameof(LOGOUT_SUCCESS);
    public const string FACTORY_RESET_SUCCESS = nameof(FACTORY_RESET_SUCCESS);
    public const string FACTORY_RESET_FAILURE = nameof(FACTORY_RESET_FAILURE);

    public const string MFA_SUCCESS = nameof(MFA_SUCCESS);
    public const string MFA_FAILURE = nameof(MFA_FAILURE);
    public const string MFA_CANCEL = nameof(MFA_CANCEL);
    public const string SSO_LOGIN_CANCEL = nameof(SSO_LOGIN_CANCEL);

    /// <summary>
    /// The authentication, sync and network names have no _FAILURE counterpart in this class.
    /// </summary>
    public const string AUTHENTICATION_SUCCESS = nameof(AUTHENTICATION_SUCCESS);
    public const string SYNC_STARTED = nameof(SYNC_STARTED);
    public const string SYNC_COMPLETED = nameof(SYNC_COMPLETED);

    public const string NETWORK_CONNECTED = nameof(NETWORK_CONNECTED);
    public const string NETWORK_DISCONNECTED = nameof(NETWORK_DISCONNECTED);
}
