/*
 * Works on in-memory PCM WAV byte arrays: copies out the sample data, wraps raw PCM in a canonical
 * 44-byte header, generates silence, trims quiet edges and joins several clips into one. Header
 * fields are read at the fixed offsets of the canonical layout (channels at 22, sample rate at 24,
 * bits per sample at 34), and the data chunk is found by scanning the first bytes for the "data"
 * tag. Every output is rebuilt through CreateWavFromPcm, so extra chunks in the input are dropped.
 * Invalid or empty input usually yields null, while TrimSilence hands back its input unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MelraVik.Play.Helpers
{
    public static class AudioHelper
    {
        public const int WavHeaderSize = 44;
        public const int RiffHeaderOffset = 8;
        /// <summary>
        /// Only the first bytes of a file are searched for the data tag; when the tag is not found,
        /// the data is taken to start at the 44-byte mark.
        /// </summary>
        public const int MaxDataChunkScanBytes = 100;
        public const int DefaultSampleRate = 16000;
        public const float Max16BitSample = 32768f;
        /// <summary>
        /// A 16-bit sample counts as sound when its magnitude exceeds this share of full scale,
        /// that is, above 327.
        /// </summary>
        public const float SilenceThreshold = 0.01f;
        public const int SilenceMarginMs = 20;

        public static byte[] ExtractPcmData(byte[] wav)
        {
            if (wav == null || wav.Length < WavHeaderSize)
                return null;
            try
            {
                int dataOffset = WavHeaderSize;
                int dataSize = wav.Length - WavHeaderSize;
                // i + 3 stays inside the array because i stops 8 bytes before the end. On a match
                // the payload starts 8 bytes after the tag (tag plus 4-byte size), and its length
                // comes from that size field.
                for (int i = 0; i < Math.Min(wav.Length - RiffHeaderOffset, MaxDataChunkScanBytes); i++)
                {
                    if (wav[i] == 'd' && wav[i + 1] == 'a' && wav[i + 2] == 't' && wav[i + 3] == 'a')
                    {
                        dataOffset = i + RiffHeaderOffset; dataSize = BitConverter.ToInt32(wav, i + 4); break;
                    }
                }
                // Clamps a declared size that is larger than the file; a zero or negative result
                // returns null.
                dataSize = Math.Min(dataSize, wav.Length - dataOffset);
                if (dataSize <= 0)
                    return null;
                byte[] pcm = new byte[dataSize];
                Buffer.BlockCopy(wav, dataOffset, pcm, 0, dataSize);
                return pcm;
            }
            catch { return null; }
        }

        public static byte[] CreateWavFromPcm(byte[] pcmData, int sampleRate, int channels, int bitsPerSample)
        {
            if (pcmData == null || pcmData.Length == 0)
                return null;
            int dataSize = pcmData.Length;
            // The RIFF size excludes the first 8 bytes: the remaining 36 header bytes plus the
            // data.
            int fileSize = 36 + dataSize;
            int byteRate = bitsPerSample / 8;
            var wav = new byte[44 + dataSize];
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("RIFF"), 0, wav, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(fileSize), 0, wav, 4, 4);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("WAVE"), 0, wav, 8, 4);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("fmt "), 0, wav, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(16), 0, wav, 16, 4);
            // Format tag 1 marks uncompressed PCM.
            Buffer.BlockCopy(BitConverter.GetBytes((short)1), 0, wav, 20, 2);
            Buffer.BlockCopy(BitConverter.GetBytes((short)channels), 0, wav, 22, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(sampleRate), 0, wav, 24, 4);
            // Byte rate and block align are derived from bytes per sample; e.g. 16000 Hz mono
            // 16-bit gives 32000 bytes per second and a 2-byte block.
            Buffer.BlockCopy(BitConverter.GetBytes(sampleRate * channels * byteRate), 0, wav, 28, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((short)(channels * byteRate)), 0, wav, 32, 2);
            Buffer.BlockCopy(BitConverter.GetBytes((short)bitsPerSample), 0, wav, 34, 2);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("data"), 0, wav, 36, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(dataSize), 0, wav, 40, 4);
            Buffer.BlockCopy(pcmData, 0, wav, 44, dataSize);
            return wav;
        }

        public static byte[] CreateSilenceWav(int durationMs, int sampleRate = 24000)
        {
            // Silence is 16-bit mono zeros; e.g. 500 ms at 24000 Hz is 12000 samples, or 24000
            // bytes. At least one sample is written so the data is never empty, which
            // CreateWavFromPcm would reject with null.
            int samples = (sampleRate * durationMs) / 1000;
            if (samples < 1) samples = 1;
            return CreateWavFromPcm(new byte[samples * 2], sampleRate, 1, 16);
        }

        public static byte[] TrimSilence(byte[] wav)
        {
            if (wav == null || wav.Length <= WavHeaderSize)
                return wav;

            int channels = BitConverter.ToInt16(wav, 22);
            int sampleRate = BitConverter.ToInt32(wav, 24);
            int bitsPerSample = BitConverter.ToInt16(wav, 34);

            byte[] pcm = ExtractPcmData(wav);
            // Only 16-bit audio is trimmed; other formats and all-silent audio come back
            // unchanged.
            if (pcm == null || bitsPerSample != 16 || channels <= 0 || sampleRate <= 0)
                return wav;

            int frameSize = channels * 2;
            if (!TryFindSoundBounds(pcm, frameSize, out int firstFrame, out int lastFrame))
                return wav;

            // A margin is kept around the detected sound. Example: at 16000 Hz the margin is 320
            // frames, so sound in frames 5000 to 9000 of 20000 keeps frames 4680 through 9320.
            int marginFrames = sampleRate * SilenceMarginMs / 1000;
            int newStart = Math.Max(0, firstFrame - marginFrames);
            int newEnd = Math.Min(pcm.Length / frameSize, lastFrame + 1 + marginFrames);

            // Returns the same array when the margins already reach both ends.
            if (newStart == 0 && newEnd == pcm.Length / frameSize)
                return wav;

            var trimmed = new byte[(newEnd - newStart) * frameSize];
            Buffer.BlockCopy(pcm, newStart * frameSize, trimmed, 0, trimmed.Length);
            return CreateWavFromPcm(trimmed, sampleRate, channels, bitsPerSample);
        }

        /// <summary>
        /// The loop index counts 16-bit samples, not frames: each sample's frame is its byte offset
        /// divided by the frame size, so in stereo samples 0 and 1 both belong to frame 0. Any
        /// channel above the threshold marks its frame as sound.
        /// </summary>
        private static bool TryFindSoundBounds(byte[] pcm, int frameSize, out int firstFrame, out int lastFrame)
        {
            firstFrame = -1;
            lastFrame = -1;
            const int threshold = (int)(SilenceThreshold * Max16BitSample);
            int totalFrames = pcm.Length / frameSize;
            for (int frame = 0; frame < totalFrames * frameSize / 2; frame++)
            {
                var sample = Math.Abs((int)BitConverter.ToInt16(pcm, frame * 2));
                var frameIndex = frame * 2 / frameSize;
                if (sample > threshold)
                {
                    if (firstFrame < 0) firstFrame = frameIndex;
                    lastFrame = frameIndex;
                }
            }
            return firstFrame >= 0;
        }

        public static byte[] ConcatenateWavs(byte[][] wavFiles)
        {
            return ConcatenateWavsInternal(wavFiles, 0);
        }

        public static byte[] ConcatenateWavsWithTrim(byte[][] wavFiles, int trimEdgeMs = SilenceMarginMs)
        {
            return ConcatenateWavsInternal(wavFiles, trimEdgeMs);
        }

        private static byte[] ConcatenateWavsInternal(byte[][] wavFiles, int trimEdgeMs)
        {
            if (wavFiles == null || wavFiles.Length == 0)
                return null;
            // The output format comes from the first array long enough to hold a header; null or
            // shorter entries are skipped throughout.
            var first = Array.Find(wavFiles, w => w != null && w.Length >= WavHeaderSize);
            if (first == null)
                return null;
            int sampleRate = BitConverter.ToInt32(first, 24);
            int channels = BitConverter.ToInt16(first, 22);
            int bits = BitConverter.ToInt16(first, 34);
            // Example: 16000 Hz 16-bit mono gives 32 bytes per ms, so the default 20 ms trim cuts
            // 640 bytes.
            int bytesPerMs = sampleRate * (bits / 8) * channels / 1000;
            int trimBytes = trimEdgeMs > 0 ? trimEdgeMs * bytesPerMs : 0;
            int frameBytes = Math.Max(1, channels * (bits / 8));
            int totalPcm = 0;
            var pcmChunks = new List<byte[]>();
            for (int i = 0; i < wavFiles.Length; i++)
            {
                var wav = wavFiles[i];
                if (wav == null || wav.Length < WavHeaderSize) continue;
                int rate = BitConverter.ToInt32(wav, 24);
                int ch = BitConverter.ToInt16(wav, 22);
                int bit = BitConverter.ToInt16(wav, 34);
                int dataOffset = WavHeaderSize;
                for (int j = 0; j < Math.Min(wav.Length - RiffHeaderOffset, MaxDataChunkScanBytes); j++)
                    if (wav[j] == 'd' && wav[j + 1] == 'a' && wav[j + 2] == 't' && wav[j + 3] == 'a') { dataOffset = j + RiffHeaderOffset; break; }
                // The data size is read from the 4 bytes just before the payload; zero or negative
                // means copy everything up to the end.
                int dataSize = dataOffset >= 4 ? BitConverter.ToInt32(wav, dataOffset - 4) : 0;
                int available = wav.Length - dataOffset;
                int toCopy = Math.Min(available, dataSize > 0 ? dataSize : available);
                if (toCopy <= 0) continue;
                var pcm = new byte[toCopy];
                Buffer.BlockCopy(wav, dataOffset, pcm, 0, toCopy);
                // Only a rate mismatch is corrected, and only when bits and channels match the
                // first file; any other mismatch is appended as raw bytes.
                if (bit == bits && ch == channels && rate != sampleRate)
                    pcm = ResamplePcm16(pcm, rate, sampleRate, ch);
                // Joins are trimmed on both sides, but the first part keeps its start and the last
                // part keeps its end. Each trim is capped at half the remaining bytes, rounded
                // down to whole frames, so a single side never removes a short part entirely.
                int trimStart = i > 0 && trimBytes > 0 ? Math.Min(trimBytes, pcm.Length / 2 / frameBytes * frameBytes) : 0;
                int trimEnd = i < wavFiles.Length - 1 && trimBytes > 0 ? Math.Min(trimBytes, (pcm.Length - trimStart) / 2 / frameBytes * frameBytes) : 0;
                int len = pcm.Length - trimStart - trimEnd;
                if (len <= 0) continue;
                var chunk = new byte[len];
                Buffer.BlockCopy(pcm, trimStart, chunk, 0, len);
                pcmChunks.Add(chunk);
                totalPcm += len;
            }
            if (totalPcm == 0) return null;
            var combined = new byte[totalPcm];
            int pos = 0;
            foreach (var chunk in pcmChunks)
            {
                Buffer.BlockCopy(chunk, 0, combined, pos, chunk.Length);
                pos += chunk.Length;
            }
            return CreateWavFromPcm(combined, sampleRate, channels, bits);
        }

        private static byte[] ResamplePcm16(byte[] pcm, int sourceRate, int targetRate, int channels)
        {
            if (pcm == null || pcm.Length == 0 || sourceRate <= 0 || targetRate <= 0 || sourceRate == targetRate)
                return pcm;
            int bytesPerFrame = 2 * channels;
            int sourceFrames = pcm.Length / bytesPerFrame;
            if (sourceFrames == 0)
                return pcm;
            // The target frame count scales with the rate ratio; the long product keeps the
            // multiplication from overflowing int.
            int targetFrames = (int)((long)sourceFrames * targetRate / sourceRate);
            if (targetFrames <= 0)
                return pcm;
            var output = new byte[targetFrames * bytesPerFrame];
            for (int outFrame = 0; outFrame < targetFrames; outFrame++)
            {
                // Linear interpolation between the two nearest source frames, per channel.
                // Example: 8000 to 16000 Hz maps output frame 3 to source position 1.5, giving the
                // average of frames 1 and 2; past the end, the last frame is reused.
                double srcPos = (double)outFrame * sourceRate / targetRate;
                int f0 = (int)srcPos;
                int f1 = f0 + 1 < sourceFrames ? f0 + 1 : sourceFrames - 1;
                double frac = srcPos - f0;
                int off0 = f0 * bytesPerFrame, off1 = f1 * bytesPerFrame, outOff = outFrame * bytesPerFrame;
                for (int c = 0; c < channels; c++)
                {
                    int ch = c * 2;
                    short s0 = BitConverter.ToInt16(pcm, off0 + ch), s1 = BitConverter.ToInt16(pcm, off1 + ch);
                    double v = s0 + (s1 - s0) * frac;
                    // The interpolated value is rounded and clamped to the 16-bit range before its
                    // bytes are written.
                    var outVal = BitConverter.GetBytes((short)Math.Max(-32768, Math.Min(32767, (int)Math.Round(v))));
                    output[outOff + ch] = outVal[0];
                    output[outOff + ch + 1] = outVal[1];
                }
            }
            return output;
        }
    }
}
