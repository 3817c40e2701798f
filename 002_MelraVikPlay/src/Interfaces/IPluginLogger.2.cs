/*
 * Defines four log levels in rising severity, Debug 0 to Error 3, and a logger with a method per
 * level that exposes its minimum level.
 */
using System;

namespace MelraVik.Play.Interfaces
{
    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Warn = 2,
        Error = 3
    }

    public interface IPluginLogger
    {
        LogLevel MinimumLevel { get; }
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exc);
    }
}
