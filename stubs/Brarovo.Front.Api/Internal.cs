// Stand-in for the host's API (Brarovo.Front.Api): the POS front program is not here; these are the stand-in's in-memory workings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    /// <summary>
    /// In-memory services that answer a plug-in from the data and registry held by FrontHost; logs
    /// and cashier warnings go to the console. Broadcast keeps a copy-on-write observer list:
    /// Subscribe and Dispose swap in a new list under the lock, and Publish walks the list it read,
    /// outside the lock, so an observer added during a publish gets only later values. The
    /// operation registry keys handlers by module, service and name and remembers keys removed
    /// since registration, so a call to one fails with OperationRemoved rather than
    /// OperationNotRegistered. An operation the plug-in registers is listed under
    /// FrontHost.PluginModuleId and sees FrontHost.Terminal as caller; disposing it unregisters
    /// only while that same handler still holds the key. CallExternalOperation ignores terminal and
    /// binder, runs the handler on the caller's thread when no timeout is given, and otherwise runs
    /// it as a task and throws NetworkProblem if the timeout passes first.
    /// </summary>
    internal sealed class ConsoleLog : ILog
    {
        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        private static void Write(string level, string message)
        {
            Console.Out.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
        }
    }

    internal sealed class IntegrationService : IIntegrationService
    {
        public string GetConfigsDirectoryPath() => FrontHost.ConfigsDirectoryPath;
    }

    internal sealed class ConsoleCashierMessages : ICashierMessages
    {
        public void ShowWarning(string message)
        {
            Console.Out.WriteLine($"[CASHIER WARNING] {message}");
        }
    }

    /// <summary>
    /// Calls the given action once, on the first Dispose.
    /// </summary>
    internal sealed class DisposeAction : IDisposable
    {
        private Action _action;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            System.Threading.Interlocked.Exchange(ref _action, null)?.Invoke();
        }
    }

    /// <summary>
    /// Hands each published value to every observer subscribed at that moment, on the
    /// publisher's thread.
    /// </summary>
    internal sealed class Broadcast<T> : IObservable<T>
    {
        private readonly object _sync = new object();
        private List<IObserver<T>> _observers = new List<IObserver<T>>();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            if (observer == null) throw new ArgumentNullException(nameof(observer));
            lock (_sync)
            {
                _observers = new List<IObserver<T>>(_observers) { observer };
            }
            return new DisposeAction(() =>
            {
                lock (_sync)
                {
                    var observers = new List<IObserver<T>>(_observers);
                    observers.Remove(observer);
                    _observers = observers;
                }
            });
        }

        public void Publish(T value)
        {
            List<IObserver<T>> observers;
            lock (_sync)
            {
                observers = _observers;
            }
            foreach (var observer in observers)
            {
                observer.OnNext(value);
            }
        }
    }

    internal sealed class NotificationService : INotificationService
    {
        public readonly Broadcast<EntityChangedEventArgs<IOrder>> Orders = new Broadcast<EntityChangedEventArgs<IOrder>>();
        public readonly Broadcast<EntityChangedEventArgs<IKitchenOrder>> KitchenOrders = new Broadcast<EntityChangedEventArgs<IKitchenOrder>>();
        public readonly Broadcast<EntityChangedEventArgs<IReserve>> Reserves = new Broadcast<EntityChangedEventArgs<IReserve>>();
        public readonly Broadcast<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrders = new Broadcast<EntityChangedEventArgs<IDeliveryOrder>>();
        public readonly Broadcast<ExternalOperationChangedEventArgs> ExternalOperations = new Broadcast<ExternalOperationChangedEventArgs>();

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => Orders;

        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => KitchenOrders;

        public IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged => Reserves;

        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => DeliveryOrders;

        public IObservable<ExternalOperationChangedEventArgs> ExternalOperationChanged => ExternalOperations;
    }

    /// <summary>
    /// Registered external operations keyed by module id, service name and operation name
    /// (compared ordinally). Keys removed since their registration are remembered, so a call to
    /// them fails with OperationRemoved instead of OperationNotRegistered.
    /// </summary>
    internal sealed class ExternalOperationRegistry
    {
        private readonly object _sync = new object();
        private readonly List<((int ModuleId, string ServiceName, string OperationName) Key, Func<object, object> Handler)> _operations =
            new List<((int, string, string), Func<object, object>)>();
        private readonly HashSet<(int, string, string)> _removed = new HashSet<(int, string, string)>();
        private readonly Broadcast<ExternalOperationChangedEventArgs> _changes;

        public ExternalOperationRegistry(Broadcast<ExternalOperationChangedEventArgs> changes)
        {
            _changes = changes;
        }

        public IReadOnlyList<(int PluginModuleId, string ServiceName, string OperationName)> List()
        {
            lock (_sync)
            {
                return _operations.Select(operation => operation.Key).ToList();
            }
        }

        public void Register(int moduleId, string serviceName, string operationName, Func<object, object> handler)
        {
            var key = (moduleId, serviceName, operationName);
            lock (_sync)
            {
                _operations.RemoveAll(operation => operation.Key == key);
                _operations.Add((key, handler));
                _removed.Remove(key);
            }
            _changes.Publish(new ExternalOperationChangedEventArgs(moduleId, serviceName, operationName, true));
        }

        /// <summary>
        /// Removes the operation only while it is still registered with this handler.
        /// </summary>
        public void Unregister(int moduleId, string serviceName, string operationName, Func<object, object> handler)
        {
            var key = (moduleId, serviceName, operationName);
            lock (_sync)
            {
                if (_operations.RemoveAll(operation => operation.Key == key && operation.Handler == handler) == 0)
                {
                    return;
                }
                _removed.Add(key);
            }
            _changes.Publish(new ExternalOperationChangedEventArgs(moduleId, serviceName, operationName, false));
        }

        public void UnregisterModule(int moduleId)
        {
            List<(int ModuleId, string ServiceName, string OperationName)> removed;
            lock (_sync)
            {
                removed = _operations.Where(operation => operation.Key.ModuleId == moduleId).Select(operation => operation.Key).ToList();
                _operations.RemoveAll(operation => operation.Key.ModuleId == moduleId);
                _removed.UnionWith(removed);
            }
            foreach (var key in removed)
            {
                _changes.Publish(new ExternalOperationChangedEventArgs(key.ModuleId, key.ServiceName, key.OperationName, false));
            }
        }

        public Func<object, object> GetHandler(int moduleId, string serviceName, string operationName)
        {
            var key = (moduleId, serviceName, operationName);
            lock (_sync)
            {
                var found = _operations.FirstOrDefault(operation => operation.Key == key);
                if (found.Handler != null)
                {
                    return found.Handler;
                }
                if (_removed.Contains(key))
                {
                    throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.OperationRemoved,
                        $"Operation {serviceName}.{operationName} of module {moduleId} was removed");
                }
            }
            throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.OperationNotRegistered,
                $"Operation {serviceName}.{operationName} of module {moduleId} is not registered");
        }

        public void Clear()
        {
            lock (_sync)
            {
                _operations.Clear();
                _removed.Clear();
            }
        }
    }

    /// <summary>
    /// Answers from the data held by FrontHost.
    /// </summary>
    internal sealed class OperationService : IOperationService
    {
        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId);

        public IOrder TryGetOrderById(Guid orderId)
        {
            return FrontHost.Orders.Find(orderId) ?? FrontHost.DeliveryOrders.Find(orderId);
        }

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = false)
        {
            var orders = FrontHost.Orders.All.AsEnumerable();
            if (includeDeliveryOrders)
            {
                orders = orders.Concat(FrontHost.DeliveryOrders.All);
            }
            return orders.Where(order => includeDeleted || order.Status != OrderStatus.Deleted).ToList();
        }

        public IKitchenOrder TryGetKitchenOrderById(Guid kitchenOrderId) => FrontHost.KitchenOrders.Find(kitchenOrderId);

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeDeleted = false)
        {
            return FrontHost.KitchenOrders.All
                .Where(order => includeDeleted || order.ProcessingStatus != KitchenOrderProcessingStatus.Deleted)
                .ToList();
        }

        public IDeliveryOrder GetDeliveryOrderById(Guid deliveryOrderId) => TryGetDeliveryOrderById(deliveryOrderId);

        public IDeliveryOrder TryGetDeliveryOrderById(Guid deliveryOrderId) => FrontHost.DeliveryOrders.Find(deliveryOrderId);

        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted = false)
        {
            return FrontHost.DeliveryOrders.All
                .Where(order => includeDeleted
                    || (order.Status != OrderStatus.Deleted && order.DeliveryStatus != DeliveryStatus.Deleted))
                .ToList();
        }

        public IReserve GetReserveById(Guid reserveId) => TryGetReserveById(reserveId);

        public IReserve TryGetReserveById(Guid reserveId) => FrontHost.Reserves.Find(reserveId);

        public IClient TryGetClientById(Guid clientId) => FrontHost.Clients.Find(clientId);

        public IRestaurant GetHostRestaurant() => FrontHost.Restaurant;

        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => FrontHost.RestaurantSections.ToList();

        public ITerminalsGroup GetHostTerminalsGroup() => FrontHost.TerminalsGroup;

        public IReadOnlyList<(int PluginModuleId, string ServiceName, string OperationName)> GetExternalOperations()
        {
            return FrontHost.ExternalOperations.List();
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(
            int pluginModuleId,
            string serviceName,
            string operationName,
            TRequest request,
            ITerminal terminal = null,
            SerializationBinder binder = null,
            TimeSpan? timeout = null)
        {
            var handler = FrontHost.ExternalOperations.GetHandler(pluginModuleId, serviceName, operationName);
            if (timeout == null)
            {
                return (TResponse)handler(request);
            }

            var call = Task.Run(() => handler(request));
            if (Task.WhenAny(call, Task.Delay(timeout.Value)).GetAwaiter().GetResult() != call)
            {
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.NetworkProblem,
                    $"Operation {serviceName}.{operationName} of module {pluginModuleId} did not answer within {timeout.Value}");
            }
            return (TResponse)call.GetAwaiter().GetResult();
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(
            string serviceName,
            string operationName,
            Func<(TRequest Request, ITerminal CallerTerminal), TResponse> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            var moduleId = FrontHost.PluginModuleId;
            Func<object, object> call = request => handler(((TRequest)request, FrontHost.Terminal));
            FrontHost.ExternalOperations.Register(moduleId, serviceName, operationName, call);
            return new DisposeAction(() => FrontHost.ExternalOperations.Unregister(moduleId, serviceName, operationName, call));
        }
    }
}
