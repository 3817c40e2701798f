using System;

namespace Brarovo.Front.Api.MelraVik
{
    /// <summary>
    /// Describes one change to a record; IsRestored defaults to false unless set.
    /// </summary>
    public class EntityAction
    {
        public Guid Id { get; set; } // Идентификатор записи
        public ActionEventType EventType { get; set; } // Тип действия: Added, Updated, Deleted
        public bool IsRestored { get; set; } // Флаг для действий типа Updated: определяет, была ли запись восстановлена после удаления
    }
}
