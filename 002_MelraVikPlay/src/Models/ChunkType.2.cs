/*
 * Marks a phrase chunk as static word, numeric variable or dynamic variable.
 */
using MelraVik.Common.Models;
using MelraVik.Common.Models.Configs;


namespace MelraVik.Play.Models
{
    public enum ChunkType { StaticWord, NumericVariable, DynamicVariable }
}
