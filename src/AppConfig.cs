namespace SolreRio
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.Json;

    public class ConfigData
    {
        public string ApiBaseUrl { get; set; } = "https://app.servidor-notas.example";
        public string Ambiente { get; set; } = "Producao";
        public string TlsVersionNfse { get; set; } = "Ambos";
        public string TlsVersionNfe { get; set; } = "Ambos";
        public List<string> HistoricoCnpjs { get; set; } = new List<string>();
        // Endereços dos serviços da SEFAZ e do ADN; vazio mantém o endereço padrão do Ambiente.
        public string NfeDistribuicaoDFeUrl { get; set; } = "";
        public string NfeRecepcaoEventoUrl { get; set; } = "";
        public string AdnBaseUrl { get; set; } = "";
    }

    public static class AppConfig
    {
        public static ConfigData Instance { get; private set; } = new ConfigData();

        /// <summary>
        /// Reading the path creates the settings folder as a side effect, so Save never fails
        /// because the folder is missing.
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var folder = Path.Combine(appData, "TalmeVo", "SolreRio");
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                return Path.Combine(folder, "config.json");
            }
        }

        public static void Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    string json = File.ReadAllText(ConfigPath);
                    // A file holding the JSON literal null yields the defaults; a malformed file
                    // throws and is swallowed, leaving the current Instance unchanged.
                    Instance = JsonSerializer.Deserialize<ConfigData>(json) ?? new ConfigData();
                }
            }
            catch { }
        }

        public static void Save()
        {
            try
            {
                string json = JsonSerializer.Serialize(Instance, new JsonSerializerOptions { WriteIndented = true });
                // Any write or serialization error is swallowed, so settings changes can be lost
                // without notice.
                File.WriteAllText(ConfigPath, json);
            }
            catch { }
        }
    }
}
