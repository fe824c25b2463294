// Stands in for Microsoft.Owin's request context and Web API's GetOwinContext (Microsoft.AspNet.WebApi.Owin):
// WebApp puts one on each request it hands to Web API, holding the caller's address.
using Microsoft.Owin;

namespace Microsoft.Owin
{
    public class OwinContext
    {
        public OwinRequest Request { get; } = new OwinRequest();
    }

    public class OwinRequest
    {
        public string RemoteIpAddress { get; set; }
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        internal const string OwinContextKey = "MS_OwinContext";

        public static OwinContext GetOwinContext(this HttpRequestMessage request)
        {
            return request.Properties.TryGetValue(OwinContextKey, out var context) ? context as OwinContext : null;
        }
    }
}
