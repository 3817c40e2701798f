// Stand-in for the host's API (Brarovo.Front.Api.Data.Common): the POS front program is not here.
using System;

namespace Brarovo.Front.Api.Data.Common
{
    /// <summary>
    /// What happened to an entity in a change notification.
    /// </summary>
    public enum EntityEventType
    {
        Create,
        Update,
        Remove
    }

    /// <summary>
    /// One change notification: the entity as it is after the change (as it was, for Remove) and
    /// the kind of change.
    /// </summary>
    public sealed class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }

        public EntityEventType EventType { get; }
    }

    /// <summary>
    /// An external operation of a plug-in module was registered (Registered true) or removed
    /// (Registered false).
    /// </summary>
    public sealed class ExternalOperationChangedEventArgs : EventArgs
    {
        public ExternalOperationChangedEventArgs(int pluginModuleId, string serviceName, string operationName, bool registered)
        {
            PluginModuleId = pluginModuleId;
            ServiceName = serviceName;
            OperationName = operationName;
            Registered = registered;
        }

        public int PluginModuleId { get; }

        public string ServiceName { get; }

        public string OperationName { get; }

        public bool Registered { get; }
    }
}
