/*
 * Disposable store contract with an Initialize step plus saving and reading back a
 * TerminalSetting.
 */
using MelraVik.Common.Models;
using System;

namespace MelraVik.Play.Infrastructure
{
    public interface IDataContext : IDisposable
    {
        void Initialize();
        void SaveSettings(TerminalSetting settings);
        TerminalSetting GetSettings();
    }


}
