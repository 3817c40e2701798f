// Stand-in for the host's API (Brarovo.Front.Api.Exceptions): the POS front program is not here.
using System;

namespace Brarovo.Front.Api.Exceptions
{
    public enum ExternalOperationCallingExceptionReason
    {
        /// <summary>No module has registered the operation.</summary>
        OperationNotRegistered,
        /// <summary>The operation was registered, but its module has removed it since.</summary>
        OperationRemoved,
        NetworkProblem,
        PluginNotFound,
        TerminalNotFound
    }

    /// <summary>
    /// Thrown by IOperationService.CallExternalOperation when the operation can not be called.
    /// </summary>
    public class ExternalOperationCallingException : Exception
    {
        public ExternalOperationCallingException(ExternalOperationCallingExceptionReason reason, string message)
            : base(message)
        {
            Reason = reason;
        }

        public ExternalOperationCallingExceptionReason Reason { get; }
    }
}
