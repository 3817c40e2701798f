/*
 * Holds the outcome as three flags and a display count; any value left unset stays false or zero.
 */
namespace MelraVik.Play.Models
{
    public class ArrivalsPlayResult
    {
        public bool PlayedOnArrivals { get; set; }
        public bool FallbackToLocal { get; set; }
        public int PlayedDisplaysCount { get; set; }
        public bool ArrivalsNotRegistered { get; set; }
    }
}
