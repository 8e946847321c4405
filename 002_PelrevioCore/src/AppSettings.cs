/*
 * Keeps the app's settings as static properties over two stores. Plain values go to MAUI
 * Preferences, while the API key, auth PIN, tokens and Realm encryption key are held in
 * SecureStorage under the same key constants. Branding and autofill tags are stored as JSON
 * strings and rebuilt on each read. The API key and Realm key getters move any value still in
 * Preferences into SecureStorage on first read, then read from there. ResetSettings clears a
 * chosen set of values and secrets, and changing the sort option raises CredentialSortChanged so
 * listeners can re-sort.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Storage;
using Pelrevio.Core.Models;
using System.Text.Json;
using SecureStorage = Microsoft.Maui.Storage.SecureStorage;

namespace Pelrevio.Core
{
    public class AppSettings
    {
        #region Constants

        public const string DBFILENAME = "mypasswordapp.db";
        public const string APP_NAME = "com.pelrevio.mypasswordapp";
        /// <summary>
        /// The key strings are the stored identifiers, so renaming a constant leaves values already
        /// saved under the old name unreachable.
        /// </summary>
        public const string KEY_SECURITY_OPTION = "SecurityOptionKey";
        public const string KEY_AUTH_PIN = "AuthPinKey";
        public const string KEY_DATACENTER = "DataCenterKey";
        public const string KEY_DEVICE_TOKEN = "DeviceTokenKey";
        public const string KEY_PUSH_REGISTERED = "PushNotificationRegistered";
        public const string KEY_CURRENT_PASSWORD = "CurrentPassword";
        public const string KEY_USER_LOCKED = "UserLocked";
        public const string KEY_USER_WAS_UNLOCKED = "UserWasUnlocked";
        public const string KEY_APIKEY_PERSISTED = "ApiKeyPersisted";
        public const string KEY_APIKEY = "ApiKey";
        public const string KEY_URL_COPYPASSWORD = "URLCopyPasswordKey";
        public const string KEY_REALMDB_ENCRYPTION = "RealmDB";
        public const string KEY_CREDENTIAL_SORT_OPTION = "CredentialSortOption";
        public const string KEY_ORGANIZATION_BRANDING = "OrganizationBranding";
        public const string KEY_ORGANIZATION_LOGO_ID = "OrganizationLogoPath";
        public const string KEY_LOCAL_BOX = "IsLocalBox";
        public const string KEY_AUTOFILL_SESSION = "AutofillSession";
        public const string KEY_AUTOFILL_DOMAIN = "AutofillDomain";
        public const string KEY_AUTOFILL_DOMAIN_TAGS = "AutofillDomainTags";

        public const string KEY_TOKENS = "ApiTokens";
        public const string KEY_FIRST_RUN = "FirstRun";
        public const string KEY_LAST_RAN_VERSION = "LastRanVersion";
        public const string KEY_AUTOFILL_PERMITTED = "AutofillPermitted";

        #endregion Constants

        /// <summary>
        /// Resolved on each access rather than cached, so every property goes through the shared
        /// default Preferences instance.
        /// </summary>
        private static IPreferences CurrentSettings =>
            Microsoft.Maui.Storage.Preferences.Default;

        /// <summary>
        /// Starts with an empty handler so the setter can raise it without a null check, even when
        /// nothing has subscribed; the sender is null because the class is static.
        /// </summary>
        public static event EventHandler CredentialSortChanged =
            (c, d) => { };

        /// <summary>
        /// Only the branding getter uses these options; case-insensitive matching lets the
        /// PascalCase names written by the default serializer in the setter still bind on read.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonSettings = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            MaxDepth = 64,
            IncludeFields = true
        };

        /// <summary>
        /// Setting branding and autofill tags to null stores the JSON text null, and their getters
        /// turn that back into null. The four secrets are removed from SecureStorage outright.
        /// FirstRun, LastRanVersion, DeviceToken, CredentialSortOption, LogoId and
        /// AutofillPermitted are left as they are.
        /// </summary>
        public static void ResetSettings()
        {
            ApiKeyPersisted = false;
            URLAlwaysCopyPassword = false;
            OrganizationBranding = null;
            IsLocalBox = false;

            AutofillDomain = null;
            AutofillDomainTags = null;
            AutofillSession = false;

            SecureStorage.Remove(KEY_AUTH_PIN);
            SecureStorage.Remove(KEY_APIKEY);
            SecureStorage.Remove(KEY_TOKENS);
            SecureStorage.Remove(KEY_REALMDB_ENCRYPTION);
        }

        #region Device Related Methods

        public static string DeviceOS =>
            Microsoft.Maui.Devices.DeviceInfo.Platform.ToString();

        /// <summary>
        /// Enum.GetName gives the member name of the current idiom, or null if the value has no
        /// named member.
        /// </summary>
        public static string DeviceIdiom =>
            Enum.GetName(typeof(Microsoft.Maui.Devices.DeviceIdiom), Microsoft.Maui.Devices.DeviceInfo.Idiom);

        #endregion Device Related Methods

        #region User Setting Related Methods

        /// <summary>
        /// Helps to indicate to the app if we need to try and retrieve 100% of the tokens.
        /// </summary>
        public static bool ApiKeyPersisted
        {
            get => CurrentSettings.Get(KEY_APIKEY_PERSISTED, false);
            set => CurrentSettings.Set(KEY_APIKEY_PERSISTED, value);
        }

        public static string ApiKey
        {
            get {
                // A value still found in Preferences is copied to SecureStorage and its
                // Preferences key removed, so later reads skip this branch and read only from
                // secure storage.
                if (CurrentSettings.ContainsKey(KEY_APIKEY))
                {
                    // Move over our old API key setting value into secure storage and remove to completely migrate over to new method of obtaining it
                    var legacyApiKey = CurrentSettings.Get<string>(KEY_APIKEY, "");
                    // The write is waited for, so the GetAsync below reads the moved key.
                    SecureStorage.SetAsync(KEY_APIKEY, legacyApiKey).Wait();
                    CurrentSettings.Remove(KEY_APIKEY);
                }
                // Blocks the calling thread until SecureStorage answers; a key that was never
                // stored yields null.
                return SecureStorage.GetAsync(KEY_APIKEY).Result;
            }
            // The write is waited for, so a read right after setting sees the new value.
            set => SecureStorage.SetAsync(KEY_APIKEY, value).Wait();
        }

        /// <summary>
        /// Credential sorting on list. Valid options are URL: Url, DESCRIPTION: Description
        /// </summary>
        public static string CredentialSortOption
        {
            // Falls back to Description when nothing has been stored.
            get => CurrentSettings.Get(KEY_CREDENTIAL_SORT_OPTION, "Description");
            set
            {
                CurrentSettings.Set(KEY_CREDENTIAL_SORT_OPTION, value);
                // Raised after every set, even when the new value equals the old one.
                CredentialSortChanged(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The application by default copies URL to clipboard.
        /// </summary>
        public static bool URLAlwaysCopyPassword
        {
            get => CurrentSettings.Get(KEY_URL_COPYPASSWORD, false);
            set => CurrentSettings.Set(KEY_URL_COPYPASSWORD, value);
        }

        public static bool FirstRun
        {
            // Reads true until something stores false.
            get => CurrentSettings.Get(KEY_FIRST_RUN, true);
            set => CurrentSettings.Set(KEY_FIRST_RUN, value);
        }

        public static string LastRanVersion
        {
            get => CurrentSettings.Get(KEY_LAST_RAN_VERSION, "0.0.0");
            set => CurrentSettings.Set(KEY_LAST_RAN_VERSION, value);
        }

        public static string CurrentVersion =>
            Microsoft.Maui.ApplicationModel.AppInfo.VersionString;

        public static string DeviceToken
        {
            // Null when no token has been stored.
            get => CurrentSettings.Get<string>(KEY_DEVICE_TOKEN, null);
            set => CurrentSettings.Set(KEY_DEVICE_TOKEN, value);
        }

        public static Models.OrganizationBranding OrganizationBranding
        {
            get
            {
                // A key that was never written gives null here. After ResetSettings the stored
                // text is the JSON literal null, which also deserializes to null.
                var json = CurrentSettings.Get<string>(KEY_ORGANIZATION_BRANDING, null);
                return (json != null) ? JsonSerializer.Deserialize<Models.OrganizationBranding>(json, _jsonSettings) : null;
            }
            set
            {
                 var json = JsonSerializer.Serialize(value);
                 CurrentSettings.Set(KEY_ORGANIZATION_BRANDING, json);
            }
        }
        public static long LogoId
        {
            // Returns -1 when no logo id has been stored.
            get => CurrentSettings.Get(KEY_ORGANIZATION_LOGO_ID, -1L);
            set => CurrentSettings.Set(KEY_ORGANIZATION_LOGO_ID, value);
        }
        
        public static bool AutofillSession
        {
            get => CurrentSettings.Get(KEY_AUTOFILL_SESSION, false);
            set => CurrentSettings.Set(KEY_AUTOFILL_SESSION, value);
        }

        public static string AutofillDomain
        {
            // An empty string, not null, is the default when nothing is stored.
            get => CurrentSettings.Get(KEY_AUTOFILL_DOMAIN, "");
            set => CurrentSettings.Set(KEY_AUTOFILL_DOMAIN, value);
        }

        public static List<string> AutofillDomainTags
        {
            get
            {
                var json = CurrentSettings.Get(KEY_AUTOFILL_DOMAIN_TAGS, "");
                // A missing or empty value gives null rather than an empty list. A stored empty
                // list round-trips as [] and comes back as an empty list. The text null written by
                // ResetSettings passes this check and deserializes to null.
                if (string.IsNullOrEmpty(json))
                    return null;
                return JsonSerializer.Deserialize<List<string>>(json);
            }
            set
            {
                var json = JsonSerializer.Serialize(value);
                CurrentSettings.Set(KEY_AUTOFILL_DOMAIN_TAGS, json);
            }
        }

        /// <summary>
        /// Follows the same move-to-SecureStorage path as ApiKey, with the same waited write
        /// before the blocking read.
        /// </summary>
        public static string RealmDBEncryptionKey
        {
            get
            {
                // Once moved, the Preferences key is gone, so the move runs at most once for each
                // value left in Preferences.
                if (CurrentSettings.ContainsKey(KEY_REALMDB_ENCRYPTION))
                {
                    // Move over our old RealmDB Encryption Key setting value into secure storage and remove to completely migrate over to new method of obtaining it
                    var legacyEncryptionKey = CurrentSettings.Get<string>(KEY_REALMDB_ENCRYPTION, "");
                    SecureStorage.SetAsync(KEY_REALMDB_ENCRYPTION, legacyEncryptionKey).Wait();
                    CurrentSettings.Remove(KEY_REALMDB_ENCRYPTION);
                }
                return SecureStorage.GetAsync(KEY_REALMDB_ENCRYPTION).Result;
            }
            set => SecureStorage.SetAsync(KEY_REALMDB_ENCRYPTION, value).Wait();
        }
        
        public static bool IsLocalBox
        {
            get => CurrentSettings.Get(KEY_LOCAL_BOX, false);
            set => CurrentSettings.Set(KEY_LOCAL_BOX, value);
        }
        
        public static bool AutofillPermitted
        {
            get => CurrentSettings.Get(KEY_AUTOFILL_PERMITTED, false);
            set => CurrentSettings.Set(KEY_AUTOFILL_PERMITTED, value);
        }

        #endregion User Setting Related Methods
    }
}
