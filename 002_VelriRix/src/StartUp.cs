using Microsoft.Owin;
using Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Configuration;
using System.Net.Http.Headers;
using System.Web.Http;
using VelriRix.HttpListeners;

namespace VelriRix
{
    public class StartUp
    {
        // Any key shorter than this is no better than a password.
        private const int MinimumKeyLength = 32;

        // The startup class is found by Owin. You do not need to call it or use it in your program.
        public void Configuration(IAppBuilder appBuilder)
        {
            // SecretKey guards every call. Warn when it is missing, still the shipped default, or too short.
            WarnAboutWeakKey(Properties.Settings.Default.SecretKey);

            var httpConfig = new HttpConfiguration();

            // Passed as a function, so the filter reads the setting when it checks a call instead
            // of capturing it once here.
            ConfigureWebApi(httpConfig, () => Properties.Settings.Default.SecretKey);

            // Attach the web api configuration to the owin web listener
            appBuilder.UseWebApi(httpConfig);

            // Initialise the http listers for the web api
            httpConfig.EnsureInitialized();
        }

        public static void ConfigureWebApi(HttpConfiguration config, Func<string> secretKey)
        {
            // Add a text/html content handler to the default json handler
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));
            // Property names go out in camelCase, so clients must expect them that way.
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();

            // Added as a global filter, so it covers every action, including attribute-routed
            // ones.
            config.Filters.Add(new SecretKeyAuthorizationFilter(secretKey));

            config.MapHttpAttributeRoutes();
        }

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private static void WarnAboutWeakKey(string key)
        {
            var defaultSetting = Properties.Settings.Default.Properties["SecretKey"];
            // This is the default baked into the settings class. If that entry is missing it is
            // null, and the default check can never match.
            var shippedDefault = defaultSetting == null ? null : defaultSetting.DefaultValue as string;

            // The checks stop at the first match, so at most one message is logged. A key of 31
            // characters gets a warning, and one of 32 passes.
            if (string.IsNullOrEmpty(key))
            {
                logger.Error("Listener: SecretKey is empty, so every call is refused. Set this site's own key: 64 random hex characters.");
                return;
            }

            if (key == shippedDefault)
            {
                logger.Warn("Listener: SecretKey is still the shipped default, which every site shares. Set this site's own key: 64 random hex characters.");
                return;
            }

            if (key.Length < MinimumKeyLength)
            {
                logger.Warn("Listener: SecretKey is shorter than " + MinimumKeyLength + " characters. Use 64 random hex characters.");
            }
        }
    }
}
