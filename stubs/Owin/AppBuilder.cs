// Stands in for OWIN's IAppBuilder (package Owin) and Web API's UseWebApi (Microsoft.AspNet.WebApi.Owin):
// the app builder only keeps the Web API server that UseWebApi hands it, for WebApp to serve.
using System.Collections.Generic;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            return builder.Use(new HttpServer(configuration));
        }
    }

    internal class AppBuilder : IAppBuilder
    {
        public readonly List<object> Middleware = new List<object>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            Middleware.Add(middleware);
            return this;
        }
    }
}
