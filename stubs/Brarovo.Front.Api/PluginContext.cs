// Stand-in for the host's API (Brarovo.Front.Api): the POS front program is not here.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    /// <summary>
    /// What the front gives a plug-in: its log, its folders, the operations on the front's data,
    /// the change notifications and the cashier's screen. The data behind it is filled by the
    /// host program through <see cref="FrontHost"/>.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; } = new ConsoleLog();

        public static IIntegrationService Integration { get; } = new IntegrationService();

        public static IOperationService Operations { get; } = new OperationService();

        public static INotificationService Notifications => FrontHost.NotificationHub;

        public static ICashierMessages CashierMessages { get; } = new ConsoleCashierMessages();
    }

    /// <summary>
    /// The front's log; the stand-in writes each entry as one line to the console.
    /// </summary>
    public interface ILog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        /// <summary>
        /// Folder where plug-ins keep their configuration files.
        /// </summary>
        string GetConfigsDirectoryPath();
    }

    /// <summary>
    /// Change notifications of the front's data. Observers are called on the thread that made the
    /// change.
    /// </summary>
    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }

        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }

        IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged { get; }

        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }

        IObservable<ExternalOperationChangedEventArgs> ExternalOperationChanged { get; }
    }

    /// <summary>
    /// Reads the front's data and calls external operations of other plug-in modules. Lookups by
    /// id return null when there is no such entity.
    /// </summary>
    public interface IOperationService
    {
        /// <summary>
        /// Finds an order; a delivery order is an order too and is found by its id.
        /// </summary>
        IOrder GetOrderById(Guid orderId);

        IOrder TryGetOrderById(Guid orderId);

        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = false);

        IKitchenOrder TryGetKitchenOrderById(Guid kitchenOrderId);

        IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeDeleted = false);

        IDeliveryOrder GetDeliveryOrderById(Guid deliveryOrderId);

        IDeliveryOrder TryGetDeliveryOrderById(Guid deliveryOrderId);

        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted = false);

        IReserve GetReserveById(Guid reserveId);

        IReserve TryGetReserveById(Guid reserveId);

        IClient TryGetClientById(Guid clientId);

        IRestaurant GetHostRestaurant();

        IReadOnlyList<IRestaurantSection> GetRestaurantSections();

        ITerminalsGroup GetHostTerminalsGroup();

        /// <summary>
        /// Every operation registered at the moment, one entry per module, service and operation.
        /// </summary>
        IReadOnlyList<(int PluginModuleId, string ServiceName, string OperationName)> GetExternalOperations();

        /// <summary>
        /// Calls an operation of a plug-in module and returns its answer. Throws
        /// ExternalOperationCallingException when the operation is not registered
        /// (OperationNotRegistered), was removed (OperationRemoved) or does not answer within the
        /// timeout (NetworkProblem).
        /// </summary>
        /// <param name="terminal">Terminal to call on; null for this one. All modules of the
        /// stand-in run on this front, so it does not change where the call goes.</param>
        /// <param name="binder">Type binder for serialization; calls of the stand-in do not leave
        /// the process, so nothing is serialized.</param>
        /// <param name="timeout">How long to wait for the answer; null waits as long as it
        /// takes.</param>
        TResponse CallExternalOperation<TRequest, TResponse>(
            int pluginModuleId,
            string serviceName,
            string operationName,
            TRequest request,
            ITerminal terminal = null,
            SerializationBinder binder = null,
            TimeSpan? timeout = null);

        /// <summary>
        /// Registers an operation of this plug-in; the handler receives the request and the
        /// calling terminal. Disposing the result removes the operation.
        /// </summary>
        IDisposable RegisterExternalOperation<TRequest, TResponse>(
            string serviceName,
            string operationName,
            Func<(TRequest Request, ITerminal CallerTerminal), TResponse> handler);
    }
}
