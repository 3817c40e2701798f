using System;

namespace MelraVik.Play.Models
{
    /// <summary>
    /// Токенизированный chunk для отправки в TTS API
    /// </summary>
    public class TokenizedChunk
    {
        /// <summary>
        /// Текст chunk'а (уже подставлены переменные)
        /// </summary>
        public string Text { get; set; }
        
        /// <summary>
        /// Тип chunk'а
        /// </summary>
        public ChunkType Type { get; set; }
        
        /// <summary>
        /// Имя переменной, если Type = NumericVariable или DynamicVariable
        /// </summary>
        public string VariableName { get; set; }
        
        /// <summary>
        /// Является ли chunk переменной
        /// </summary>
        public bool IsVariable => Type == ChunkType.NumericVariable || Type == ChunkType.DynamicVariable;
        
        /// <summary>
        /// Путь SDK для проверки в SDK (для dynamic переменных)
        /// </summary>
        public string SdkDataPath { get; set; }
        
        /// <summary>
        /// Длительность паузы после chunk'а в миллисекундах
        /// </summary>
        public int PauseAfterMs { get; set; }
        
        /// <summary>
        /// Обрезать ли тишину в начале и конце аудио
        /// </summary>
        public bool TrimSilence { get; set; }
    }
}
