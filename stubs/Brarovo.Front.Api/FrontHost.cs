// Stand-in for the host's API (Brarovo.Front.Api): the POS front program is not here; this is how a host program drives the stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;

namespace Brarovo.Front.Api
{
    /// <summary>
    /// The host program's side of the stand-in: it fills the data that PluginContext.Operations
    /// answers from, raises the change notifications and registers the modules whose external
    /// operations a plug-in calls.
    /// </summary>
    public static class FrontHost
    {
        internal static readonly NotificationService NotificationHub = new NotificationService();
        internal static readonly ExternalOperationRegistry ExternalOperations = new ExternalOperationRegistry(NotificationHub.ExternalOperations);

        /// <summary>
        /// Orders; Add, Update and Remove raise Notifications.OrderChanged.
        /// </summary>
        public static HostEntities<IOrder> Orders { get; } = new HostEntities<IOrder>(order => order.Id, NotificationHub.Orders);

        /// <summary>
        /// Kitchen orders; Add, Update and Remove raise Notifications.KitchenOrderChanged.
        /// </summary>
        public static HostEntities<IKitchenOrder> KitchenOrders { get; } = new HostEntities<IKitchenOrder>(order => order.Id, NotificationHub.KitchenOrders);

        /// <summary>
        /// Reserves and banquets; Add, Update and Remove raise Notifications.ReserveChanged.
        /// </summary>
        public static HostEntities<IReserve> Reserves { get; } = new HostEntities<IReserve>(reserve => reserve.Id, NotificationHub.Reserves);

        /// <summary>
        /// Delivery orders; Add, Update and Remove raise Notifications.DeliveryOrderChanged.
        /// </summary>
        public static HostEntities<IDeliveryOrder> DeliveryOrders { get; } = new HostEntities<IDeliveryOrder>(order => order.Id, NotificationHub.DeliveryOrders);

        /// <summary>
        /// Guests; no notification is raised for them.
        /// </summary>
        public static HostEntities<IClient> Clients { get; } = new HostEntities<IClient>(client => client.Id, null);

        /// <summary>
        /// What IIntegrationService.GetConfigsDirectoryPath returns.
        /// </summary>
        public static string ConfigsDirectoryPath { get; set; } = AppContext.BaseDirectory;

        public static Restaurant Restaurant { get; set; } = new Restaurant();

        public static IReadOnlyList<IRestaurantSection> RestaurantSections { get; set; } = new List<IRestaurantSection>();

        /// <summary>
        /// This front's terminal; it is the calling terminal of the plug-in's own operations.
        /// </summary>
        public static ITerminal Terminal { get; set; } = new Terminal();

        /// <summary>
        /// Terminals group of this front; by default this terminal is its main terminal.
        /// </summary>
        public static ITerminalsGroup TerminalsGroup { get; set; } = new TerminalsGroup { MainTerminal = Terminal };

        /// <summary>
        /// Module id under which operations registered by the plug-in itself are listed.
        /// </summary>
        public static int PluginModuleId { get; set; } = 1;

        /// <summary>
        /// Registers every operation of the module and raises Notifications.ExternalOperationChanged
        /// (Registered true) for each. An operation already registered under the same module,
        /// service and name is replaced.
        /// </summary>
        public static void RegisterModule(ExternalModule module)
        {
            if (module == null) throw new ArgumentNullException(nameof(module));
            foreach (var operationName in module.OperationNames)
            {
                var name = operationName;
                ExternalOperations.Register(module.PluginModuleId, module.ServiceName, name, request => module.Handler(name, request));
            }
        }

        /// <summary>
        /// Removes every operation of the module and raises Notifications.ExternalOperationChanged
        /// (Registered false) for each. Calling them afterwards fails with OperationRemoved.
        /// </summary>
        public static void UnregisterModule(int pluginModuleId)
        {
            ExternalOperations.UnregisterModule(pluginModuleId);
        }

