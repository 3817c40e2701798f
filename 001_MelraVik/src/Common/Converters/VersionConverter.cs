/*
 * Json.NET converter for IVersion values. ReadJson picks the concrete class from the object's
 * VersionType field, "V1" or "V2", then fills that instance from the same JSON. WriteJson
 * serializes whatever runtime object it is given.
 */
using MelraVik.Common.Models.Configs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace MelraVik.Common.Converters
{
    public class VersionConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IVersion).IsAssignableFrom(objectType); // Любой тип версии
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            JObject jsonObject = JObject.Load(reader);
            // A missing field gives null here, which reaches the throwing arm below with an empty
            // version in the message.
            string versionType = jsonObject["VersionType"]?.ToString();

            IVersion version = versionType switch
            {
                "V1" => new V1(),
                "V2" => new V2(),
                _ => throw new NotSupportedException($"Unknown version: {versionType}")
            };

            // JObject.Load has already consumed the reader, so Populate gets a new reader over the
            // loaded object; VersionType itself is copied onto the instance too.
            serializer.Populate(jsonObject.CreateReader(), version); // Заполнение объекта из JSON
            return version;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            JObject jsonObject = JObject.FromObject(value, serializer);
            jsonObject.WriteTo(writer);
        }
    }
}
