using System;
using System.Collections.Generic;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Собирает набор звуков для числа [0..999].
    /// Разбивает на: сотни/десятки/единицы (+ особенности 10..19),
    /// и далее объединяет уже разложенные звуки через combineHuge.
    /// </summary>
    public sealed class NumberSoundBuilder : INumberSoundBuilder
    {
        private readonly IDictionary<int, byte[]> _units;     // 0..9
        private readonly IDictionary<int, byte[]> _decParts;  // 10..19
        private readonly IDictionary<int, byte[]> _tens;      // 20..90
        private readonly IDictionary<int, byte[]> _hundreds;  // 100..900
        private readonly IDictionary<int, byte[]> _twoDigits; // 0..99
        private readonly Func<byte[][], byte[]> _combine;     // склейка mp3 массивов
        private readonly Action<string> _logInfo;             // опционально

        /// <param name="units">0..9</param>
        /// <param name="decParts">10..19</param>
        /// <param name="tens">20..90</param>
        /// <param name="hundreds">100..900</param>
        /// <param name="combine">mp3-склейка наборов (например, combineHuge)</param>
        /// <param name="logInfo">колбэк для диагностики (пропускает отсутствующие части)</param>
        public NumberSoundBuilder(
            IDictionary<int, byte[]> units,
            IDictionary<int, byte[]> decParts,
            IDictionary<int, byte[]> tens,
            IDictionary<int, byte[]> hundreds,
            Func<byte[][], byte[]> combine,
            Action<string> logInfo = null)
            : this(units, decParts, tens, hundreds, null, combine, logInfo)
        {
        }

        /// <summary>
        /// twoDigits is optional. When it is set, every value 10..99 is looked up as a single chunk
        /// before the other tables are tried.
        /// </summary>
        public NumberSoundBuilder(
            IDictionary<int, byte[]> units,
            IDictionary<int, byte[]> decParts,
            IDictionary<int, byte[]> tens,
            IDictionary<int, byte[]> hundreds,
            IDictionary<int, byte[]> twoDigits,
            Func<byte[][], byte[]> combine,
            Action<string> logInfo = null)
        {
            _units = units ?? throw new ArgumentNullException("units");
            _decParts = decParts ?? throw new ArgumentNullException("decParts");
            _tens = tens ?? throw new ArgumentNullException("tens");
            _hundreds = hundreds ?? throw new ArgumentNullException("hundreds");
            _twoDigits = twoDigits;
            _combine = combine ?? throw new ArgumentNullException("combine");
            // A no-op logger lets the rest of the class log without null checks.
            _logInfo = logInfo ?? (_ => { });
        }

        /// <summary>
        /// Возвращает mp3-байты готового числа.
        /// Диапазон: 0..999. Для других значений — исключение.
        /// </summary>
        public byte[] Build(int number)
        {
            // Values outside 0..999 throw instead of producing a partial number.
            if (number < 0 || number > 999)
                throw new ArgumentOutOfRangeException(nameof(number), "Supported range is 0..999.");

            // Соберём список частей в корректном порядке
            var parts = BuildParts(number);

            // По каждой части подтянем mp3 и сформируем список для склейки
            var chunks = new List<byte[]>(4);
            foreach (var part in parts)
            {
                // Missing or empty parts are skipped, so the result can be an incomplete number
                // rather than an exception.
                if (TryGetChunk(part, out var bytes) && bytes != null && bytes.Length > 0)
                {
                    chunks.Add(bytes);
                }
                else
                {
                    // Пропускаем отсутствующую часть, чтобы не "упасть" целиком
                    _logInfo($"[NumberSoundBuilder] Missing sound part: {part}");
                }
            }

            if (chunks.Count == 0)
            {
                // если вообще нечего склеивать — честно вернём пустой массив
                return Array.Empty<byte>();
            }

            if (chunks.Count == 1)
            {
                // если нужна только одна часть, можно вернуть её без вызова склейки
                return chunks[0];
            }

            // Склеиваем по порядку
            return _combine(chunks.ToArray()) ?? Array.Empty<byte>();
        }

        // ---------------- helpers ----------------

        /// <summary>
        /// Разбивает число на понятные части (числительные согласно вашим массивам):
        /// - для &lt;10: "raw"
        /// - для 10..19: одна часть (decParts)
        /// - 20..90: tens + "ones" (если ones>0)
        /// - 100..900: hundreds + (x-100) если не кратно 100
        /// </summary>
        private List<int> BuildParts(int number)
        {
            // Examples without twoDigits: 0 gives [0], 14 gives [14], 47 gives [40, 7], 345 gives
            // [300, 40, 5] and 512 gives [500, 12]. With twoDigits, 345 gives [300, 45].
            var parts = new List<int>(4);

            // 0..9
            if (number < 10)
            {
                parts.Add(number); // single unit
                return parts;
            }

            // 10..99
        if (number < 100)
        {
            // With twoDigits set, 10..99 becomes one part, and the 10..19 and tens split below is
            // skipped.
            if (_twoDigits != null)
            {
                parts.Add(number);
                return parts;
            }

            if (number < 20)
            {
                parts.Add(number); // 10..19 — единый кусок
                return parts;
            }

            int tens = (number / 10) * 10;
            int ones = number % 10;
            parts.Add(tens);
            // A round ten has no ones part, e.g. 40 gives only [40].
            if (ones > 0) parts.Add(ones);
            return parts;
        }

        // 100..999
        int hundreds = (number / 100) * 100;
        int remainder = number % 100;

        parts.Add(hundreds);

        // A round hundred is voiced by its hundreds part alone, e.g. 700 gives [700].
        if (remainder == 0)
            return parts; // ровно сотни (и 900 попадает сюда корректно)

        // есть остаток 0..99 — добавляем как есть, не нужно резать на десятки и единицы отдельно
        if (_twoDigits != null)
        {
            parts.Add(remainder);
            return parts;
        }

        // A small remainder stays one unit part, e.g. 305 gives [300, 5].
        if (remainder < 10)
        {
            parts.Add(remainder);
        }
        else if (remainder < 20)
        {
            parts.Add(remainder); // 10..19 — единый кусок
        }
        else
        {
            int tens = (remainder / 10) * 10; // десятки (20..90)
            int ones = remainder % 10;        // единицы
            parts.Add(tens);
            if (ones > 0) parts.Add(ones);
        }

        return parts;
    }

        /// <summary>
        /// Возвращает mp3 для конкретного кусочка из одного из словарей.
        /// </summary>
        private bool TryGetChunk(int part, out byte[] bytes)
        {
            // единицы
        if (part >= 0 && part < 10)
            return _units.TryGetValue(part, out bytes);

        // 10..99
        if (part >= 10 && part < 100)
        {
            // If twoDigits lacks the value, lookup falls back to decParts or tens. A composite
            // such as 45 then has no source and is reported missing.
            if (_twoDigits != null && _twoDigits.TryGetValue(part, out bytes))
                return true;

                // 10..19
                if (part >= 10 && part < 20)
                    return _decParts.TryGetValue(part, out bytes);

                // десятки 20..90 (только кратные 10)
                if (part % 10 == 0)
                    return _tens.TryGetValue(part, out bytes);

                // неподдерживаемый кусок (не должно выпадать в рамках 0..999)
                bytes = null;
                return false;
            }

        // сотни 100..900 (только кратные 100)
        if (part >= 100 && part <= 900 && (part % 100 == 0))
            return _hundreds.TryGetValue(part, out bytes);

            // Parts built from 0..999 never reach this point. Any other value counts as missing.
            bytes = null;
            return false;
        }
    }
}
