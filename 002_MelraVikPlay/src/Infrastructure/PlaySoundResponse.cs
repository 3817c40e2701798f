namespace MelraVik.Play.Infrastructure
{
    /// <summary>
    /// Answer of the external PlaySound operation. Accepted means the sound was taken, not that it
    /// has played; a refusal carries an error code and message.
    /// </summary>
    public class PlaySoundResponse
    {
        public bool Accepted { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
