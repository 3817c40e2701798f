/*
 * Compares two sets of pause settings by content, so the order in which the entries are listed
 * does not matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelraVik.Play.Models
{
    public class ClauseParameters : IEquatable<ClauseParameters>
    {
        public List<ClauseParameterPause> Pauses { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as ClauseParameters);
        }

        public bool Equals(ClauseParameters other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            // Сравниваем списки пауз
            if (Pauses == null && other.Pauses == null) return true;
            if (Pauses == null || other.Pauses == null) return false;
            if (Pauses.Count != other.Pauses.Count) return false;

            // Both lists are sorted by Symbol and then compared pair by pair with
            // ClauseParameterPause.Equals, so [(",",200),(".",500)] equals [(".",500),(",",200)];
            // a null list equals only another null list, never an empty one.
            return Pauses.OrderBy(p => p.Symbol)
                        .SequenceEqual(other.Pauses.OrderBy(p => p.Symbol));
        }
    }
}
