/*
 * Forwards IPluginLogger calls to the host's PluginContext.Log, dropping each message whose level
 * is below the configured minimum according to the LogLevel comparison.
 */
using System;

using MelraVik.Play.Interfaces;

using Brarovo.Front.Api;

namespace MelraVik.Play.Infrastructure.Logger
{
    public sealed class PluginLogger : IPluginLogger
    {
        private readonly LogLevel _minimumLevel;

        /// <summary>
        /// Defaults to Info, so Debug messages are dropped unless a lower minimum is passed.
        /// </summary>
        public PluginLogger(LogLevel minimumLevel = LogLevel.Info)
        {
            _minimumLevel = minimumLevel;
        }

        public LogLevel MinimumLevel => _minimumLevel;

        public void Debug(string message)
        {
            // Debug output goes through the host's Info channel, marked with a "[DEBUG]" prefix.
            if (_minimumLevel <= LogLevel.Debug)
                PluginContext.Log.Info("[DEBUG] " + message);
        }

        public void Info(string message)
        {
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
            // Passes the exception along with the message.
            if (_minimumLevel <= LogLevel.Error)
                PluginContext.Log.Error(message, exc);
        }
    }
}
