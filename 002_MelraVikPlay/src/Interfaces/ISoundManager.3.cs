/*
 * Contract that turns text into sound bytes, optionally for a named speaker, and generates sounds
 * with every parameter optional.
 */
using System;
using System.Threading.Tasks;

namespace MelraVik.Play.Interfaces
{
    public interface ISoundManager
    {
        Task<byte[]> CreateSound(string text, string speakerName = null);
        Task GenerateSounds(int? parts = null, Guid? entityId = null, int? orderNumber = null, object entity = null);

    }
}
