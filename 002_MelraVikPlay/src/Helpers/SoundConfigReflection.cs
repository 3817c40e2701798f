using System;
using System.Linq;
using MelraVik.Common.Models.Configs;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Reflection-based SoundConfig collection from config objects.
    /// Pure logic — no SDK storage access — so it can be unit-tested independently.
    /// </summary>
    public static class SoundConfigReflection
    {
        /// <summary>
        /// Returns all public SoundConfig properties on the given config object via reflection.
        /// Returns an empty array when the object is null or has no SoundConfig properties.
        /// </summary>
        public static SoundConfig[] GetSoundConfigs(object configObj)
        {
            if (configObj == null)
            {
                return Array.Empty<SoundConfig>();
            }

            // The order of the results follows Type.GetProperties, which does not promise
            // declaration order.
            return configObj.GetType()
                .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(p => p.PropertyType == typeof(SoundConfig))
                .Select(p => p.GetValue(configObj) as SoundConfig)
                .Where(sc => sc != null)
                .ToArray();
        }

        /// <summary>
        /// Collects SoundConfigs from multiple config objects.
        /// Skips null objects in the params list.
        /// </summary>
        public static SoundConfig[] Collect(params object[] configObjects)
        {
            if (configObjects == null)
            {
                return Array.Empty<SoundConfig>();
            }

            // Results are joined in argument order. The same config object passed twice adds its
            // configs twice.
            return configObjects
                .Where(c => c != null)
                .SelectMany(c => GetSoundConfigs(c))
                .ToArray();
        }
    }
}
