/*
 * Guards a service operation with the host's ServiceAuthorizationManager. ApplyDispatchBehavior
 * saves the operation's own invoker and return type, then installs this object as the invoker, so
 * every call to the operation enters Invoke. Invoke asks the manager about the current
 * OperationContext and hands the call to the saved invoker only when access is granted. On refusal
 * it sets 401 and returns an empty value that fits the return type. Only the synchronous path is
 * supported; the Begin/End methods throw.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Xml.Linq;

namespace SIDEXIS_iX_Server
{
    /// <summary>
    /// Runs an operation only when the host's ServiceAuthorizationManager grants access to the
    /// request; otherwise the client gets 401 (Mono's WCF does not call the manager itself).
    /// </summary>
    public class AuthorizationBehavior : IOperationBehavior, IOperationInvoker
    {
        private readonly ServiceAuthorizationManager _manager;
        /// <summary>
        /// Set by ApplyDispatchBehavior. One instance serves one operation, because a second call
        /// would overwrite the saved invoker and return type.
        /// </summary>
        private IOperationInvoker _invoker;
        private Type _returnType;

        public AuthorizationBehavior(ServiceAuthorizationManager manager)
        {
            _manager = manager;
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            _invoker = dispatchOperation.Invoker;
            // SyncMethod is null for an operation declared only in the async pattern, so the
            // operation must have a synchronous method.
            _returnType = operationDescription.SyncMethod.ReturnType;
            dispatchOperation.Invoker = this;
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            if (!_manager.CheckAccess(OperationContext.Current))
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                // No out parameters are filled when access is refused.
                outputs = new object[0];
                // Mono cannot write a null XElement or Message reply, so these get an empty one.
                if (_returnType == typeof(Message))
                {
                    Message reply = Message.CreateMessage(MessageVersion.None, "*", new XElement("Unauthorized").CreateReader());
                    // The 401 is also set on the returned message, because a Message reply carries
                    // its own HTTP response property.
                    reply.Properties[HttpResponseMessageProperty.Name] = new HttpResponseMessageProperty { StatusCode = HttpStatusCode.Unauthorized };
                    return reply;
                }
                return _returnType == typeof(XElement) ? new XElement("Unauthorized") : null;
            }
            return _invoker.Invoke(instance, inputs, out outputs);
        }

        public object[] AllocateInputs() { return _invoker.AllocateInputs(); }

        public bool IsSynchronous { get { return _invoker.IsSynchronous; } }

        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) { throw new NotSupportedException(); }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) { throw new NotSupportedException(); }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) { }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) { }

        public void Validate(OperationDescription operationDescription) { }
    }
}
