/*
 * Stores the machines marked as trusted as a JSON list in the user's application data folder, one
 * entry per DeviceId when entries are written through Add. Each public method re-reads the whole
 * file through LoadAll rather than caching it. Add, Remove and MarkUsed change that fresh list and
 * write it back through Save while holding the static lock. LoadAll turns a missing or unreadable
 * file into an empty list. Save has no catch, so write errors reach the callers of Add, Remove and
 * MarkUsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ALROLIA.Core
{
    /// <summary>One remote machine this install has marked as trusted.</summary>
    public class TrustedDevice
    {
        public string DeviceId { get; set; }
        public string DisplayName { get; set; }
        /// <summary>Public key stored for this device; may be null.</summary>
        public string PublicKey { get; set; }
        public DateTime TrustedAtUtc { get; set; }
        public DateTime LastUsedUtc { get; set; }
    }

    /// <summary>Persistence for trusted remote-machine IDs.</summary>
    public static class TrustedDevices
    {
        private static readonly string ConfigDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALROLIA");
        private static readonly string ConfigFile = Path.Combine(ConfigDir, "trusted_devices.json");
        private static readonly object _lock = new object();

        public static List<TrustedDevice> LoadAll()
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(ConfigFile)) return new List<TrustedDevice>();
                    return JsonSerializer.Deserialize<List<TrustedDevice>>(File.ReadAllText(ConfigFile))
                           ?? new List<TrustedDevice>();
                }
                catch { return new List<TrustedDevice>(); }
            }
        }

        public static bool IsTrusted(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return false;
            // Ids are compared with ordinal, case-sensitive equality, so "Abc" and "abc" are
            // different devices.
            return LoadAll().Exists(d => d.DeviceId == deviceId);
        }

        /// <summary>The public key pinned for this device, or null if none / unknown device.</summary>
        public static string GetPublicKey(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return null;
            return LoadAll().Find(d => d.DeviceId == deviceId)?.PublicKey;
        }

        public static void Add(string deviceId, string displayName, string publicKey = null)
        {
            lock (_lock)
            {
                var list = LoadAll();
                // Re-adding a known id replaces its entry. TrustedAtUtc is reset and the new key
                // replaces the old one, even when the new key is null.
                list.RemoveAll(d => d.DeviceId == deviceId);
                list.Add(new TrustedDevice
                {
                    DeviceId = deviceId,
                    DisplayName = displayName ?? deviceId,
                    PublicKey = publicKey,
                    TrustedAtUtc = DateTime.UtcNow,
                    LastUsedUtc = DateTime.UtcNow
                });
                Save(list);
            }
        }

        public static void Remove(string deviceId)
        {
            lock (_lock)
            {
                var list = LoadAll();
                list.RemoveAll(d => d.DeviceId == deviceId);
                Save(list);
            }
        }

        public static void MarkUsed(string deviceId)
        {
            lock (_lock)
            {
                var list = LoadAll();
                var dev = list.Find(d => d.DeviceId == deviceId);
                // An unknown id leaves the file untouched.
                if (dev != null)
                {
                    dev.LastUsedUtc = DateTime.UtcNow;
                    Save(list);
                }
            }
        }

        /// <summary>
        /// Callers hold _lock so that the load, change and write steps of one update are not
        /// interleaved with another update.
        /// </summary>
        private static void Save(List<TrustedDevice> list)
        {
            Directory.CreateDirectory(ConfigDir);
            string json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigFile, json);
        }
    }
}
