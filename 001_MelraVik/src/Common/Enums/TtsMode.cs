namespace MelraVik.Common.Enums
{
    /// <summary>
    /// How TtsRoutingService produces speech: Legacy passes pre-generation and speech requests to
    /// SoundManager and the TTS API; Generator builds phrases from the configured masks through the
    /// phrase generator.
    /// </summary>
    public enum TtsMode
    {
        Legacy,
        Generator
    }
}
