/*
 * Plugin settings whose constructor defaults Versions to V1 and then walks the public properties
 * by reflection. The walk descends into nested objects and stamps every non-null SoundConfig it
 * meets with a display name and speech text taken from that property's attributes.
 */
using MelraVik.Common.Attributes;
using MelraVik.Common.Converters;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace MelraVik.Common.Models.Configs
{
    /// <summary>
    /// IsEnabled - включение/выключение плагина
    /// IsSpeechEnabled - включение/выключение озвучки 
    /// </summary>
    public class PluginConfig : IPluginConfig
    {
        public bool IsEnabled { get; set; } = false;
        [JsonConverter(typeof(VersionConverter))]
        public IVersion Versions { get; set; }
        public bool IsSpeechEnabled { get; set; } = false;
        public PluginConfig()
        {
            // No initializer sets Versions, so this always yields V1; a deserializer may replace
            // it after the constructor runs.
            if (Versions == null)
            {
                Versions = new V1();
            }
            // Runs once, after Versions is set, so the walk reaches into it; SoundConfig objects
            // assigned after construction are not stamped.
            AssignSoundConfigNames(this);
        }

        /// <summary>
        /// Обход всех секций и полей с установкой
        /// Name = PropertyNameAttribute
        /// SpeechText = PropertySpeechAttribute
        /// </summary>
        /// <param name="obj"></param>
        private void AssignSoundConfigNames(object obj)
        {
            if (obj == null) return;

            var properties = obj.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            foreach (var prop in properties)
            {
                var value = prop.GetValue(obj);

                // SoundConfig properties are stamped rather than descended into. Other values that
                // are neither string nor primitive, such as the Versions object, are walked
                // recursively, and a null value stops at the check on entry.
                if (typeof(SoundConfig).IsAssignableFrom(prop.PropertyType))
                {
                    AssignAttributesToSoundConfig(prop, value as SoundConfig);
                }
                else if (IsComplexType(prop.PropertyType))
                {
                    AssignSoundConfigNames(value);
                }
            }
        }

        private void AssignAttributesToSoundConfig(System.Reflection.PropertyInfo prop, SoundConfig soundConfig)
        {
            if (soundConfig == null) return;

            var nameAttr = prop.GetCustomAttributes(typeof(PropertyNameAttribute), false).FirstOrDefault() as PropertyNameAttribute;
            // Without the attribute the property name is used, e.g. an unlabelled property
            // ReserveCreated gets Name "ReserveCreated".
            soundConfig.Name = nameAttr?.Name ?? prop.Name;

            // Example: "Резерв № {0} создан" becomes "Резерв № {order_number} создан"; with no
            // attribute, SpeechText is the property name.
            var speechAttr = prop.GetCustomAttributes(typeof(PropertySpeechAttribute), false).FirstOrDefault() as PropertySpeechAttribute;
            // The template's {0} slot is the order number, which the speech path reads as {order_number}.
            soundConfig.SpeechText = speechAttr?.Name?.Replace("{0}", "{order_number}") ?? prop.Name;
        }

        /// <summary>
        /// Enums, decimal, DateTime and interface-typed properties all count as complex here, so
        /// the walk visits them.
        /// </summary>
        private bool IsComplexType(Type type)
        {
            return !type.IsPrimitive && type != typeof(string);
        }
    }
}
