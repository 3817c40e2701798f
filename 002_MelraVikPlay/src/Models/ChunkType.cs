namespace MelraVik.Play.Models
{
  /// <summary>
  /// Тип фрагмента текста.
  /// </summary>
  public enum ChunkType
  {
    /// <summary>
    /// Статическое слово.
    /// </summary>
    StaticWord,

    /// <summary>
    /// Числовая переменная.
    /// </summary>
    NumericVariable,

    /// <summary>
    /// Динамическая (нечисловая) переменная.
    /// </summary>
    DynamicVariable,

    /// <summary>
    /// Статическое слово (имя, под которым его читает PhraseGenerator).
    /// </summary>
    Static = StaticWord
  }
}