        /// <summary>
        /// Forgets all data and modules and restores the defaults, without raising notifications.
        /// Subscriptions stay.
        /// </summary>
        public static void Reset()
        {
            Orders.Clear();
            KitchenOrders.Clear();
            Reserves.Clear();
            DeliveryOrders.Clear();
            Clients.Clear();
            ExternalOperations.Clear();
            ConfigsDirectoryPath = AppContext.BaseDirectory;
            Restaurant = new Restaurant();
            RestaurantSections = new List<IRestaurantSection>();
            Terminal = new Terminal();
            TerminalsGroup = new TerminalsGroup { MainTerminal = Terminal };
            PluginModuleId = 1;
        }
    }

    /// <summary>
    /// Entities of one kind held by the front, in the order they were added. The host program
    /// changes an entity by setting its properties and passing it to Update.
    /// </summary>
    public sealed class HostEntities<T> where T : class
    {
        private readonly object _sync = new object();
        private readonly List<T> _items = new List<T>();
        private readonly Func<T, Guid> _idOf;
        private readonly Broadcast<EntityChangedEventArgs<T>> _changes;

        internal HostEntities(Func<T, Guid> idOf, Broadcast<EntityChangedEventArgs<T>> changes)
        {
            _idOf = idOf;
            _changes = changes;
        }

        /// <summary>
        /// Snapshot of the entities held now.
        /// </summary>
        public IReadOnlyList<T> All
        {
            get
            {
                lock (_sync)
                {
                    return _items.ToList();
                }
            }
        }

        /// <summary>
        /// Stores the entity (replacing one with the same id) and raises Create.
        /// </summary>
        public void Add(T entity)
        {
            Store(entity);
            _changes?.Publish(new EntityChangedEventArgs<T>(entity, EntityEventType.Create));
        }

        /// <summary>
        /// Stores the entity (replacing one with the same id) and raises Update.
        /// </summary>
        public void Update(T entity)
        {
            Store(entity);
            _changes?.Publish(new EntityChangedEventArgs<T>(entity, EntityEventType.Update));
        }

        /// <summary>
        /// Removes the entity and raises Remove with it; false, with nothing raised, when there is
        /// no entity with this id.
        /// </summary>
        public bool Remove(Guid id)
        {
            T removed;
            lock (_sync)
            {
                var index = _items.FindIndex(item => _idOf(item) == id);
                if (index < 0)
                {
                    return false;
                }
                removed = _items[index];
                _items.RemoveAt(index);
            }
            _changes?.Publish(new EntityChangedEventArgs<T>(removed, EntityEventType.Remove));
            return true;
        }

        /// <summary>
        /// The entity with this id, or null.
        /// </summary>
        public T Find(Guid id)
        {
            lock (_sync)
            {
                return _items.FirstOrDefault(item => _idOf(item) == id);
            }
        }

        internal void Clear()
        {
            lock (_sync)
            {
                _items.Clear();
            }
        }

        private void Store(T entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            var id = _idOf(entity);
            lock (_sync)
            {
                var index = _items.FindIndex(item => _idOf(item) == id);
                if (index < 0)
                {
                    _items.Add(entity);
                }
                else
                {
                    _items[index] = entity;
                }
            }
        }
    }

    /// <summary>
    /// A plug-in module of the front that offers external operations of one service. The handler
    /// gets the operation name and the request and returns the answer; an exception it throws
    /// (e.g. an ExternalOperationCallingException) reaches the caller as it is.
    /// </summary>
    public sealed class ExternalModule
    {
        public ExternalModule(int pluginModuleId, string serviceName, IEnumerable<string> operationNames, Func<string, object, object> handler)
        {
            PluginModuleId = pluginModuleId;
            ServiceName = serviceName ?? throw new ArgumentNullException(nameof(serviceName));
            OperationNames = (operationNames ?? throw new ArgumentNullException(nameof(operationNames))).ToList();
            Handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public int PluginModuleId { get; }

        public string ServiceName { get; }

        public IReadOnlyList<string> OperationNames { get; }

        public Func<string, object, object> Handler { get; }
    }
}
