/*
 * Pairs a symbol with a pause and compares both: Equals(object) routes to the typed Equals, which
 * gives false for null or another type, and Symbol matches ordinally, case-sensitively.
 */
using System;

namespace MelraVik.Play.Models
{
    public class ClauseParameterPause : IEquatable<ClauseParameterPause>
    {
        public string Symbol { get; set; }
        public int Pause { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as ClauseParameterPause);
        }

        public bool Equals(ClauseParameterPause other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            return Symbol == other.Symbol && Pause == other.Pause;
        }
    }
}
