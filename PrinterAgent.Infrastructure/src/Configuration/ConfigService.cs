/*
 * Reads and writes the agent's settings as JSON in a per-user data folder, or in a "data" folder
 * beside the executable when a marker file is present there. Load combines two sources: a bundled
 * appsettings.json supplies defaults, and the saved config.json supplies user state.
 * NormalizeConfig then forces the server and link fields back to the bundled values, and the file
 * is saved again when anything changed. Save writes an encrypted copy through a temporary file, so
 * the object callers hold keeps plain license and fingerprint values. The constructor fixes all
 * paths and creates the data folder, so every later call assumes the folder exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Services;

namespace PrinterAgent.Infrastructure.Configuration
{
    public class ConfigService : IConfigService
    {
        private const string ConfigFileName = "config.json";
        private const string DefaultSettingsFileName = "appsettings.json";
        private const string PortableMarkerFile = "portable.marker";
        /// <summary>
        /// Chosen once in the constructor, whereas IsPortableMode checks the marker again on each
        /// call, so the two can disagree if the marker is added or removed while the app runs.
        /// </summary>
        private readonly string _dataDirectory;
        private readonly string _configFilePath;
        private readonly string _defaultSettingsFilePath;

        public ConfigService()
        {
            // Support Portable Mode
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _defaultSettingsFilePath = Path.Combine(baseDir, DefaultSettingsFileName);
            var portableMarker = Path.Combine(baseDir, PortableMarkerFile);
            
            // Only the marker's presence matters; its contents are never read.
            if (File.Exists(portableMarker))
            {
                _dataDirectory = Path.Combine(baseDir, "data");
            }
            else
            {
                // Sits under the current user's local application data, so each Windows account
                // gets its own config and queue database.
                _dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrinterAgent");
            }

            if (!Directory.Exists(_dataDirectory))
            {
                Directory.CreateDirectory(_dataDirectory);
            }

            _configFilePath = Path.Combine(_dataDirectory, ConfigFileName);
        }

        public AppConfig Load()
        {
            // Defaults are read before the user file on every Load, because the first-run path,
            // the normalize step and the corrupt-file path all need them.
            var defaults = LoadDefaultSettings();

            if (!File.Exists(_configFilePath))
            {
                // Initialize with defaults if missing
                // On first run the defaults are written, so the file exists after any Load.
                Save(defaults);
                return defaults;
            }

            try
            {
                var json = File.ReadAllText(_configFilePath);
                // A file holding JSON null deserializes to null and is replaced by an empty
                // AppConfig rather than by the defaults; NormalizeConfig then fills only the
                // fields it handles.
                var loaded = JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                
                // Decrypt sensitive fields
                if (!string.IsNullOrEmpty(loaded.LicenseKey))
                {
                    // Values written by Save are base64 DPAPI blobs, and Decrypt returns its input
                    // unchanged when it cannot undo that, so a plain value in the file also loads.
                    loaded.LicenseKey = Decrypt(loaded.LicenseKey);
                }
                if (!string.IsNullOrEmpty(loaded.MachineFingerprint))
                {
                    loaded.MachineFingerprint = Decrypt(loaded.MachineFingerprint);
                }

                // Saves only when a field was actually replaced, so a normal start does not
                // rewrite the file.
                if (NormalizeConfig(loaded, defaults))
                {
                    Save(loaded);
                }
                
                return loaded;
            }
            catch (JsonException)
            {
                // Corrupted config: back it up, then return defaults and overwrite. Read and write
                // failures are not corruption, so they reach the caller and the file stays.
                var backupPath = _configFilePath + ".corrupt";
                // File.Copy with overwrite set keeps only the latest corrupt copy and replaces any
                // earlier backup.
                if (File.Exists(_configFilePath))
                {
                    File.Copy(_configFilePath, backupPath, true);
                }
                Save(defaults);
                return defaults;
            }
        }

        /// <summary>
        /// Every property that should persist must be listed in the initializer below, because a
        /// property left out is written with its AppConfig default. Features is assigned by
        /// reference, so the copy and the caller share the same dictionary.
        /// </summary>
        public void Save(AppConfig config)
        {
            // Create a copy before encrypting so we don't corrupt the in-memory state used by the running app
            var configToSave = new AppConfig
            {
                ApiEndpoint = config.ApiEndpoint,
                SiteBaseUrl = config.SiteBaseUrl,
                SupportPath = config.SupportPath,
                ChangelogPath = config.ChangelogPath,
                EulaPath = config.EulaPath,
                PrivacyPolicyPath = config.PrivacyPolicyPath,
                UninstallGuidePath = config.UninstallGuidePath,
                AdminManagedIconUrl = config.AdminManagedIconUrl,
                CachedIconPath = config.CachedIconPath,
                CachedIconSourceUrl = config.CachedIconSourceUrl,
                LicenseKey = string.IsNullOrEmpty(config.LicenseKey) ? null : Encrypt(config.LicenseKey),
                MachineFingerprint = string.IsNullOrEmpty(config.MachineFingerprint) ? null : Encrypt(config.MachineFingerprint),
                TrialStartDate = config.TrialStartDate,
                TrialDays = config.TrialDays,
                LastLicenseCheck = config.LastLicenseCheck,
                LastCatalogSync = config.LastCatalogSync,
                LastUpdateCheck = config.LastUpdateCheck,
                CachedLicenseTier = config.CachedLicenseTier,
                CachedLicenseExpiry = config.CachedLicenseExpiry,
                LicenseId = config.LicenseId,
                LicenseDuration = config.LicenseDuration,
                LicenseActivatedAt = config.LicenseActivatedAt,
                TelemetryOptIn = config.TelemetryOptIn,
                AutoStartEnabled = config.AutoStartEnabled,
                MinimizeToTray = config.MinimizeToTray,
                Theme = config.Theme,
                ScanIntervalHours = config.ScanIntervalHours,
                Features = config.Features
            };

            // Load reads this back with default serializer options, which match property names
            // case-sensitively, so the names written here must stay exactly as in AppConfig.
            var json = JsonSerializer.Serialize(configToSave, new JsonSerializerOptions { WriteIndented = true });
            
            // Atomic write: write to temp file then rename
            var tempPath = _configFilePath + ".tmp";
            // If the process stops during this write, only the .tmp file is damaged and
            // config.json keeps its previous contents.
            File.WriteAllText(tempPath, json);
            
            // Replaces config.json in one step, so there is no moment without it.
            File.Move(tempPath, _configFilePath, true);
        }

        public string GetDataDirectory() => _dataDirectory;

        public bool IsPortableMode() => File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PortableMarkerFile));

        /// <summary>
        /// A missing file or any read or parse failure yields a blank AppConfig, so Load never
        /// fails because of the bundled defaults.
        /// </summary>
        private AppConfig LoadDefaultSettings()
        {
            if (!File.Exists(_defaultSettingsFilePath))
            {
                return new AppConfig();
            }

            try
            {
                var json = File.ReadAllText(_defaultSettingsFilePath);
                return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
            }
            catch
            {
                return new AppConfig();
            }
        }

        private static bool NormalizeConfig(AppConfig config, AppConfig defaults)
        {
            var changed = false;

            // Server addresses are compared case-insensitively. A saved value that differs only in
            // letter case is kept, but any other difference is overwritten by the default. A blank
            // default leaves the saved value as it is.
            if (!string.IsNullOrWhiteSpace(defaults.ApiEndpoint) &&
                !string.Equals(config.ApiEndpoint, defaults.ApiEndpoint, StringComparison.OrdinalIgnoreCase))
            {
                config.ApiEndpoint = defaults.ApiEndpoint;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(defaults.SiteBaseUrl) &&
                !string.Equals(config.SiteBaseUrl, defaults.SiteBaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                config.SiteBaseUrl = defaults.SiteBaseUrl;
                changed = true;
            }

            // Path fields are compared case-sensitively, so a saved "/Support" is replaced by a
            // default of "/support".
            if (!string.IsNullOrWhiteSpace(defaults.SupportPath) &&
                !string.Equals(config.SupportPath, defaults.SupportPath, StringComparison.Ordinal))
            {
                config.SupportPath = defaults.SupportPath;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(defaults.ChangelogPath) &&
                !string.Equals(config.ChangelogPath, defaults.ChangelogPath, StringComparison.Ordinal))
            {
                config.ChangelogPath = defaults.ChangelogPath;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(defaults.EulaPath) &&
                !string.Equals(config.EulaPath, defaults.EulaPath, StringComparison.Ordinal))
            {
                config.EulaPath = defaults.EulaPath;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(defaults.PrivacyPolicyPath) &&
                !string.Equals(config.PrivacyPolicyPath, defaults.PrivacyPolicyPath, StringComparison.Ordinal))
            {
                config.PrivacyPolicyPath = defaults.PrivacyPolicyPath;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(defaults.UninstallGuidePath) &&
                !string.Equals(config.UninstallGuidePath, defaults.UninstallGuidePath, StringComparison.Ordinal))
            {
                config.UninstallGuidePath = defaults.UninstallGuidePath;
                changed = true;
            }

            // Empty string is a valid value — must force-reset when defaults says empty so a previously
            // seeded config without the icon URL does not keep the old value.
            if (!string.Equals(config.AdminManagedIconUrl, defaults.AdminManagedIconUrl, StringComparison.OrdinalIgnoreCase))
            {
                config.AdminManagedIconUrl = defaults.AdminManagedIconUrl;
                changed = true;
            }

            // Theme is the only field where the saved value wins; it is taken from the defaults
            // only when blank.
            if (string.IsNullOrWhiteSpace(config.Theme))
            {
                config.Theme = defaults.Theme;
                changed = true;
            }

            // Gives callers a non-null Features map without marking the config as changed, so this
            // step alone never triggers a Save.
            config.Features ??= new Dictionary<string, bool>();
            return changed;
        }

        private string Encrypt(string plainText)
        {
            try
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(plainText);
                // CurrentUser scope ties the blob to this Windows account. Another account cannot
                // decrypt it, and Decrypt then falls back to returning the stored base64 text.
                var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encrypted);
            }
            catch
            {
                return plainText; // Fallback to plaintext on failure to encrypt
            }
        }

        private string Decrypt(string encryptedText)
        {
            try
            {
                // A plain value that is not base64 throws here, and the catch returns it
                // unchanged.
                var bytes = Convert.FromBase64String(encryptedText);
                var decrypted = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                return encryptedText; // Fallback to raw text if decryption fails (e.g., already plain text)
            }
        }
    }
}
