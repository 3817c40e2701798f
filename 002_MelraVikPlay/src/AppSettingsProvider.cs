/*
 * Loads the plugin's AppSettings from AppSettings.json in a given directory and keeps them in one
 * static value that every instance returns through GetAppSettings. The constructor seeds that
 * value, and CreateIfNotExists then replaces it: with defaults when the file is missing or
 * unreadable (writing a fresh file), or with the file's AppSettings section when it parses.
 * Failure to recreate the file is logged and rethrown so the caller can stop the plugin.
 */
using MelraVik.Common.Models;
using MelraVik.Play.Interfaces;
using Newtonsoft.Json;
using System;
using System.IO;

namespace MelraVik.Play
{
    public class AppSettingsProvider
    {
        public const string AppSettingsFileName = "AppSettings.json";

        /// <summary>
        /// Static, so every provider instance shares one loaded value. It is set by the
        /// constructor and replaced when CreateIfNotExists runs.
        /// </summary>
        private static AppSettings _appSettings;

        private readonly IPluginLogger _log;

        /// <summary>
        /// The logger is optional and falls back to an Info-level PluginLogger; the settings
        /// argument is required.
        /// </summary>
        public AppSettingsProvider(AppSettings appSettings, IPluginLogger log = null)
        {
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _log = log ?? new Infrastructure.Logger.PluginLogger(LogLevel.Info);
        }

        public void CreateIfNotExists(string appSettingsDirectory)
        {
            if (appSettingsDirectory == null)
            {
                throw new ArgumentNullException(nameof(appSettingsDirectory));
            }

            var appSettingsPath = Path.Combine(appSettingsDirectory, AppSettingsFileName);

            _log.Info($"Checking appSettings config, path: {appSettingsPath}...");

            // A missing file is not an error: defaults are written and the method returns without
            // reading anything back.
            if (!File.Exists(appSettingsPath))
            {
                _log.Info($"File {appSettingsPath} does not exist. Create it...");

                CreateSettingsFile(appSettingsPath);

                _log.Info($"File {appSettingsPath} created.");

                return;
            }

            _log.Info($"File {appSettingsPath} exists. Checking it for consistency...");

            try
            {
                var appSettings = JsonConvert.DeserializeObject<AppSettingsRoot>(File.ReadAllText(appSettingsPath));

                // An empty or whitespace file deserializes to null, so it is turned into an
                // exception to share the recreate path with malformed JSON.
                if (appSettings == null)
                {
                    throw new Exception($"File {appSettingsPath} is empty.");
                }

                // Only the AppSettings section of the parsed root is kept, replacing the static
                // value for all instances.
                _appSettings = appSettings.AppSettings;

                _log.Info($"File {appSettingsPath} is consistent.");
            }
            catch (Exception ex)
            {
                _log.Error($"There were error during {appSettingsPath} check: {ex.Message}", ex);

                _log.Info($"File {appSettingsPath} is inconsistent. Trying to recreate it...");

                try
                {
                    // Recreating overwrites the existing file with defaults, so any content that
                    // failed to parse is lost.
                    CreateSettingsFile(appSettingsPath);

                    _log.Info($"File {appSettingsPath} recreated.");
                }
                catch (Exception e)
                {
                    _log.Error($"Unable to recreate settings file {appSettingsPath}. Plugin will be closed. Reason: {e.Message}", e);

                    // Rethrows the recreate failure, not the original parse error, which was
                    // already logged above.
                    throw;
                }
            }
        }

        public AppSettings GetAppSettings()
        {
            return _appSettings;
        }

        private void CreateSettingsFile(string appSettingsPath)
        {
            var appSettingsRoot = new AppSettingsRoot
            {
                AppSettings = new AppSettings()
            };

            // The in-memory value is switched to defaults before the write, so it holds defaults
            // even if WriteAllText throws.
            _appSettings = new AppSettings();

            File.WriteAllText(appSettingsPath, JsonConvert.SerializeObject(appSettingsRoot, Formatting.Indented));
        }
    }
}
