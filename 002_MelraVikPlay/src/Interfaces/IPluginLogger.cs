/*
 * Logger contract with four levels and a minimum level; Error has an overload that also carries an
 * exception.
 */
using System;

namespace MelraVik.Play.Interfaces
{
    /// <summary>
    /// Минимальный контракт логгера.
    /// </summary>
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
