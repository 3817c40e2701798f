/*
 * Pairs a piece of text with an integer pause value.
 */
namespace MelraVik.Play.Models
{
    public class Clause
    {
        public string Text { get; set; }
        public int Pause { get; set; }
    }
}
