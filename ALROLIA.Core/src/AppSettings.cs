using System;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace ALROLIA.Core
{
    /// <summary>
    /// Per-user settings persisted as JSON under the roaming application data folder.
    /// </summary>
    public class AppSettings
    {
        public string HashedPassword { get; set; }
        public bool UnattendedAccessEnabled { get; set; } = false;
        public string EncryptedPassword { get; set; }
        public bool RequireConsentEvenForTrusted { get; set; } = false;
        public bool? CrashReportingEnabled { get; set; } = null;
        public bool ShowSessionBanner { get; set; } = true;
        public string LastUsedDisplayName { get; set; } = Environment.UserName;
        public DateTime SettingsCreatedUtc { get; set; } = DateTime.UtcNow;

        public int DockWidth { get; set; } = 0;
        public int DockHeight { get; set; } = 0;
        public bool DockPlaced { get; set; } = false;
        public bool DockBubbleOnRight { get; set; } = true;
        public int DockX { get; set; } = 0;
        public int DockY { get; set; } = 0;
        public int DockBubbleY { get; set; } = -1;

        private static readonly string ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALROLIA");
        private static readonly string ConfigFile = Path.Combine(ConfigDir, "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (!File.Exists(ConfigFile)) return null;
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(ConfigFile));
                // The banner setting is forced on after every load, so a saved false never
                // survives.
                if (s != null) s.ShowSessionBanner = true;
                return s;
            }
            catch { return null; }
        }

        public void Save()
        {
            ShowSessionBanner = true;
            Directory.CreateDirectory(ConfigDir);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigFile, json);
        }

        public bool IsConfigured => !string.IsNullOrEmpty(HashedPassword);

        public void StorePlaintextForDisplay(string plaintext)
        {
            try
            {
                // DPAPI with CurrentUser scope: only the same Windows user can reveal it, on
                // failure the stored value is cleared.
                var encBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), null, DataProtectionScope.CurrentUser);
                EncryptedPassword = Convert.ToBase64String(encBytes);
            }
            catch { EncryptedPassword = null; }
        }

        public string RevealPassword()
        {
            // Null means either nothing stored or it could not be unprotected, for example under
            // another user.
            if (string.IsNullOrEmpty(EncryptedPassword)) return null;
            try
            {
                var encBytes = Convert.FromBase64String(EncryptedPassword);
                var plainBytes = ProtectedData.Unprotect(encBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch { return null; }
        }
    }

}
