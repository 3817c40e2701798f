/*
 * Disposable store that is initialized, then saves and loads terminal settings.
 */
using MelraVik.Common.Models;
using System;

namespace MelraVik.Play.Infrastructure
{
    public interface IDataContext :IDisposable
    {
        void Initialize();

        void SaveSettings(TerminalSetting settings);

        TerminalSetting GetSettings();
    }
}
