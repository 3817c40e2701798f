/*
 * Handles 16-bit PCM WAV byte arrays in memory: it pulls out the samples after the "data" chunk,
 * writes a fresh 44-byte header, makes silence, trims quiet edges, joins word fragments and
 * changes tempo without changing pitch. Each transforming method reads channel count, sample rate
 * and bit depth from the fixed header offsets 22, 24 and 34. It then works on the raw PCM and
 * rebuilds the result with CreateWavFromPcm, so output always has the canonical 44-byte layout
 * even when the input had extra chunks. For empty or unsupported input, TrimSilence and
 * ChangeTempo hand back the input unchanged, while ExtractPcmData, CreateWavFromPcm and the
 * concatenation return null.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Аудио утилиты.
    /// </summary>
    public static class AudioHelper
    {
        /// <summary>
        /// Размер стандартного заголовка WAV: RIFF (12 байт), fmt chunk (24 байта) и заголовок data chunk (8 байт).
        /// </summary>
        public const int WavHeaderSize = 44;

        /// <summary>
        /// Смещение в WAV RIFF header после байт "RIFF" и 4 байт chunk size.
        /// </summary>
        public const int RiffHeaderOffset = 8;

        /// <summary>
        /// Максимальное число байт, просматриваемых при поиске data chunk.
        /// </summary>
        public const int MaxDataChunkScanBytes = 100;

        /// <summary>
        /// Частота дискретизации по умолчанию.
        /// </summary>
        public const int DefaultSampleRate = 16000;

        /// <summary>
        /// Нормализатор int16 sample {-32768..32767} в float диапазон {-1.0..1.0} для обработки сигнала.
        /// </summary>
        public const float Max16BitSample = 32768f;

        /// <summary>
        /// Порог формы волны для детекции 16-битных PCM samples: 1% от int16 диапазона.
        /// </summary>
        public const float SilenceThreshold = 0.01f;

        /// <summary>
        /// Запас в миллисекундах вокруг найденной звуковой области при обрезке тишины.
        /// </summary>
        public const int SilenceMarginMs = 20;

        /// <summary>
        /// Нижний предел скорости диктора для изменения темпа WAV.
        /// </summary>
        public const double MinSpeechRate = 0.5;

        /// <summary>
        /// Верхний предел скорости диктора для изменения темпа WAV.
        /// </summary>
        public const double MaxSpeechRate = 2.0;

        /// <summary>
        /// Извлекает PCM-данные из байтового массива WAV.
        /// Возвращает null при некорректных входных данных или ошибке парсинга.
        /// </summary>
        /// <param name="wav">Байты WAV-файла.</param>
        /// <returns>PCM-данные без заголовка или null.</returns>
        public static byte[] ExtractPcmData(byte[] wav)
        {
            // Anything no longer than a bare 44-byte header cannot hold samples, so null here
            // tells TrimSilence and ChangeTempo to return the original WAV.
            if (wav == null || wav.Length < WavHeaderSize) return null;
            try
            {
                // Ищем chunk "data" в байтах для корректного парсинга/стандартных WAV.
                int dataStart = WavHeaderSize, dataSize = wav.Length - WavHeaderSize;
                // Only the first 100 bytes are scanned, and never past length - 8, so the four tag
                // bytes and the four size bytes after a match stay in range; if no "data" tag is
                // found, the canonical 44-byte layout is assumed.
                for (int i = 0; i < Math.Min(wav.Length - 8, MaxDataChunkScanBytes); i++)
                    if (wav[i] == (byte)'d' && wav[i + 1] == (byte)'a' && wav[i + 2] == (byte)'t' && wav[i + 3] == (byte)'a')
                    {
                        // PCM starts after the 4-byte tag and the 4-byte little-endian size; for
                        // example, a tag at offset 36 gives dataStart 44.
                        dataStart = i + 8;
                        dataSize = BitConverter.ToInt32(wav, i + 4);
                        break;
                    }
                // The declared size is clamped to the bytes actually present, so a truncated file
                // still yields what exists; a zero or negative declared size stays <= 0 and
                // returns null.
                dataSize = Math.Min(dataSize, wav.Length - dataStart);
                if (dataSize <= 0) return null;
                var pcm = new byte[dataSize];
                Buffer.BlockCopy(wav, dataStart, pcm, 0, dataSize);
                return pcm;
            }
            catch { return null; }
        }

        /// <summary>
        /// Собирает стандартный RIFF/WAVE header для заданного PCM content.
        /// </summary>
        /// <param name="pcmData">PCM-байты.</param>
        /// <param name="sampleRate">Частота дискретизации.</param>
        /// <param name="channels">Количество каналов.</param>
        /// <param name="bitsPerSample">Бит на семпл.</param>
        /// <returns>Готовый WAV.</returns>
        public static byte[] CreateWavFromPcm(byte[] pcmData, int sampleRate, int channels, int bitsPerSample)
        {
            // Null or empty PCM gives null, not a header-only file.
            if (pcmData == null || pcmData.Length == 0) return null;
            // The RIFF size field counts everything after its own first 8 bytes, which is 36
            // header bytes plus the data; for example, 48000 PCM bytes give 48036.
            int dataSize = pcmData.Length, chunkSize = 36 + dataSize;
            // This holds bytes per sample of one channel; times channels it is the frame size,
            // e.g. 16-bit stereo gives 2 * 2 = 4 bytes per frame.
            int blockAlign = bitsPerSample / 8;
            var wav = new byte[WavHeaderSize + dataSize];
            // RIFF chunk
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("RIFF"), 0, wav, 0, 4);
            // BitConverter writes in machine byte order, which on the x86/x64 Windows hosts of
            // .NET Framework is the little-endian order WAV requires.
            Buffer.BlockCopy(BitConverter.GetBytes(chunkSize), 0, wav, 4, 4);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("WAVE"), 0, wav, 8, 4);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("fmt "), 0, wav, 12, 4);
            // 16 is the length of a plain PCM fmt body with no extension bytes.
            Buffer.BlockCopy(BitConverter.GetBytes(16), 0, wav, 16, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((short)1), 0, wav, 20, 2); // PCM audio format
            Buffer.BlockCopy(BitConverter.GetBytes((short)channels), 0, wav, 22, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(sampleRate), 0, wav, 24, 4);
            // Byte rate is sampleRate * channels * bytes per sample; 16000 Hz mono 16-bit gives
            // 32000.
            Buffer.BlockCopy(BitConverter.GetBytes(sampleRate * channels * blockAlign), 0, wav, 28, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((short)(channels * blockAlign)), 0, wav, 32, 2);
            Buffer.BlockCopy(BitConverter.GetBytes((short)bitsPerSample), 0, wav, 34, 2);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("data"), 0, wav, 36, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(dataSize), 0, wav, 40, 4);
            Buffer.BlockCopy(pcmData, 0, wav, WavHeaderSize, dataSize);
            return wav;
        }

        /// <summary>Generates 16-bit mono PCM silence without reading a WAV from disk.</summary>
        public static byte[] CreateSilenceWav(int durationMs, int sampleRate = 24000)
        {
            // Frames are computed as rate * duration / 1000 in integer math, e.g. 24000 Hz and 250
            // ms give 6000 frames (12000 zero bytes); zero, negative or tiny durations are raised
            // to one frame so CreateWavFromPcm never receives an empty buffer.
            int frames = sampleRate * durationMs / 1000;
            if (frames < 1) frames = 1;
            return CreateWavFromPcm(new byte[frames * 2], sampleRate, 1, 16);
        }

        /// <summary>
        /// Обрезает почти тихие начало и конец 16-битного WAV до первого/последнего заметного PCM sample с запасом <see cref="SilenceMarginMs"/>.
        /// Внутренние паузы фразы не считаются «краем» и не режутся.
        /// </summary>
        public static byte[] TrimSilence(byte[] wav)
        {
            // A WAV of 44 bytes or less has no samples and is returned as-is.
            if (wav == null || wav.Length <= WavHeaderSize) return wav;
            int channels = BitConverter.ToInt16(wav, 22), sampleRate = BitConverter.ToInt32(wav, 24), bits = BitConverter.ToInt16(wav, 34);
            var pcm = ExtractPcmData(wav);
            // Only 16-bit PCM with a positive channel count and rate is trimmed; anything else
            // passes through unchanged.
            if (pcm == null || bits != 16 || channels <= 0 || sampleRate <= 0) return wav;
            int frameSize = channels * 2;
            // All-quiet audio has no bounds and is returned untouched instead of being cut to
            // nothing.
            if (!TryFindSoundBounds(pcm, frameSize, out int firstFrame, out int lastFrame)) return wav;
            // The margin is in frames: 24000 Hz * 20 ms / 1000 = 480 frames kept on each side of
            // the loud region.
            int margin = sampleRate * SilenceMarginMs / 1000;
            // Example at 24 kHz: sound in frames 1000..5000 of 10000 keeps frames 520 up to 5481
            // (exclusive), and both ends are clamped to the file.
            int start = Math.Max(0, firstFrame - margin), end = Math.Min(pcm.Length / frameSize, lastFrame + 1 + margin);
            // When the margins reach both ends, nothing would be cut, so the original array is
            // returned with its original header.
            if (start == 0 && end == pcm.Length / frameSize) return wav;
            var trimmed = new byte[(end - start) * frameSize];
            Buffer.BlockCopy(pcm, start * frameSize, trimmed, 0, trimmed.Length);
            return CreateWavFromPcm(trimmed, sampleRate, channels, bits);
        }

        /// <summary>
        /// Finds the first and last frame holding any sample louder than 327 (about 1% of 32768) in
        /// any channel; both outputs stay -1 and the result is false when no such sample exists.
        /// </summary>
        private static bool TryFindSoundBounds(byte[] pcm, int frameSize, out int firstFrame, out int lastFrame)
        {
            firstFrame = -1;
            lastFrame = -1;
            const int threshold = 327; // 1% int16.
            // Counts 16-bit samples in whole frames only, so a trailing partial frame is ignored;
            // e.g. 10 bytes of stereo (4-byte frames) give 2 frames, which is 4 samples.
            int frames = pcm.Length / frameSize * frameSize / 2;
            for (int i = 0; i < frames; i++)
            {
                int sample = BitConverter.ToInt16(pcm, i * 2);
                if (Math.Abs(sample) > threshold)
                {
                    // Maps a sample index to its frame: stereo sample 5 sits at byte 10, which is
                    // frame 2.
                    int frame = i * 2 / frameSize;
                    if (firstFrame < 0) firstFrame = frame;
                    lastFrame = frame;
                }
            }
            return firstFrame >= 0;
        }

        /// <summary>
        /// Склеивает WAV-фрагменты слов.
        /// </summary>
        public static byte[] ConcatenateWavs(byte[][] wavFiles)
        {
            return ConcatenateWavsInternal(wavFiles, 0);
        }

        /// <summary>
        /// Склеивает WAV-фрагменты слов и удаляет внутренние края фрагментов на стыках на trimEdgeMs.
        /// </summary>
        public static byte[] ConcatenateWavsWithTrim(byte[][] wavFiles, int trimEdgeMs = 20)
        {
            // The default 20 ms is cut on the inner side of every joint: the end of each fragment
            // but the last and the start of each fragment but the first.
            return ConcatenateWavsInternal(wavFiles, trimEdgeMs);
        }

        /// <summary>
        /// The first WAV's rate, channels and depth define the output format; a later fragment with
        /// the same channels and depth but another rate is resampled to it, and a fragment that
        /// differs in channels or depth is appended as it is.
        /// </summary>
        private static byte[] ConcatenateWavsInternal(byte[][] wavFiles, int trimEdgeMs)
        {
            if (wavFiles == null || wavFiles.Length == 0) return null;
            var firstWav = Array.Find(wavFiles, w => w != null && w.Length >= WavHeaderSize);
            if (firstWav == null) return null;
            int sampleRate = BitConverter.ToInt32(firstWav, 24);
            int channels = BitConverter.ToInt16(firstWav, 22);
            int bitsPerSample = BitConverter.ToInt16(firstWav, 34);
            // This value is the number of PCM bytes in one millisecond: 24000 Hz * 2 bytes * 1
            // channel / 1000 = 48.
            int phraseDelayMs = sampleRate * (bitsPerSample / 8) * channels / 1000;
            // Bytes cut from each side of a joint: 20 ms * 48 = 960 bytes at 24 kHz mono 16-bit,
            // or zero when trimming is off.
            int edgeSilenceBytes = trimEdgeMs > 0 ? trimEdgeMs * phraseDelayMs : 0;

            int totalPcmSize = 0;
            var pcmDataList = new List<byte[]>();

            for (int index = 0; index < wavFiles.Length; index++)
            {
                var wav = wavFiles[index];
                // Missing or header-less fragments are skipped, but index still advances, so the
                // first/last tests below refer to array positions, not to kept fragments.
                if (wav == null || wav.Length < WavHeaderSize) continue;
                int chunkSampleRate = BitConverter.ToInt32(wav, 24);
                int chunkChannels = BitConverter.ToInt16(wav, 22);
                int chunkBitsPerSample = BitConverter.ToInt16(wav, 34);

                // find data chunk
                int pcmStart = WavHeaderSize;
                for (int i = 0; i < Math.Min(wav.Length - 8, MaxDataChunkScanBytes); i++)
                {
                    if (wav[i] == (byte)'d' && wav[i + 1] == (byte)'a' && wav[i + 2] == (byte)'t' && wav[i + 3] == (byte)'a')
                    {
                        pcmStart = i + 8; break;
                    }
                }
                // The size field just before the PCM is used when positive; zero or negative falls
                // back to all bytes after the header, and a larger value is clamped to what is
                // present.
                int declaredPcmSize = pcmStart >= 4 ? BitConverter.ToInt32(wav, pcmStart - 4) : 0;
                int availablePcmSize = wav.Length - pcmStart;
                int pcmSize = Math.Min(availablePcmSize, declaredPcmSize > 0 ? declaredPcmSize : availablePcmSize);

                if (pcmSize > 0)
                {
                    var pcmData = new byte[pcmSize];
                    Buffer.BlockCopy(wav, pcmStart, pcmData, 0, pcmSize);
                    if (chunkChannels == channels && chunkBitsPerSample == bitsPerSample && chunkSampleRate != sampleRate)
                    {
                        pcmData = ResamplePcm16(pcmData, chunkSampleRate, sampleRate, channels);
                    }

                    // trim edges of each PCM block, not at file start/end
                    int chunkFrameBytes = Math.Max(1, chunkChannels * (chunkBitsPerSample / 8));
                    int trimStartBytes = index > 0 && edgeSilenceBytes > 0 ? Math.Min(edgeSilenceBytes, pcmData.Length / 2) / chunkFrameBytes * chunkFrameBytes : 0;
                    int trimEndBytes = index < wavFiles.Length - 1 && edgeSilenceBytes > 0 ? Math.Min(edgeSilenceBytes, (pcmData.Length - trimStartBytes) / 2) / chunkFrameBytes * chunkFrameBytes : 0;
                    int trimmedSize = pcmData.Length - trimStartBytes - trimEndBytes;
                    
                    if (trimmedSize > 0)
                    {
                        var trimmedPcm = new byte[trimmedSize];
                        Buffer.BlockCopy(pcmData, trimStartBytes, trimmedPcm, 0, trimmedSize);
                        pcmDataList.Add(trimmedPcm);
                        totalPcmSize += trimmedSize;
                    }
                }
            }

            // Null means no fragment contributed any PCM, so callers must handle a null phrase.
            if (totalPcmSize == 0) return null;

            // build PCM data
            var concatPcm = new byte[totalPcmSize];
            // Fragments are copied back to back in array order into one buffer sized by the
            // running total.
            int offset = 0;
            foreach (var pcm in pcmDataList)
            {
                Buffer.BlockCopy(pcm, 0, concatPcm, offset, pcm.Length);
                offset += pcm.Length;
            }

            return CreateWavFromPcm(concatPcm, sampleRate, channels, bitsPerSample);
        }

        /// <summary>
        /// Нормализует скорость диктора в поддерживаемый диапазон: <c>NaN/Infinity/&lt;= 0</c> превращаются в безопасный no-op <c>1.0</c>, остальные значения ограничиваются диапазоном 0.5-2.0.
        /// </summary>
        /// <param name="rate">Скорость диктора из конфигурации голоса.</param>
        /// <returns>Скорость в диапазоне 0.5-2.0; невалидный ввод возвращается как <c>1.0</c>.</returns>
        public static double NormalizeSpeechRate(double rate)
        {
            if (double.IsNaN(rate) || double.IsInfinity(rate) || rate <= 0) return 1.0;
            // Example: 3.0 becomes 2.0 and 0.2 becomes 0.5.
            return Math.Max(MinSpeechRate, Math.Min(MaxSpeechRate, rate));
        }

        /// <summary>
        /// Ускоряет или замедляет WAV без изменения pitch через простой WSOLA. Меняется только длительность звука.
        /// </summary>
        /// <param name="wav">16-bit PCM WAV; invalid/unsupported/valid no-op cases are returned as-is.</param>
        /// <param name="rate">1.0 = без изменений; больше 1.0 — быстрее и короче, меньше 1.0 — медленнее и длиннее.</param>
        public static byte[] ChangeTempo(byte[] wav, double rate)
        {
            rate = NormalizeSpeechRate(rate);
            // Rates within 0.01 of 1.0 count as no change and return the same array.
            if (Math.Abs(rate - 1.0) < 0.01 || wav == null || wav.Length < WavHeaderSize) return wav;
            int channels = BitConverter.ToInt16(wav, 22), sampleRate = BitConverter.ToInt32(wav, 24), bits = BitConverter.ToInt16(wav, 34);
            if (bits != 16 || channels <= 0 || sampleRate <= 0) return wav;
            var pcm = ExtractPcmData(wav);
            if (pcm == null) return wav;
            int frameSize = channels * 2, frames = pcm.Length / frameSize;
            // The window is 30 ms rounded down to an even frame count (720 at 24 kHz), the hop is
            // half of that (360) so Hann windows overlap by 50%, and the alignment search spans
            // ±10 ms (240 frames).
            int windowLen = Math.Max(2, sampleRate * 30 / 1000) & ~1, hop = windowLen / 2, search = sampleRate * 10 / 1000;
            // Inputs shorter than two windows plus the search span (1680 frames, 70 ms at 24 kHz)
            // are returned unchanged.
            if (frames < windowLen * 2 + search) return wav;

            var input = new float[channels][];
            for (int c = 0; c < channels; c++) input[c] = new float[frames];
            // Samples are kept as raw int16 values in floats, not scaled to -1..1, so the division
            // by weight below brings them straight back to int16 range.
            for (int f = 0; f < frames; f++) for (int c = 0; c < channels; c++) input[c][f] = BitConverter.ToInt16(pcm, f * frameSize + c * 2);
            // Hann window, which rises from 0 to 1 and back over windowLen frames, so
            // half-overlapped windows sum to a nearly flat gain.
            var window = new float[windowLen]; for (int i = 0; i < windowLen; i++) window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / windowLen));
            // The buffer is the expected length plus two windows of slack; e.g. 48000 frames at
            // rate 1.5 give 32000 + 1440.
            int outLen = (int)(frames / rate) + windowLen * 2;
            var output = new float[channels][]; for (int c = 0; c < channels; c++) output[c] = new float[outLen];
            var weight = new float[outLen];
            // Output advances one hop per segment while input advances hop * rate; e.g. 360 output
            // frames against 540 input frames at rate 1.5 shorten the sound by 1.5 with no
            // resampling, so pitch stays the same.
            double outStepFloat = hop * rate;
            int prevInput = 0, outFrames = 0;
            // Check both destination range and analysis range in integer domain.
            for (int segment = 0;; segment++)
            {
                int outOffset = segment * hop;
                int nominal = (int)Math.Round(segment * outStepFloat);
                // The loop stops when the next analysis window would read past the input or the
                // synthesis window would write past the output buffer.
                if (nominal + windowLen > frames || outOffset + windowLen > outLen) break;
                int chosen = nominal;
                // From the second segment on, the read position moves within ±search of nominal to
                // where it best continues the previous window (prevInput + hop); only channel 0 is
                // matched, and the chosen position is used for all channels.
                if (segment > 0) chosen = FindBestOverlap(input[0], prevInput + hop, nominal, search, hop, windowLen, frames);
                for (int i = 0; i < windowLen; i++)
                {
                    for (int c = 0; c < channels; c++) output[c][outOffset + i] += input[c][chosen + i] * window[i];
                    // Weight adds up the window gain at each output frame so overlapping segments
                    // can be normalized afterwards.
                    weight[outOffset + i] += window[i];
                }
                prevInput = chosen;
                // The output length is the end of the last window written.
                outFrames = outOffset + windowLen;
            }
            if (outFrames == 0) return wav;
            var bytes = new byte[outFrames * frameSize];
            for (int f = 0; f < outFrames; f++)
            {
                // Each output sample is divided by the summed window weight at that position to
                // undo overlap-add gain; weights near zero at the very edges are left undivided.
                float w = weight[f] > 0.001f ? weight[f] : 1f;
                for (int c = 0; c < channels; c++)
                {
                    int sample = (int)Math.Round(output[c][f] / w);
                    // Clamps to the int16 range so loud overlaps saturate instead of wrapping
                    // around.
                    short val = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, sample));
                    // Bytes are written low byte first, the little-endian order WAV uses.
                    bytes[f * frameSize + c * 2] = (byte)(val & 0xff); bytes[f * frameSize + c * 2 + 1] = (byte)((val >> 8) & 0xff);
                }
            }
            return CreateWavFromPcm(bytes, sampleRate, channels, bits);
        }

        /// <summary>
        /// Returns the position in [nominal - tolerance, nominal + tolerance], clamped so a full
        /// window fits, whose first overlap samples have the largest dot product with the samples
        /// starting at natural; nominal is returned as-is when the natural continuation would run
        /// past the signal or the range is empty.
        /// </summary>
        private static int FindBestOverlap(float[] signal, int natural, int nominal, int tolerance, int overlap, int windowLen, int length)
        {
            // WSOLA: instead of a rigid ratio crop, find the neighboring phase where adjacent windows align best.
            int best = nominal; double bestScore = double.NegativeInfinity;
            int start = Math.Max(0, nominal - tolerance), end = Math.Min(length - windowLen, nominal + tolerance);
            if (natural + overlap > length) return nominal;
            for (int p = start; p <= end; p++)
            {
                double sum = 0;
                for (int i = 0; i < overlap; i++) sum += signal[p + i] * signal[natural + i];
                if (sum > bestScore) { bestScore = sum; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Linear-interpolation resampling of interleaved 16-bit PCM; the frame count uses 64-bit
        /// math, e.g. 22050 frames from 22050 Hz to 24000 Hz give 24000 frames.
        /// </summary>
        private static byte[] ResamplePcm16(byte[] pcm, int sourceRate, int targetRate, int channels)
        {
            if (pcm == null || pcm.Length == 0 || sourceRate <= 0 || targetRate <= 0 || sourceRate == targetRate) return pcm;

            int frameSize = channels * 2;
            int sourceFrames = pcm.Length / frameSize;
            if (sourceFrames <= 0) return pcm;

            int targetFrames = (int)((long)sourceFrames * targetRate / sourceRate);
            if (targetFrames <= 0) return pcm;

            var resampled = new byte[targetFrames * frameSize];
            for (int targetFrame = 0; targetFrame < targetFrames; targetFrame++)
            {
                // Maps each output frame back to a fractional source position; from 16000 to 24000
                // Hz, target frame 1 lands at 0.667, so it is one third frame 0 and two thirds
                // frame 1.
                double sourcePosition = (double)targetFrame * sourceRate / targetRate;
                int sourceIndex = (int)sourcePosition;
                int leftFrame = sourceIndex;
                // The last source frame pairs with itself, so the tail never reads past the
                // buffer.
                int rightFrame = Math.Min(sourceIndex + 1, sourceFrames - 1);
                double factor = sourcePosition - sourceIndex;
                int leftOffset = leftFrame * frameSize;
                int rightOffset = rightFrame * frameSize;
                int targetOffset = targetFrame * frameSize;

                for (int channel = 0; channel < channels; channel++)
                {
                    int sampleOffset = channel * 2;
                    short left = BitConverter.ToInt16(pcm, leftOffset + sampleOffset);
                    short right = BitConverter.ToInt16(pcm, rightOffset + sampleOffset);
                    double value = left + (right - left) * factor;
                    short interpolated = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, (int)Math.Round(value)));
                    var bytes = BitConverter.GetBytes(interpolated);
                    resampled[targetOffset + sampleOffset] = bytes[0];
                    resampled[targetOffset + sampleOffset + 1] = bytes[1];
                }
            }

            return resampled;
        }
    }
}
