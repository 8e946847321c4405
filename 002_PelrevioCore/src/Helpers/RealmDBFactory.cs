/*
 * Opens the encrypted local Realm database through one shared configuration. The key is kept
 * base64-encoded in AppSettings. When no key is stored, any existing database file is deleted, and
 * a new random key is generated and saved before the open. ResetDatabase does the same deletion
 * and key replacement on demand, so the next open creates an empty database.
 */
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Utilities;
using Realms;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Pelrevio.Core.Helpers
{
    public static class RealmDBFactory
    {
        public const int SCHEMA_VERSION = 7;

        /// <summary>
        /// ShouldDeleteIfMigrationNeeded makes Realm delete the file rather than migrate when the
        /// stored schema version differs, so raising SCHEMA_VERSION discards local data.
        /// </summary>
        public static RealmConfiguration RealmDBConfig = new RealmConfiguration("Mine.realm")
        {
            SchemaVersion = SCHEMA_VERSION,
            ShouldDeleteIfMigrationNeeded = true
        };

        private static byte[] RealmDBEncryptionKey
        {
            get
            {
                if (!String.IsNullOrEmpty(AppSettings.RealmDBEncryptionKey))
                {
                    return Convert.FromBase64String(AppSettings.RealmDBEncryptionKey);
                }

                // The old file goes first because a newly generated key would not match data
                // written under the previous one.
                if (File.Exists(RealmDBConfig.DatabasePath))
                {
                    Realm.DeleteRealm(RealmDBConfig);
                }

                var key = GenerateEncryptionKey();
                AppSettings.RealmDBEncryptionKey = Convert.ToBase64String(key);
                return key;
            }
        }

        private static object _lockEncKey = new object();

        public static Realm GetInstance()
        {
            // Key lookup and any key generation run under the lock, so concurrent first opens do
            // not each create and store a different key. Only the open itself is outside the lock.
            lock (_lockEncKey)
            {
                RealmDBConfig.EncryptionKey = RealmDBEncryptionKey;
            }
            return Realm.GetInstance(RealmDBConfig);
        }

        public static Task<Realm> GetInstanceAsync()
        {
            lock (_lockEncKey)
            {
                RealmDBConfig.EncryptionKey = RealmDBEncryptionKey;
            }
            return Realm.GetInstanceAsync(RealmDBConfig);
        }

        static ILogger _loggerService;

        public static void ResetDatabase()
        {
            try
            {
                _loggerService = ServiceContainer.Resolve<ILogger>("loggerService", false);
                Realm.DeleteRealm(RealmDBConfig);

                var key = GenerateEncryptionKey();
                AppSettings.RealmDBEncryptionKey = Convert.ToBase64String(key);
            }
            catch (Exception ex)
            {
                _loggerService?.WriteLog("Error resetting database", ex);
            }
        }

        /// <summary>
        /// 64 bytes is the encryption key length Realm requires.
        /// </summary>
        private static byte[] GenerateEncryptionKey(int size = 64)
        {
            var key = new byte[size];

            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);

                return key;
            }
        }
    }
}
