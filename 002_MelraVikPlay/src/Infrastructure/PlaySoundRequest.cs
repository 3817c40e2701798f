namespace MelraVik.Play.Infrastructure
{
    /// <summary>
    /// Argument of the external PlaySound operation, sent as camelCase JSON. The order ids are null
    /// when no order context is given.
    /// </summary>
    public class PlaySoundRequest
    {
        public string SoundFilePath { get; set; }
        public string DisplayId { get; set; }
        public string Code { get; set; }
        public string OrderId { get; set; }
        public string KitchenOrderId { get; set; }
    }
}
