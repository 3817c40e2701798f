/*
 * Holds the balancer's per-state sound settings: a master IsEnable flag, false by default, and
 * five SoundConfig entries. Each entry carries a display name, a speech template and a type key.
 * Every entry is created on construction, so none starts null.
 */
using System.Runtime.InteropServices.ComTypes;
using MelraVik.Common.Attributes;

namespace MelraVik.Common.Models.Configs
{
    public class BalanserConfig
    {
        public bool IsEnable { get; set; }

        [PropertyName("Ожидает")]
        [PropertySpeech("Заказ № {0} истекшее время ожидания")]
        [PropertyTypeKey("New")]
        public SoundConfig WaitingStateOrder { get; set; } = new();

        [PropertyName("Пора готовить")]
        [PropertySpeech("Заказ № {0} Пора готовить")]
        [PropertyTypeKey("Idle")]
        public SoundConfig TimeToCookStateOrder { get; set; } = new();

        [PropertyName("Сборка")]
        [PropertySpeech("Заказ № {0} Сборка")]
        [PropertyTypeKey("Processing1")]
        public SoundConfig ProcessingStateOrder { get; set; } = new();

        [PropertyName("Выдача")]
        [PropertySpeech("Заказ № {0} Выдача")]
        [PropertyTypeKey("Served")]
        public SoundConfig ServedStateOrder { get; set; } = new();

        [PropertyName("Вручен")]
        [PropertySpeech("Заказ № {0} Вручен")]
        [PropertyTypeKey("Processed")]
        public SoundConfig ProcessedStateOrder { get; set; } = new();
    }
}
