// Stand-in for NAudio's general file reader (part of the Windows-only NAudio assembly), used where
// the build is not on Windows: it reads what the Media Foundation stand-in reads (WAV and AIFF).
namespace NAudio.Wave
{
    public class AudioFileReader : MediaFoundationReader
    {
        public AudioFileReader(string fileName) : base(fileName)
        {
        }
    }
}
