namespace MelraVik.Common.Enums
{
    /// <summary>
    /// Kind of a fragment of announcement text that TextFormatter splits a clause into.
    /// </summary>
    public enum ClauseNodeType
    {
        Text,
        Word,
        Number,
        Digits,
        Money,
        Preposition,
        Punctuation,
        BraceOpen,
        BraceClose,
        ClauseEnd,
        ReadNumbers,
        SpellTheNumbers
    }
}
