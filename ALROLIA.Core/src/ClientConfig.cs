using System;
using System.IO;
using System.Text.Json;

namespace ALROLIA.Core
{
    /// <summary>
    /// Lazily loaded process-wide client settings; Reload replaces the cached instance.
    /// </summary>
    public class ClientConfig
    {
        private static ClientConfig _instance;
        public static ClientConfig Current => _instance ?? (_instance = Load());

        public string ServerHost { get; set; } = "alrolia-server.example";
        public int ServerPort { get; set; } = 9000;

        public bool DevMode { get; set; } = false;

        // The production relay speaks TLS; a client-config.json turns it off for the local stand-in.
        public bool UseTls { get; set; } = true;

        public bool SkipCertValidation { get; set; } = false;
        // Overridable in client-config.json (beside the EXE or in %AppData%\ALROLIA).
        public string PinnedCertThumbprint { get; set; } =
            "3530fa0f2d7002c224035363d75deefe4ab328a0";

        private static ClientConfig Load()
        {
            try
            {
                // Check app directory first, then %AppData%\ALROLIA
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client-config.json");
                string altPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALROLIA", "client-config.json");
                // The file beside the executable wins over the one in application data; only one
                // is read.
                string configPath = File.Exists(path) ? path : File.Exists(altPath) ? altPath : null;
                if (configPath == null) return new ClientConfig();
                // A file that parses to null or fails to parse falls back to all defaults.
                return JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(configPath)) ?? new ClientConfig();
            }
            catch { return new ClientConfig(); }
        }

        public static void Reload()
        {
            _instance = Load();
        }
    }

}
