/*
 * Defines three attributes that apply only to properties, each holding a single string Name fixed
 * at construction. PluginConfig reads PropertyName and PropertySpeech to stamp SoundConfig
 * properties, and ReserveOrderConfig tags each sound entry with all three. PropertyNameAttribute
 * is internal, so only this assembly can apply it.
 */
using System;

namespace MelraVik.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyTypeKeyAttribute : Attribute
    {
        public string Name { get; }

        public PropertyTypeKeyAttribute(string name)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    internal class PropertyNameAttribute : Attribute
    {
        public string Name { get; }

        public PropertyNameAttribute(string name)
        {
            Name = name;
        }
    }
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertySpeechAttribute : Attribute
    {
        public string Name { get; }

        public PropertySpeechAttribute(string name)
        {
            Name = name;
        }
    }
}
