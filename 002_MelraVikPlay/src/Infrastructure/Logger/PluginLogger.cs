/*
 * Forwards plugin log calls to PluginContext.Log and drops any entry below the minimum level
 * chosen at construction, which defaults to Info.
 */
using System;
using MelraVik.Play.Interfaces;
using Brarovo.Front.Api;

namespace MelraVik.Play.Infrastructure.Logger
{
    /// <summary>
    /// Writes log entries to <see cref="PluginContext.Log"/> provided by iiko Front.
    /// </summary>
    public sealed class PluginLogger : IPluginLogger
    {
        private readonly LogLevel _minimumLevel;

        public PluginLogger(LogLevel minimumLevel = LogLevel.Info)
        {
            _minimumLevel = minimumLevel;
        }

        public LogLevel MinimumLevel => _minimumLevel;

        public void Debug(string message)
        {
            // Debug entries are written through Log.Info with a "[DEBUG]" prefix, and only when
            // the minimum level is Debug.
            if (_minimumLevel <= LogLevel.Debug)
                PluginContext.Log.Info($"[DEBUG] {message}");
        }

        public void Info(string message)
        {
            // The filters compare enum values, so they rely on LogLevel being ordered from Debug
            // up to Error.
            if (_minimumLevel <= LogLevel.Info)
                PluginContext.Log.Info(message);
        }

        public void Warn(string message)
        {
            if (_minimumLevel <= LogLevel.Warn)
                PluginContext.Log.Warn(message);
        }

        public void Error(string message)
        {
            if (_minimumLevel <= LogLevel.Error)
                PluginContext.Log.Error(message);
        }

        public void Error(string message, Exception exc)
        {
            if (_minimumLevel <= LogLevel.Error)
                PluginContext.Log.Error(message, exc);
        }
    }
}
