using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace MelraVik.Play
{
    // Data contract
    public class TerminalSettings
    {
        public long Revision { get; set; } //Ревизия настроек
        public object Data { get; set; } //Настройки в виде JSON объекта
        public object Files { get; set; } //Различные типы озвучки (файлов)
        public bool HideExternalNumbers { get; set; } //Скрывать цифры индексов заказа кроме 1-й

        /// <summary>
        /// Помощник для извлечения списка файлов из объекта Files.
        /// Поддрживаем варианты: массив строк, словарь key=>path, одиночная строка.
        /// </summary>
        public string[] GetFiles()
        {
            // Files is an object, so its runtime type depends on which serializer filled it:
            // System.Text.Json gives a JsonElement and Newtonsoft.Json gives a JToken.
            switch (Files)
            {
                case JsonElement jsonElement:
                {
                    switch (jsonElement.ValueKind)
                    {
                        case JsonValueKind.Array:
                            return JsonSerializer.Deserialize<string[]>(jsonElement) ?? System.Array.Empty<string>();
                        case JsonValueKind.Object:
                        {
                            // For an object, only the values are returned and the keys are
                            // discarded.
                            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(jsonElement);
                            return dict?.Values.ToArray() ?? System.Array.Empty<string>();
                        }
                        case JsonValueKind.String:
                            return new[] { jsonElement.GetString() };
                    }

                    // A JSON number or null inside a JsonElement falls through to the
                    // empty result. A JSON string takes the single-item case.
                    break;
                }

                case JToken jToken:
                {
                    switch (jToken.Type)
                    {
                        case JTokenType.Array:
                            return jToken.ToObject<string[]>() ?? System.Array.Empty<string>();
                        case JTokenType.Object:
                        {
                            var dict = jToken.ToObject<Dictionary<string, string>>();
                            return dict?.Values.ToArray() ?? System.Array.Empty<string>();
                        }
                    }

                    break;
                }

                case string s:
                    return new[] { s };
            }

            // A null or unrecognised Files value gives an empty array, never null.
            return System.Array.Empty<string>();
        }
    }
}
