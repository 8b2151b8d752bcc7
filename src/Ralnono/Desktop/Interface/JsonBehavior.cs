/*
 * Message-contract operations get a Formatter that reads the request body straight into the
 * contract type and writes the result as JSON, while other operations keep the stock formatters.
 * ApplyDispatchBehavior lets the base class build the dispatcher, which calls the two formatter
 * overrides once per operation, and then adds the inspector. On each outgoing reply the inspector
 * finds or creates the HTTP response property and sets the origin header on it.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Ralnono.Desktop.Interface
{
    /// <summary>
    /// Mono's WebHttpBehavior refuses message contracts with a bare body, so this one reads and
    /// writes the message-contract object itself with DataContractJsonSerializer. Operations whose
    /// parameter is no message contract keep the stock formatter. Every reply, a fault too,
    /// allows pages of any origin to read it.
    /// </summary>
    class JsonBehavior : WebHttpBehavior
    {
        public const string AllowOrigin = "Access-Control-Allow-Origin";

        /// <summary>
        /// Only the binding is checked; leaving out the base validation is what lets the
        /// message-contract operations reach the formatters below.
        /// </summary>
        public override void Validate(ServiceEndpoint endpoint)
        {
            ValidateBinding(endpoint);
        }

        public override void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            base.ApplyDispatchBehavior(endpoint, endpointDispatcher);
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new AllowOriginInspector());
        }

        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
        {
            // Messages[0] is the request; its MessageType is set only when the parameter is a
            // message-contract class such as SetFacilityCodeRequest, and null leaves the operation
            // to the stock formatter.
            Type type = operation.Messages[0].MessageType;
            return type == null ? base.GetRequestDispatchFormatter(operation, endpoint) : new Formatter(type);
        }

        protected override IDispatchMessageFormatter GetReplyDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
        {
            // Messages[1] is the reply and is missing on a one-way operation, hence the count
            // check; a void operation like GetOptions has no contract type there and keeps the
            // stock formatter.
            Type type = operation.Messages.Count > 1 ? operation.Messages[1].MessageType : null;
            return type == null ? base.GetReplyDispatchFormatter(operation, endpoint) : new Formatter(type);
        }

        class Formatter : IDispatchMessageFormatter
        {
            readonly DataContractJsonSerializer serializer;

            public Formatter(Type type)
            {
                serializer = new DataContractJsonSerializer(type);
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // A message-contract operation has one parameter, so slot 0 takes the whole
                // deserialized contract object.
                parameters[0] = serializer.ReadObject(message.GetReaderAtBodyContents());
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                Message reply = Message.CreateMessage(messageVersion, null, result, serializer);
                // Tells the web encoder to write the body as JSON; the Content-Type header goes on
                // a new HTTP property, which the inspector later finds and adds to.
                reply.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
                var http = new HttpResponseMessageProperty();
                http.Headers[HttpResponseHeader.ContentType] = "application/json";
                reply.Properties.Add(HttpResponseMessageProperty.Name, http);
                return reply;
            }
        }

        class AllowOriginInspector : IDispatchMessageInspector
        {
            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                object http;
                // Replies built by Formatter already carry the property, but faults and
                // stock-formatter replies may not, so one is added before the header is set.
                if (!reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out http))
                {
                    reply.Properties.Add(HttpResponseMessageProperty.Name, http = new HttpResponseMessageProperty());
                }
                ((HttpResponseMessageProperty)http).Headers[AllowOrigin] = "*";
            }
        }
    }
} // namespace Ralnono.Desktop.Interface
