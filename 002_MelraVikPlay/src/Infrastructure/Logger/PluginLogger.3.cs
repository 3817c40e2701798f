/*
 * Passes info and error messages, with an optional exception, to the shared PluginContext log.
 */
using Brarovo.Front.Api;

namespace MelraVik.Play.Infrastructure.Logger
{
    public sealed class PluginLogger
    {
        public void Info(string message) => PluginContext.Log.Info(message);
        public void Error(string message) => PluginContext.Log.Error(message);
        public void Error(string message, System.Exception exc) => PluginContext.Log.Error(message, exc);
    }
}
