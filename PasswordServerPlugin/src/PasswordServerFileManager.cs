/*
 * Keeps offline copies of the user's credentials, the KeePass database with its expiry and
 * enforced configuration, and the offline password policy, each in its own binary file with a
 * simple length-prefixed layout. Every reader mirrors its writer's field order exactly. Writers
 * use only the new paths, while readers fall back to the legacy paths when the new file is absent.
 * Opening the database or checking credentials first runs ValidateCachedKeepassDb, so a missing,
 * corrupt or expired cache fails before anything else is read. ValidateLocalConfig compares
 * KeePass's enforced config file with the copy stored in the cache, and deletes it or reloads
 * settings on mismatch.
 */
using KeePassLib;
using KeePassLib.Interfaces;
using KeePassLib.Serialization;
using PassMan.Client.ServiceModels;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PasswordServerPlugin
{
    //cache offline database and credentials
    class PasswordServerFileManager
    {
        /// <summary>
        /// Stored in the cache when no enforced config file exists; ValidateLocalConfig treats this
        /// exact text, or an empty string, as meaning no enforced configuration.
        /// </summary>
        public const string DEFAULT_CONFIG = "<Configuration>\r\n    <!--\r\n        Default Contoso Config for offline mode nothing is enforced\r\n    -->\r\n</Configuration>";

        /// <summary>
        /// Legacy paths are only read as fallbacks and removed by ClearCachedData; no method writes
        /// to them.
        /// </summary>
        [Obsolete("Use _newUserDataPath instead")]
        private readonly string _userDataPath;
        [Obsolete("Use _newDbCachePath instead")]
        private readonly string _dbCachePath;
        private readonly string _newUserDataPath;
        private readonly string _newDbCachePath;
        private readonly string _passwordPolicyPath;
        /// <summary>
        /// Re-read from KeePass on every access, so it follows any change to the enforced config
        /// file setting.
        /// </summary>
        private string _configPath => KeePass.App.Configuration.AppConfigSerializer.EnforcedConfigFile;

        private PasswordServerFileManager() { }
        public PasswordServerFileManager(
            string userDataPath,
            string cachePath,
            string newUserDataPath,
            string newCachePath,
            string passwordPolicyPath
            )
        {
            _userDataPath = userDataPath;
            _dbCachePath = cachePath;
            _newUserDataPath = newUserDataPath;
            _newDbCachePath = newCachePath;
            _passwordPolicyPath = passwordPolicyPath;
        }

        /// <summary>
        /// File layout: Base64 salt, hash string, four-digit server length, and server name, all as
        /// UTF-16; CheckCacheCredentials reads these back with fixed sizes.
        /// </summary>
        public void CacheUserData(string userName, string password, string serverName)
        {
            using (var fs = new FileStream(_newUserDataPath, FileMode.Create))
            using (var writer = new BinaryWriter(fs))
            {
                //generate salt
                var salter = new RNGCryptoServiceProvider();
                var salt = new byte[32];
                salter.GetBytes(salt);
                // 32 random bytes become 44 Base64 characters, which is 88 bytes in UTF-16, the
                // size CheckCacheCredentials reads.
                var saltStr = Convert.ToBase64String(salt);

                //generate salted password
                string hash = GetHash(saltStr + password + userName);

                byte[] saltArray = Encoding.Unicode.GetBytes(saltStr);
                byte[] hashArray = Encoding.Unicode.GetBytes(hash);
                byte[] serverArray = Encoding.Unicode.GetBytes(serverName);
                // The byte length of the server name, zero-padded to four digits; for example,
                // "srv" is 6 bytes, giving "0006", which is stored as 8 bytes.
                byte[] lengthArray = Encoding.Unicode.GetBytes(serverArray.Length.ToString(CultureInfo.InvariantCulture).PadLeft(4, '0'));

                byte[] file = new byte[saltArray.Length + hashArray.Length + lengthArray.Length + serverArray.Length];

                int index = 0;
                Buffer.BlockCopy(saltArray, 0, file, index, saltArray.Length);
                Buffer.BlockCopy(hashArray, 0, file, index += saltArray.Length, hashArray.Length);
                Buffer.BlockCopy(lengthArray, 0, file, index += hashArray.Length, lengthArray.Length);
                Buffer.BlockCopy(serverArray, 0, file, index += lengthArray.Length, serverArray.Length);

                writer.Write(file);
            }
        }

        /// <summary>
        /// Validates the cached database first, so a missing, expired or corrupt database throws
        /// before credentials are compared. Returns true only if both the salted hash and the
        /// server name match.
        /// </summary>
        public bool CheckCacheCredentials(string userName, string password, string serverName)
        {
            ValidateCachedKeepassDb();

            var newExists = File.Exists(_newUserDataPath);
            if (!newExists && !File.Exists(_userDataPath))
            {
                throw new FileNotFoundException("No offline data available");
            }

            //read file
            using (FileStream fs = newExists ? new FileStream(_newUserDataPath, FileMode.Open) : new FileStream(_userDataPath, FileMode.Open))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                byte[] saltByteArray = new byte[88];
                reader.Read(saltByteArray, 0, 88);
                // The hash string is 32 characters (one per SHA-256 byte from GetHash), giving 64
                // UTF-16 bytes; the length field is 4 characters, giving 8 bytes.
                byte[] hashByteArray = new byte[64];
                reader.Read(hashByteArray, 0, 64);
                var lengthByteArray = new byte[8];
                reader.Read(lengthByteArray, 0, 8);
                int serverLen = Convert.ToInt32(Encoding.Unicode.GetString(lengthByteArray), CultureInfo.InvariantCulture);
                var serverByteArray = new byte[serverLen];
                reader.Read(serverByteArray, 0, serverLen);
                var server = new string(Encoding.Unicode.GetChars(serverByteArray));

                var hash = new string(Encoding.Unicode.GetChars(hashByteArray));
                var saltStr = new string(Encoding.Unicode.GetChars(saltByteArray));

                // Recomputes the hash with the same salt + password + userName order used by
                // CacheUserData; any change to that order breaks existing caches.
                return hash.Equals(GetHash(saltStr + password + userName)) && serverName.Equals(server);
            }
        }

        /// <summary>
        /// Layout: 8-byte expiry as a Windows file time, 4-byte config length, UTF-8 config text,
        /// then the KDBX database. LoadCachedKeepassDb and ValidateCachedKeepassDb depend on this
        /// order.
        /// </summary>
        public void CacheKeepassDb(PwDatabase pwDb, PwGroup rootGroup, DateTimeOffset? expiry)
        {
            using (var fs = File.Create(_newDbCachePath))
            {
                //write db expiry 
                long rawExpiry = expiry?.ToFileTime() ?? DateTimeOffset.MaxValue.ToFileTime();
                fs.Write(BitConverter.GetBytes(rawExpiry), 0, 8);

                // write config string
                var str = DEFAULT_CONFIG;
                if (File.Exists(_configPath))
                {
                    str = File.ReadAllText(_configPath, Encoding.UTF8);
                }
                var configData = Encoding.UTF8.GetBytes(str);
                fs.Write(BitConverter.GetBytes(configData.Length), 0, 4);
                fs.Write(configData, 0, configData.Length);

                // write db
                var file = new KdbxFile(pwDb);
                // The KDBX data goes into the same stream right after the header, so the loader
                // can hand the stream over positioned at the database.
                file.Save(fs, rootGroup, KdbxFormat.Default, null, false);
            }
        }

        /// <summary>
        /// Skips the expiry (already checked by ValidateCachedKeepassDb), checks the stored config,
        /// then loads the database from the current stream position.
        /// </summary>
        public void LoadCachedKeepassDb(KdbxFile cache)
        {
            ValidateCachedKeepassDb();

            using (var fs = File.Exists(_newDbCachePath) ? File.OpenRead(_newDbCachePath) : File.OpenRead(_dbCachePath))
            {
                //read db expiry
                var expiryData = new byte[8];
                fs.Read(expiryData, 0, expiryData.Length);

                //read config data
                var configLength = new byte[4];
                fs.Read(configLength, 0, configLength.Length);
                var configlen = BitConverter.ToInt32(configLength, 0);
                var configData = new byte[configlen];
                fs.Read(configData, 0, configlen);
                var configstr = Encoding.UTF8.GetString(configData);
                // Can delete the local enforced config or throw InvalidConfigException before any
                // database data is loaded.
                ValidateLocalConfig(configstr);

                // load db
                cache.Load(fs, KdbxFormat.Default, null);
            }
        }
        /// <summary>
        /// Layout is a 4-byte length followed by UTF-8 JSON; LoadCachedPasswordPolicy reads it back
        /// in that order.
        /// </summary>
        public void CachePasswordPolicy(SOfflinePasswordPolicy policy)
        {
            using (var fs = File.Create(_passwordPolicyPath))
            {
                var serialized = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(policy));
                fs.Write(BitConverter.GetBytes(serialized.Length), 0, 4);
                fs.Write(serialized, 0, serialized.Length);
            }
        }

        /// <summary>
        /// Has no fallback path, so it throws if the policy was never cached.
        /// </summary>
        public SOfflinePasswordPolicy LoadCachedPasswordPolicy()
        {
            using (var fs = File.OpenRead(_passwordPolicyPath))
            {
                var passwordPolicyLength = new byte[4];
                fs.Read(passwordPolicyLength, 0, 4);
                var passwordPolicyLenAsInt = BitConverter.ToInt32(passwordPolicyLength, 0);
                var passwordPolicySerialised = new byte[passwordPolicyLenAsInt];
                fs.Read(passwordPolicySerialised, 0, passwordPolicyLenAsInt);
                return JsonSerializer.Deserialize<SOfflinePasswordPolicy>(Encoding.UTF8.GetString(passwordPolicySerialised));
            }
        }

        /// <summary>
        /// Throws FileNotFoundException when no cache exists, InvalidDataException when the stored
        /// file time cannot be converted, and ExpiredDataException when the expiry has passed.
        /// </summary>
        public void ValidateCachedKeepassDb()
        {
            var newExist = File.Exists(_newDbCachePath);
            if (!File.Exists(_dbCachePath) && !newExist)
            {
                throw new FileNotFoundException("No cached data available");
            }

            using (var fs = newExist ? File.OpenRead(_newDbCachePath) : File.OpenRead(_dbCachePath))
            {
                //read db expiry
                var expiryData = new byte[8];
                fs.Read(expiryData, 0, expiryData.Length);
                try
                {
                    // FromFileTime throws ArgumentOutOfRangeException for values outside its
                    // range, such as negative numbers from a damaged header; that case is caught
                    // below.
                    var expiry = DateTimeOffset.FromFileTime(BitConverter.ToInt64(expiryData, 0));
                    if (expiry < DateTimeOffset.Now)
                    {
                        // Not caught by the handler below; it derives from InvalidDataException,
                        // so callers that catch InvalidDataException also see expiry.
                        throw new ExpiredDataException("The offline backup is expired and cannot be opened");
                    }
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    //not properly serialized datetime, don't bother trying to read cache data
                    throw new InvalidDataException("The offline backup is invalid, and cannot be opened", ex);
                }
            }
        }

        /// <summary>
        /// Turns every failure from ValidateCachedKeepassDb, including a missing file, into false.
        /// </summary>
        public bool TryValidateCachedKeepassDb()
        {
            try
            {
                ValidateCachedKeepassDb();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the file system's last-write time of the new cache, or of the legacy one if the new
        /// cache is absent, converted to local time.
        /// </summary>
        public DateTimeOffset GetCachedKeepassDbSaveDate()
        {
            return new DateTimeOffset(
                    File.Exists(_newDbCachePath) ? File.GetLastWriteTimeUtc(_newDbCachePath) : File.GetLastWriteTimeUtc(_dbCachePath),
                    TimeSpan.Zero
                ).ToLocalTime();
        }

        /// <summary>
        /// Removes credential and database caches at both locations; the password policy file and
        /// the enforced config are left in place.
        /// </summary>
        public void ClearCachedData()
        {
            if (File.Exists(_userDataPath))
            {
                File.Delete(_userDataPath);
            }

            if (File.Exists(_dbCachePath))
            {
                File.Delete(_dbCachePath);
            }

            if (File.Exists(_newUserDataPath))
            {
                File.Delete(_newUserDataPath);
            }

            if (File.Exists(_newDbCachePath))
            {
                File.Delete(_newDbCachePath);
            }
        }

        /// <summary>
        /// Writes the enforced config to the path that ValidateLocalConfig and CacheKeepassDb read
        /// from.
        /// </summary>
        public void SaveConfig(string enforcedConfig)
        {
            if (File.Exists(_configPath))
            {
                File.Delete(_configPath);
            }

            File.WriteAllText(_configPath, enforcedConfig, Encoding.UTF8);
        }

        /// <summary>
        /// Case table: no local file and no enforced config returns early; both present with equal
        /// SHA-1 hashes returns; any other combination deletes the local file. Then it throws if
        /// enforced text exists, or otherwise turns off enforced mode and reloads KeePass settings.
        /// </summary>
        public void ValidateLocalConfig(string enforcedConfig)
        {
            var hasLocal = File.Exists(_configPath);
            var hasEnforced = !string.IsNullOrEmpty(enforcedConfig) && enforcedConfig != DEFAULT_CONFIG;

            if (!hasLocal && !hasEnforced)
            {
                return; // nothing to compare
            }

            if (hasLocal && hasEnforced)
            {
                SHA1 provider;
                try
                {
                    // SHA1Cng is tried first; if creating it throws, the CryptoServiceProvider
                    // version is used.
                    provider = new SHA1Cng();
                }
                catch
                {
                    provider = new SHA1CryptoServiceProvider();
                }
                var local = provider.ComputeHash(Encoding.UTF8.GetBytes(File.ReadAllText(_configPath, Encoding.UTF8)));
                var enforced = provider.ComputeHash(Encoding.UTF8.GetBytes(enforcedConfig));
                if (local.SequenceEqual(enforced))
                {
                    return;
                }
            }

            //something is wrong, delete it
            File.Delete(KeePass.App.Configuration.AppConfigSerializer.EnforcedConfigFile);

            if (hasEnforced)
            {
                // Carries the enforced text so the caller receives the config the cache expects.
                throw new InvalidConfigException("Local config doesn't match enforced config", enforcedConfig);
            }
            // Reached only when a local file existed with no enforced text in the cache.
            KeePass.Program.Config.Meta.IsEnforcedConfiguration = false;
            KeePass.App.Configuration.AppConfigSerializer.Load();
        }

        /// <summary>
        /// Hashes the ASCII bytes with SHA-256 and maps the 32 digest bytes back to a 32-character
        /// ASCII string. Results are only ever compared with other outputs of this method.
        /// </summary>
        private string GetHash(string plain)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(plain);
            bytes = new SHA256CryptoServiceProvider().ComputeHash(bytes);
            return Encoding.ASCII.GetString(bytes);
        }
    }

    /// <summary>
    /// Thrown by ValidateLocalConfig; EnforcedConfig holds the config text stored in the cache.
    /// </summary>
    public class InvalidConfigException : Exception
    {
        public string EnforcedConfig { get; private set; }

        public InvalidConfigException(string message, string enforcedConfig) : base(message)
        {
            EnforcedConfig = enforcedConfig;
        }

        public InvalidConfigException(string message, string enforcedConfig, Exception inner) : base(message, inner)
        {
            EnforcedConfig = enforcedConfig;
        }
    }

    /// <summary>
    /// Declared in this namespace and distinct from System.IO.InvalidDataException; it is the base
    /// type for ExpiredDataException.
    /// </summary>
    public class InvalidDataException : Exception
    {
        public InvalidDataException(string message) : base(message) { }
        public InvalidDataException(string message, Exception inner) : base(message, inner) { }
    }

    public class ExpiredDataException : InvalidDataException
    {
        public ExpiredDataException(string message) : base(message) { }
        public ExpiredDataException(string message, Exception inner) : base(message, inner) { }
    }
}
