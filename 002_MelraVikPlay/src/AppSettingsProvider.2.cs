/*
 * Keeps one process-wide AppSettings in a static field. The constructor, CreateIfNotExists,
 * CreateSettingsFile and SaveAppSettings all overwrite that field, and GetAppSettings returns it.
 * CreateIfNotExists loads the JSON file, which wraps the settings in an AppSettingsRoot, from the
 * directory it is given. If that file is missing or cannot be read, it writes a default file
 * instead. SaveAppSettings writes to the configs directory reported by PluginContext.Integration.
 * Until one of these methods runs, GetAppSettings returns null.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api;
using System;
using System.IO;

namespace MelraVik.Play
{
    public class AppSettingsProvider
    {
        private const string AppSettingsFileName = "AppSettings.json";
        /// <summary>
        /// Static, so whichever method or constructor wrote last decides what every caller of
        /// GetAppSettings sees.
        /// </summary>
        private static AppSettings _appSettings;

        /// <summary>
        /// Creating any instance replaces the settings for every later caller of GetAppSettings,
        /// not just for this object.
        /// </summary>
        public AppSettingsProvider(AppSettings appSettings)
        {
            // This stores the given settings in the static field after the null check.
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        }

        public static void CreateIfNotExists(string appSettingsDirectory)
        {
            if (appSettingsDirectory == null)
            {
                throw new ArgumentNullException(nameof(appSettingsDirectory));
            }

            // The directory comes from the caller. SaveAppSettings builds its own path from the
            // integration's configs directory, so the two paths match only if callers pass that
            // same directory here.
            string appSettingsPath = Path.Combine(appSettingsDirectory, AppSettingsFileName);
            PluginContext.Log.Info("Checking appSettings config, path: " + appSettingsPath + "...");

            if (!File.Exists(appSettingsPath))
            {
                PluginContext.Log.Info("File " + appSettingsPath + " does not exist. Create it...");
                CreateSettingsFile(appSettingsPath);
                PluginContext.Log.Info("File " + appSettingsPath + " created.");
            }
            else
            {
                PluginContext.Log.Info("File " + appSettingsPath + " exists. Checking it for consistency...");
                try
                {
                    var appSettings = JsonConvert.DeserializeObject<AppSettingsRoot>(
                        File.ReadAllText(appSettingsPath));
                    // JSON text holding only null deserializes to null. Throwing here sends that
                    // case down the same recreate path as malformed JSON.
                    if (appSettings == null)
                    {
                        throw new Exception("File " + appSettingsPath + " is empty.");
                    }
                    // A root that parses but lacks the AppSettings value stores null here and is
                    // still logged as consistent.
                    _appSettings = appSettings.AppSettings;
                    PluginContext.Log.Info("File " + appSettingsPath + " is consistent.");
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("There were error during " + appSettingsPath + " check: " + ex.Message, ex);
                    // Any read or parse failure leads to the existing file being overwritten with
                    // defaults, so its previous content is lost.
                    PluginContext.Log.Info("File " + appSettingsPath + " is inconsistent. Trying to recreate it...");
                    try
                    {
                        CreateSettingsFile(appSettingsPath);
                        PluginContext.Log.Info("File " + appSettingsPath + " recreated.");
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error("Unable to recreate settings file " + appSettingsPath + ". Plugin will be closed. Reason: " + e.Message, e);
                        // Rethrows to the caller. CreateSettingsFile has already replaced the
                        // in-memory settings with defaults before the write failed.
                        throw;
                    }
                }
            }
        }
        public static AppSettings GetAppSettings()
        {
            return _appSettings;
        }
        private static void CreateSettingsFile(string appSettingsPath)
        {
            var appSettingsRoot = new AppSettingsRoot()
            {
                AppSettings = new AppSettings()
            };
            // Set before the write, so memory holds defaults even if WriteAllText throws.
            _appSettings = new AppSettings();
            File.WriteAllText(appSettingsPath, JsonConvert.SerializeObject(appSettingsRoot, Formatting.Indented));
        }

        public static void SaveAppSettings(AppSettings settings)
        {
            var appSettingsPath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), AppSettingsFileName);
            PluginContext.Log.Info("Saving appSettings config, path: " + appSettingsPath + "...");
            // The anonymous object uses the same property name as AppSettingsRoot, so the saved
            // JSON keeps the wrapper shape that CreateIfNotExists reads back.
            var appSettingsRoot = new { AppSettings = settings };
            File.WriteAllText(appSettingsPath, JsonConvert.SerializeObject(appSettingsRoot, Formatting.Indented));
            // Memory changes only after the file write succeeds; a failed write leaves the
            // previous settings in place.
            _appSettings = settings;
            PluginContext.Log.Info("Saving appSettings config, path: " + appSettingsPath + "... done");
        }
    }
}
