/*
 * Builds the audio bytes that speak a given integer number.
 */
namespace MelraVik.Play.Helpers
{
    public interface INumberSoundBuilder
    {
        byte[] Build(int number);
    }
}
