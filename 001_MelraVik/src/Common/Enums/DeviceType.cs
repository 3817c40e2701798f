namespace MelraVik.Common.Enums
{
    /// <summary>
    /// Kind of a playback device, taken from the output device type of the terminal settings:
    /// "melravik" is WindowsPlayer, "arrivals" is Arrivals, "webkds" is WebKDS and
    /// "customer-screen" is LocalDisplay; any other type is Unknown. The default value is the
    /// local player.
    /// </summary>
    public enum DeviceType
    {
        WindowsPlayer,
        Arrivals,
        WebKDS,
        LocalDisplay,
        Unknown
    }
}
