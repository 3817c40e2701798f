// Stand-in for the host's API (Brarovo.Front.Api.CloudApi.Client): the POS front program is not here.
using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.CloudApi.Client
{
    /// <summary>
    /// Log that the cloud client writes to; a plug-in supplies it.
    /// </summary>
    public interface ICloudApiClientLog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exception);
    }

    /// <summary>
    /// External operations as the cloud client calls and registers them; a plug-in supplies it.
    /// </summary>
    public interface ICloudApiExternalOperations
    {
        TResponse CallExternalOperation<TRequest, TResponse>(
            int pluginModuleId,
            string serviceName,
            string operationName,
            TRequest request,
            SerializationBinder binder = null);

        /// <summary>
        /// Disposing the result removes the operation.
        /// </summary>
        IDisposable RegisterExternalOperation<TRequest, TResponse>(
            string serviceName,
            string operationName,
            Func<TRequest, TResponse> handler);
    }

    public enum ExternalOperationCallingExceptionReason
    {
        PluginNotFound,
        TerminalNotFound,
        UnknownPlugin
    }

    /// <summary>
    /// The cloud client's failure of an external operation call.
    /// </summary>
    public class ExternalOperationCallingException : Exception
    {
        public ExternalOperationCallingException(ExternalOperationCallingExceptionReason reason, string message, Exception innerException = null)
            : base(message, innerException)
        {
            Reason = reason;
        }

        public ExternalOperationCallingExceptionReason Reason { get; }
    }
}
