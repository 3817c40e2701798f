/*
 * Contract for turning an integer into a sound byte array.
 */
namespace MelraVik.Play.Helpers
{
  public interface INumberSoundBuilder
  {
    byte[] Build(int number);
  }
}
