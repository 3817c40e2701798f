using System;
using System.IO;
using MelraVik.Common.Models.Configs;
using Newtonsoft.Json;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Holds the plugin config that the handlers read, stored as pluginConfig.json in the
    /// resources folder. A missing or unreadable file is replaced by the default config.
    /// </summary>
    public static class PluginConfigManager
    {
        public const string ConfigFileName = "pluginConfig.json";

        private static PluginConfig _current;

        /// <summary>
        /// Folder of pluginConfig.json; set at start.
        /// </summary>
        public static string ConfigDirectory { get; set; }

        public static PluginConfig Current => _current ?? LoadOrCreateDefault();

        private static string Folder => ConfigDirectory ?? AppContext.BaseDirectory;

        public static PluginConfig LoadOrCreateDefault()
        {
            var path = Path.Combine(Folder, ConfigFileName);
            try
            {
                if (File.Exists(path))
                    return _current = JsonConvert.DeserializeObject<PluginConfig>(File.ReadAllText(path)) ?? Save(new PluginConfig());
            }
            catch (JsonException)
            {
            }
            return Save(new PluginConfig());
        }

        public static PluginConfig Save(PluginConfig config)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, ConfigFileName), JsonConvert.SerializeObject(config, Formatting.Indented));
            return _current = config;
        }
    }
}
