// Stands in for Microsoft.Owin.Hosting (Katana's self-host): WebApp.Start<T>(url) runs T.Configuration(IAppBuilder)
// and serves the url with HttpListener, handing every request to the Web API HttpServer given to UseWebApi.
using Owin;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            var startup = Activator.CreateInstance(typeof(TStartup));
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(startup, new object[] { app });
            var handler = app.Middleware.OfType<HttpMessageHandler>().LastOrDefault()
                ?? throw new InvalidOperationException("The startup class gave no Web API server (UseWebApi).");
            return new ListenerHost(url.EndsWith("/") ? url : url + "/", handler);
        }
    }

    internal sealed class ListenerHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HttpMessageInvoker invoker;

        public ListenerHost(string prefix, HttpMessageHandler handler)
        {
            invoker = new HttpMessageInvoker(handler, false);
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Accept);
        }

        private async Task Accept()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                if (context.Request.HasEntityBody)
                {
                    request.Content = new StreamContent(context.Request.InputStream);
                }
                foreach (string name in context.Request.Headers)
                {
                    var values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values) && request.Content != null)
                    {
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                    }
                }
                var owin = new OwinContext();
                owin.Request.RemoteIpAddress = context.Request.RemoteEndPoint?.Address.ToString();
                request.Properties[OwinHttpRequestMessageExtensions.OwinContextKey] = owin;

                using (var answer = await invoker.SendAsync(request, CancellationToken.None))
                {
                    response.StatusCode = (int)answer.StatusCode;
                    response.StatusDescription = answer.ReasonPhrase ?? answer.StatusCode.ToString();
                    var body = answer.Content == null ? new byte[0] : await answer.Content.ReadAsByteArrayAsync();
                    var headers = answer.Content == null ? answer.Headers : answer.Headers.Concat(answer.Content.Headers);
                    foreach (var header in headers.Where(h => h.Key != "Content-Length" && h.Key != "Transfer-Encoding"))
                    {
                        response.Headers[header.Key] = string.Join(", ", header.Value);
                    }
                    response.ContentLength64 = body.Length;
                    await response.OutputStream.WriteAsync(body, 0, body.Length);
                }
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                var body = System.Text.Encoding.UTF8.GetBytes(ex.Message);
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            finally
            {
                response.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
            invoker.Dispose();
        }
    }
}
