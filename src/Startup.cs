/*
 * Builds the OWIN pipeline that hosts the Web API. The container is wired first, because filters
 * and route handlers pull services from it and use the static logger set during binding. JSON
 * formatting, exception handling, Swagger, routes and compression are then configured. CORS runs
 * ahead of Web API in the OWIN chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Extensions;
using System.Net.Http.Extensions.Compression.Core.Compressors;
using System.Net.Http.Extensions.Compression.Core.Interfaces;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Batch;
using System.Web.Http.Dependencies;
using System.Web.Http.Description;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Routing;
using System.Web.Http.Routing.Constraints;
using act.web.api.Auth;
using act.web.api.Internal.Handlers;
using act.web.api.Models;
using act.web.api.Security;
using act.web.api.Services;
using act.web.api.Services.Preferences;
using act.web.http.Services;
using log4net;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.WebApi.Extensions.Compression.Server;
using Microsoft.AspNet.WebApi.Extensions.Compression.Server.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Newtonsoft.Json.Serialization;
using Owin;
using Swashbuckle.Application;
using SimpleInjector;
using SimpleInjector.Extensions.ExecutionContextScoping;
using SimpleInjector.Integration.WebApi;
using System.Configuration;
using System.Resources;
using Act.Framework;

namespace act.web.api.hosting
{
    public class Startup
    {
        #region Configuration

        /// <summary>
        /// Called once by WebApp.Start. The order matters: Binding must precede RegisterFilters and
        /// RegisterRoutes, which resolve services and read log.
        /// </summary>
        public void Configuration(IAppBuilder appBuilder)
        {
            var config = new HttpConfiguration();

            // An explicit HttpServer is created so that the batch handler can dispatch
            // sub-requests through the same server.
            var server = new HttpServer(config);

            var container = new Container();

            // Implicitly propagate result execution context (LogicalGetData / LogicalSetData) to nested independently created async flows.
            appBuilder.Use(async (context, next) =>
            {
                // Each OWIN request runs inside its own execution-context scope, so services with
                // the scoped lifestyle share one instance per request. This middleware is added
                // before UseWebApi so the scope encloses request handling.
                using (container.BeginExecutionContextScope())
                {
                    await next();
                }
            });

            config.DependencyResolver = new SimpleInjectorWebApiDependencyResolver(container);

            container.Options.DefaultScopedLifestyle = new ExecutionContextScopeLifestyle();

            Binding(container);

            RegisterFormatters(config);

            RegisterServices(config, container);

            RegisterFilters(config);

            RegisterRoutes(server, config);

            RegisterCompression(config);

            // Finalizes the configuration, including the attribute routes mapped in
            // RegisterRoutes, before the first request arrives.
            config.EnsureInitialized();

            // CORS is placed ahead of Web API so it can answer preflight requests and add headers.
            // AllowAll admits every origin, header and method.
            appBuilder.UseCors(CorsOptions.AllowAll);

            appBuilder.UseWebApi(server);
        }

        #endregion

        #region Variables

        /// <summary>
        /// Null until the end of Binding. Code that reads it must therefore run after Binding.
        /// </summary>
        private static ILog log;

        #endregion

        #region Bindings

        private static void Binding(Container container)
        {
            container.Register(() => LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType),
                Lifestyle.Singleton);

            container.Register<IConfigurationService>(() => new ConfigurationService(), Lifestyle.Singleton);

            // Transient, so every resolution builds a new provider over the executing assembly.
            container.Register<Act.SDK.Mapping.INeededMapProvider>(() => new Act.SDK.Mapping.NeededMapProvider(Assembly.GetExecutingAssembly()), Lifestyle.Transient);

            // A single ActConnector built from the map provider and logger. The next registration
            // casts that same instance, so both interfaces resolve to one object.
            container.Register<IActInstanceProvider>(() => new ActConnector(container.GetInstance<Act.SDK.Mapping.INeededMapProvider>(), container.GetInstance<ILog>()), Lifestyle.Singleton);
            container.Register<IActAuthenticator>(() => (IActAuthenticator)container.GetInstance<IActInstanceProvider>(), Lifestyle.Singleton);

            // Transient, so every resolution gets a new service instance.
            container.Register<IAccessorService, AccessorService>(Lifestyle.Transient);
            container.Register<IActivityService, ActivityService>(Lifestyle.Transient);
            container.Register<IAnalyticService, AnalyticService>(Lifestyle.Transient);
            container.Register<IActivityTypesService, ActivityTypesService>(Lifestyle.Transient);
            container.Register<ICalendarService, CalendarService>(Lifestyle.Transient);
            container.Register<ICompaniesService, CompaniesService>(Lifestyle.Transient);
            container.Register<IContactsService, ContactsService>(Lifestyle.Transient);
            container.Register<ICustomEntityService, CustomEntityService>(Lifestyle.Transient);
            container.Register<IDatabaseService, DatabaseService>(Lifestyle.Transient);
            container.Register<IDocumentTypesService, DocumentTypesService>(Lifestyle.Transient);
            container.Register<IGeographicService, GeographicService>(Lifestyle.Transient);
            container.Register<IGroupService, GroupService>(Lifestyle.Transient);
            container.Register<IHistoryService, HistoryService>(Lifestyle.Transient);
            container.Register<IHistoryTypesService, HistoryTypesService>(Lifestyle.Transient);
            container.Register<IMarketingAutomation, MarketingAutomation>(Lifestyle.Transient);
            container.Register<IMetadataService, MetadataService>(Lifestyle.Transient);
            container.Register<INotesService, NotesService>(Lifestyle.Transient);
            container.Register<IOpportunitiesService, OpportunitiesService>(Lifestyle.Transient);
            container.Register<IProductsService, ProductsService>(Lifestyle.Transient);
            container.Register<ISearchService, SearchService>(Lifestyle.Transient);
            container.Register<ISupplementalFileService, SupplementalFileService>(Lifestyle.Transient);
            container.Register<ISystemService, SystemService>(Lifestyle.Transient);
            container.Register<ITaskTypesService, TaskTypesService>(Lifestyle.Transient);
            container.Register<IUserService, UserService>(Lifestyle.Transient);
            container.Register<IWebhooksService, WebhooksService>(Lifestyle.Transient);
            container.Register<IUserPreferencesService, UserPreferencesService>(Lifestyle.Transient);
            container.Register<ITeamsService, TeamsService>(Lifestyle.Transient);

            container.Register<ISalutationPreferenceService, SalutationPreferenceService>(Lifestyle.Transient);
            container.Register<ITaskPreferencesService, TaskPreferencesService>(Lifestyle.Transient);
            // Built once from four app settings. A missing setting is passed as null.
            container.Register<IRateLimitService>(
                () => new RateLimitService(
                    ConfigurationManager.AppSettings["rateLimitAppID"],
                    ConfigurationManager.AppSettings["rateLimitAppKey"],
                    ConfigurationManager.AppSettings["rateLimitProviderKey"], 
                    ConfigurationManager.AppSettings["rateLimitURL"]),
                Lifestyle.Singleton);

            container.Register<IJsonWebTokenParser>(
                () => new JsonWebTokenParser(ConfigurationManager.AppSettings["BearerKey"]),
                Lifestyle.Singleton);

            // Resources are read with the base name "Act.Framework.Main" from the assembly that
            // contains ActFramework.
            container.Register<ResourceManager>(
                () => new ResourceManager("Act.Framework.Main", typeof(ActFramework).Module.Assembly),
                Lifestyle.Singleton);

            log = container.GetInstance<ILog>();
        }

        #endregion

        #region Formatters

        /// <summary>
        /// Removing the XML formatter means response bodies are written as JSON whatever Accept
        /// header is sent.
        /// </summary>
        private static void RegisterFormatters(HttpConfiguration config)
        {
            config.Formatters.Remove(config.Formatters.XmlFormatter);

            // Only "text/json" is dropped. "application/json" stays supported.
            config.Formatters.JsonFormatter.SupportedMediaTypes.Remove(new MediaTypeHeaderValue("text/json"));

            // Property names become camelCase, for example FirstName is serialized as "firstName",
            // and the output is indented.
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            config.Formatters.JsonFormatter.SerializerSettings.Formatting = Newtonsoft.Json.Formatting.Indented;
        }

        #endregion

        #region Services

        private static void RegisterServices(HttpConfiguration config, Container container)
        {
            // If a handler is already registered it is replaced, otherwise one is added, so
            // exactly one ActFrameworkExceptionHandler is active either way.
            if (config.Services.GetService(typeof(IExceptionHandler)) != null)
            {
                config.Services.Replace(typeof(IExceptionHandler),
                    new ActFrameworkExceptionHandler(container.GetInstance<ILog>()));
            }
            else
            {
                config.Services.Add(typeof(IExceptionHandler),
                    new ActFrameworkExceptionHandler(container.GetInstance<ILog>()));
            }
            
            config.EnableDependencyInjection();

            config.EnableSwagger(cfg =>
            {
                cfg.SingleApiVersion("v1", "act.web.api");
                
                cfg.IncludeXmlComments(GetXmlCommentsPath());

                cfg.UseFullTypeNameInSchemaIds();

                cfg.OperationFilter<Attributes.MultipleOperationsWithSameVerbFilter>();

                // When several actions share a path and verb, only the first description appears
                // in the Swagger document.
                cfg.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
            });
        }

        /// <summary>
        /// Expects the XML documentation file to sit in the application base directory.
        /// </summary>
        private static string GetXmlCommentsPath()
        {
            return $@"{AppDomain.CurrentDomain.BaseDirectory}\XmlDocument.xml";
        }

        /// <summary>
        /// True only when the route has a regex "apiVersion" constraint whose pattern, split on
        /// '|', contains the target exactly. For example, "v1|v2" matches "v2" but not "v3".
        /// Patterns are compared as plain text, so "v[12]" does not match "v1". Routes without the
        /// constraint, or with a non-regex one, yield false.
        /// </summary>
        public static bool ResolveVersionSupportByRouteConstraint(ApiDescription apiDesc, string targetApiVersion)
        {
            var constraint = apiDesc.Route.Constraints.ContainsKey("apiVersion") ? apiDesc.Route.Constraints["apiVersion"] as RegexRouteConstraint : null;

            return (constraint != null) && constraint.Pattern.Split('|').Contains(targetApiVersion);
        }

        #endregion

        #region Compression

        private static void RegisterCompression(HttpConfiguration configuration)
        {
            // If "CompressionThresholdBytes" is missing or not an integer, the handler's own
            // default threshold applies. Otherwise responses are compressed with GZip or Deflate.
            OwinServerCompressionHandler owinServerCompressionHandler = int.TryParse(ConfigurationManager.AppSettings["CompressionThresholdBytes"], out var threshold)
                ? new OwinServerCompressionHandler(threshold, new GZipCompressor(), new DeflateCompressor()) : new OwinServerCompressionHandler(new GZipCompressor(), new DeflateCompressor());

            // Inserting at index 0 makes this the first message handler, even though it is
            // registered after the routes.
            configuration.MessageHandlers.Insert(0, owinServerCompressionHandler);
        }

        #endregion

        #region Filters

        private static void RegisterFilters(HttpConfiguration config)
        {
            // A global filter applied to every controller action. It is built once with services
            // resolved from the container and the static logger.
            config.Filters.Add(new SecureMessageAttribute(
                (IJsonWebTokenParser)config.DependencyResolver.GetService(typeof(IJsonWebTokenParser)),
                (IActInstanceProvider)config.DependencyResolver.GetService(typeof(IActInstanceProvider)),
                (IActAuthenticator)config.DependencyResolver.GetService(typeof(IActAuthenticator)),
                (IRateLimitService)config.DependencyResolver.GetService(typeof(IRateLimitService)),
                log));
        }

        #endregion

        #region Routes

        private static void RegisterRoutes(HttpServer server, HttpConfiguration config)
        {
            // Attribute routes are registered before the convention routes below, so they are
            // matched first.
            config.MapHttpAttributeRoutes();

            // Requests to "authorize" are handed to an AuthMessageHandler instance created once
            // here.
            config.Routes.MapHttpRoute("AuthorizeAPI",
                "authorize",
                null,
                null,
                new AuthMessageHandler(
                    (IJsonWebTokenParser)config.DependencyResolver.GetService(typeof(IJsonWebTokenParser)),
                    (IActInstanceProvider)config.DependencyResolver.GetService(typeof(IActInstanceProvider)),
                    (IActAuthenticator)config.DependencyResolver.GetService(typeof(IActAuthenticator)),
                    log
                )
            );

            // "api/cache-refresh" is handled the same way, by a CacheMessageHandler built with the
            // same services.
            config.Routes.MapHttpRoute("WebApiCache",
                "api/cache-refresh",
                null,
                null,
                new CacheMessageHandler(
                    (IJsonWebTokenParser)config.DependencyResolver.GetService(typeof(IJsonWebTokenParser)),
                    (IActInstanceProvider)config.DependencyResolver.GetService(typeof(IActInstanceProvider)),
                    (IActAuthenticator)config.DependencyResolver.GetService(typeof(IActAuthenticator)),
                    log
                )
            );

            // The batch handler receives the shared server, so sub-requests inside "api/$batch"
            // run through this configuration.
            config.Routes.MapHttpBatchRoute(
                routeName: "WebApiBatch",
                routeTemplate: "api/$batch",
                batchHandler: new ApiBatchHandler(server));


            // fallback default route
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional });
        }

        #endregion
    }
}
