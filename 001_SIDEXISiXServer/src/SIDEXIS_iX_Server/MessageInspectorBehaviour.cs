/*
 * Logs every request and reply through Reporter. As a service behaviour, ApplyDispatchBehavior
 * adds this one object as a message inspector to every endpoint of the host. The dispatcher then
 * calls AfterReceiveRequest on each incoming message and BeforeSendReply on each outgoing one.
 * Trace must buffer a message to read it, which is why both hooks take the message by ref.
 */
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using Common.NET;

namespace SIDEXIS_iX_Server
{
    /// <summary>
    /// Field level tracing: every request and reply of the service is written to the log.
    /// </summary>
    public class MessageInspectorBehaviour : IServiceBehavior, IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            Reporter.getInstance().Diagnose("Request " + request.Headers.To + ": " + Trace(ref request));
            // No correlation state is needed, so BeforeSendReply receives null.
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            // The reply is null for one-way operations.
            if (reply != null)
                Reporter.getInstance().Diagnose("Reply: " + Trace(ref reply));
        }

        private static string Trace(ref Message message)
        {
            // A raw body (Stream parameter or reply) is no XML: it is left unread.
            if (message.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out object format) && ((WebBodyFormatMessageProperty)format).Format == WebContentFormat.Raw)
                return "raw data";
            // A Message can be read only once. The buffered copy hands a fresh message back to the
            // pipeline through ref, and a second copy is turned into text. int.MaxValue sets no
            // size limit on the buffer.
            MessageBuffer buffer = message.CreateBufferedCopy(int.MaxValue);
            message = buffer.CreateMessage();
            return buffer.CreateMessage().ToString();
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                    endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
