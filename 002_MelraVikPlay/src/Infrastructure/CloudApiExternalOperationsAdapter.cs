/*
 * Lets the cloud client call and register external operations through the terminal's operation
 * service. A call picks its target terminal: null when the module, service and operation triple is
 * in the host's own external operations list, otherwise the main terminal of the host terminals
 * group. Terminal call failures are rethrown as the cloud client's exception type with a mapped
 * reason.
 */
using System;
using System.Runtime.Serialization;

using ICloudExalOperationException = Brarovo.Front.Api.CloudApi.Client.ExternalOperationCallingException;
using ICloudExalOperationExceptionReason = Brarovo.Front.Api.CloudApi.Client.ExternalOperationCallingExceptionReason;

using IBrarovoOperationService = Brarovo.Front.Api.IOperationService;

using IBrarovoExalOperationException = Brarovo.Front.Api.Exceptions.ExternalOperationCallingException;
using IBrarovoExalOperationExceptionReason = Brarovo.Front.Api.Exceptions.ExternalOperationCallingExceptionReason;

namespace MelraVik.Play.Infrastructure
{
    public sealed class CloudApiExternalOperationsAdapter : Brarovo.Front.Api.CloudApi.Client.ICloudApiExternalOperations
    {
        /// <summary>
        /// Invoked on every call, so the operation service is looked up each time rather than
        /// captured at construction.
        /// </summary>
        private readonly Func<IBrarovoOperationService> operations;

        public CloudApiExternalOperationsAdapter() : this(() => Brarovo.Front.Api.PluginContext.Operations) { }

        /// <summary>
        /// Takes the service lookup as a delegate; a null delegate is rejected here rather than on
        /// first use.
        /// </summary>
        internal CloudApiExternalOperationsAdapter(Func<IBrarovoOperationService> operations) 
        {
            this.operations = operations ?? throw new ArgumentNullException(nameof(operations));
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(
            int pluginModuleId,
            string serviceName,
            string operationName,
            TRequest request,
            SerializationBinder binder = null)
        {
            var brarovoOperationsService = operations();
            try
            {
                return brarovoOperationsService.CallExternalOperation<TRequest, TResponse>(
                    pluginModuleId, serviceName, operationName, request,
                    ResolveTargetTerminal(brarovoOperationsService, pluginModuleId, serviceName, operationName),
                    binder, null);
            } 
            catch (IBrarovoExalOperationException ex) 
            {
                // Keeps the original message and attaches the terminal exception as the inner
                // exception; only the reason is translated.
                throw new ICloudExalOperationException(MapReason(ex.Reason), ex.Message, ex);
            }
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(
            string serviceName,
            string operationName,
            Func<TRequest, TResponse> handler)
        {
            // The terminal hands the handler a tuple. Only Item1, the request, reaches the
            // caller's handler; any other items are dropped. The registration handle comes
            // straight from the terminal service.
            return operations().RegisterExternalOperation<TRequest, TResponse>(
                serviceName, operationName, tuple => handler(tuple.Item1));
        }

        private static Brarovo.Front.Api.Data.Organization.ITerminal ResolveTargetTerminal(
            IBrarovoOperationService service, int pluginModuleId, string serviceName, string operationName)
        {
            if (IsRegisteredOnHostTerminal(service, pluginModuleId, serviceName, operationName))
            {
                return null;
            }
            // A null host terminals group also yields null, the same target as the locally
            // registered case.
            return service.GetHostTerminalsGroup()?.MainTerminal;
        }

        private static bool IsRegisteredOnHostTerminal(
            IBrarovoOperationService service, int pluginModuleId, string serviceName, string operationName)
        {
            var operationsList = service.GetExternalOperations();
            // A null list counts as not registered, so the call goes to the host group's main
            // terminal.
            if (operationsList == null) return false;

            foreach (var op in operationsList)
            {
                // All three parts must match. Names compare ordinally, so a difference in case
                // counts as a mismatch.
                if (op.Item1 == pluginModuleId &&
                    string.Equals(op.Item2, serviceName, StringComparison.Ordinal) &&
                    string.Equals(op.Item3, operationName, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static ICloudExalOperationExceptionReason MapReason(IBrarovoExalOperationExceptionReason reason)
        {
            switch (reason)
            {
                case IBrarovoExalOperationExceptionReason.PluginNotFound:
                    return ICloudExalOperationExceptionReason.PluginNotFound;
                case IBrarovoExalOperationExceptionReason.TerminalNotFound:
                    return ICloudExalOperationExceptionReason.TerminalNotFound;
                // Any other reason becomes UnknownPlugin.
                default:
                    return ICloudExalOperationExceptionReason.UnknownPlugin;
            }
        }
    }
}
