/*
 * Holds a text fragment tagged with a ClauseNodeType value.
 */
using MelraVik.Common.Enums;

namespace MelraVik.Play.Models
{
    public class ClauseNode
    {
        public string Text { get; set; }

        public ClauseNodeType Type { get; set; }
    }
}
