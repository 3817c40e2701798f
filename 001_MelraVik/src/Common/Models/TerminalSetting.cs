using System;

namespace MelraVik.Common.Models
{
    /// <summary>
    /// Data stays untyped, so every consumer has to parse it itself.
    /// </summary>
    public class TerminalSetting
    {
        public Guid Id { get; set; } //идентификатор терминала
        public long Revision { get; set; } //ревизия версии
        public object Data { get; set; }//json настроек
    }
}
