/*
 * Log severities ordered from Debug at 0 to Error at 3.
 */
namespace MelraVik.Play.Interfaces
{
    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Warn = 2,
        Error = 3
    }
}
