/*
 * Returns the play length of an audio file, or null when the path is blank, the file is missing or
 * no reader can open it. It first parses the RIFF/WAVE header itself and falls back to NAudio's
 * AudioFileReader when that parse yields nothing or throws. Errors from the fallback are swallowed
 * into null.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace MelraVik.Play.Helpers
{
    public static class AudioDurationHelper
    {
        public static TimeSpan? TryGetDuration(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            try
            {
                var wavDuration = TryGetWavDuration(filePath);
                if (wavDuration.HasValue)
                {
                    return wavDuration;
                }
            }
            catch (Exception)
            {
                // Fall back to a general-purpose reader below.
            }

            try
            {
                using (var reader = new AudioFileReader(filePath))
                {
                    return reader.TotalTime;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static TimeSpan? TryGetWavDuration(string filePath)
        {
            // Opened with FileShare.ReadWrite so a file still held open for writing by another
            // handle can be read.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new BinaryReader(fileStream))
            {
                if (fileStream.Length < AudioHelper.WavHeaderSize)
                {
                    return null;
                }

                var riff = new string(reader.ReadChars(4));
                if (riff != "RIFF")
                {
                    return null;
                }

                // Skips the RIFF size field.
                reader.ReadInt32();

                var wave = new string(reader.ReadChars(4));
                if (wave != "WAVE")
                {
                    return null;
                }

                var byteRate = 0;
                var dataSize = -1L;

                // Walks chunks, each a 4-byte id plus a 4-byte size, until the data chunk is
                // reached; a size running past the end of the file is clamped to the bytes that
                // remain.
                while (fileStream.Position + 8 <= fileStream.Length)
                {
                    var chunkId = new string(reader.ReadChars(4));
                    var chunkSize = reader.ReadInt32();
                    if (chunkSize < 0)
                    {
                        return null;
                    }

                    var payloadSize = (int)Math.Min(chunkSize, fileStream.Length - fileStream.Position);

                    if (chunkId == "fmt " && payloadSize >= 16)
                    {
                        var fmt = reader.ReadBytes(payloadSize);
                        // Bytes 8 to 11 of the fmt payload hold the average bytes per second.
                        byteRate = BitConverter.ToInt32(fmt, 8);
                    }
                    else if (chunkId == "data")
                    {
                        dataSize = payloadSize;
                        break;
                    }
                    else
                    {
                        fileStream.Position += payloadSize;
                    }

                    // RIFF pads odd-sized chunks to an even length, so one extra byte is skipped.
                    if (chunkSize % 2 == 1 && fileStream.Position < fileStream.Length)
                    {
                        fileStream.Position += 1;
                    }
                }

                if (byteRate <= 0 || dataSize <= 0)
                {
                    return null;
                }

                // Example: 64000 data bytes at a byte rate of 32000 give 2 seconds.
                return TimeSpan.FromSeconds((double)dataSize / byteRate);
            }
        }
    }
}
