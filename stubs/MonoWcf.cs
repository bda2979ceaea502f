// Stand-in: fills what IIS and .NET Framework's WCF give the service and Mono's WCF lacks.
// - WebOperationContext.CreateTextResponse: Mono has no such method. On Windows the framework's instance
//   method wins and this extension is never called.
// - HttpContext.Current: Mono's WCF runs the operation off the ASP.NET request thread, where it is null;
//   HttpContextFillBehavior (registered in Web.config on the webHttp endpoint behaviour) sets it from the
//   incoming request for the length of the call.
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Web;

namespace System.ServiceModel.Web
{
    public static class MonoWebOperationContextExtensions
    {
        // Mono's WebMessageEncoder writes a raw body only for its own internal RawMessage.
        public static Message CreateTextResponse(this WebOperationContext context, string text, string contentType, Encoding encoding)
        {
            Type rawMessage = typeof(WebOperationContext).Assembly.GetType("System.ServiceModel.Dispatcher.WebMessageFormatter+RawMessage", true);
            var message = (Message)Activator.CreateInstance(rawMessage, new MemoryStream(encoding.GetBytes(text)));
            message.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Raw));
            var http = new HttpResponseMessageProperty();
            http.Headers[HttpResponseHeader.ContentType] = contentType;
            message.Properties.Add(HttpResponseMessageProperty.Name, http);
            return message;
        }
    }
}

namespace UpDet
{
    public class HttpContextFillElement : BehaviorExtensionElement
    {
        public override Type BehaviorType => typeof(HttpContextFillBehavior);

        protected override object CreateBehavior() => new HttpContextFillBehavior();
    }

    public class HttpContextFillBehavior : IEndpointBehavior, ICallContextInitializer
    {
        public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
        {
            if (HttpContext.Current != null)
            {
                return false;
            }
            Uri uri = message.Headers.To ?? message.Properties.Via;
            HttpContext.Current = new HttpContext(new HttpRequest("", uri.ToString(), uri.Query.TrimStart('?')), new HttpResponse(TextWriter.Null));
            return true;
        }

        public void AfterInvoke(object correlationState)
        {
            if ((bool)correlationState)
            {
                HttpContext.Current = null;
            }
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
            {
                operation.CallContextInitializers.Add(this);
            }
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }

        public void Validate(ServiceEndpoint endpoint) { }
    }
}
