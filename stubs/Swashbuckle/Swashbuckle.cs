// Stand-in for the API docs of Swashbuckle.Core, not served here: a Swagger 2.0 document of the ApiExplorer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using System.Xml.XPath;
using Newtonsoft.Json;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        /// <summary>
        /// Returns nothing here, while Swashbuckle's EnableSwagger returns a configuration that is
        /// used to chain EnableSwaggerUi.
        /// </summary>
        public static void EnableSwagger(this HttpConfiguration config, Action<SwaggerDocsConfig> configure)
        {
            var docs = new SwaggerDocsConfig { Config = config };
            configure(docs);
            config.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null, docs);
        }
    }

    public class SwaggerDocsConfig : HttpMessageHandler
    {
        internal HttpConfiguration Config;
        private string version, title;
        private Lazy<XPathDocument> xmlComments;
        private bool fullTypeNames;
        private readonly List<IOperationFilter> operationFilters = new List<IOperationFilter>();
        /// <summary>
        /// Without a resolver this stub keeps the first action of a clash, whereas Swashbuckle
        /// throws NotSupportedException when several actions share one path and verb.
        /// </summary>
        private Func<IEnumerable<ApiDescription>, ApiDescription> conflictResolver = descriptions => descriptions.First();

        public void SingleApiVersion(string version, string title)
        {
            this.version = version;
            this.title = title;
        }

        public void IncludeXmlComments(string path) => xmlComments = new Lazy<XPathDocument>(() => new XPathDocument(path));

        public void UseFullTypeNameInSchemaIds() => fullTypeNames = true;

        public void OperationFilter<TFilter>() where TFilter : IOperationFilter, new() => operationFilters.Add(new TFilter());

        public void ResolveConflictingActions(Func<IEnumerable<ApiDescription>, ApiDescription> resolver) => conflictResolver = resolver;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!Equals(request.GetRouteData().Values["apiVersion"], version))
            {
                return Task.FromResult(request.CreateResponse(HttpStatusCode.NotFound));
            }

            var definitions = new Dictionary<string, Schema>();
            var paths = new Dictionary<string, Dictionary<string, Operation>>();

            foreach (var group in Config.Services.GetApiExplorer().ApiDescriptions.GroupBy(d => new { Path = "/" + d.RelativePath.Split('?')[0], Verb = d.HttpMethod.Method.ToLowerInvariant() }))
            {
                var description = group.Count() > 1 ? conflictResolver(group) : group.First();
                var operation = new Operation
                {
                    operationId = description.ActionDescriptor.ControllerDescriptor.ControllerName + "_" + description.ActionDescriptor.ActionName,
                    summary = Summary(description.ActionDescriptor as ReflectedHttpActionDescriptor),
                    parameters = description.ParameterDescriptions.Select(p => new Parameter
                    {
                        name = p.Name,
                        @in = p.Source == ApiParameterSource.FromBody ? "body" : group.Key.Path.Contains("{" + p.Name + "}") ? "path" : "query",
                        required = !p.ParameterDescriptor.IsOptional,
                        type = TypeName(p.ParameterDescriptor.ParameterType),
                        schema = TypeName(p.ParameterDescriptor.ParameterType) == null ? Reference(p.ParameterDescriptor.ParameterType, definitions) : null
                    }).ToList()
                };

                operationFilters.ForEach(filter => filter.Apply(operation, description));
                paths[group.Key.Path] = paths.ContainsKey(group.Key.Path) ? paths[group.Key.Path] : new Dictionary<string, Operation>();
                paths[group.Key.Path][group.Key.Verb] = operation;
            }

            var json = JsonConvert.SerializeObject(new { swagger = "2.0", info = new { version, title }, paths, definitions }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

            return Task.FromResult(new HttpResponseMessage { Content = new StringContent(json, null, "application/json") });
        }

        private string Summary(ReflectedHttpActionDescriptor action)
        {
            var parameters = string.Join(",", action?.MethodInfo.GetParameters().Select(p => p.ParameterType.FullName) ?? new string[0]);
            var member = $"M:{action?.MethodInfo.DeclaringType.FullName}.{action?.MethodInfo.Name}" + (parameters == "" ? "" : $"({parameters})");

            return xmlComments?.Value.CreateNavigator().SelectSingleNode($"//member[@name='{member.Replace('+', '.')}']/summary")?.Value.Trim();
        }

        private Schema Reference(Type type, IDictionary<string, Schema> definitions)
        {
            // Each complex type becomes a bare object schema with no properties here, whereas
            // Swashbuckle describes the type's properties.
            definitions[fullTypeNames ? type.FullName : type.Name] = new Schema { type = "object" };
            return new Schema { @ref = "#/definitions/" + (fullTypeNames ? type.FullName : type.Name) };
        }

        private static string TypeName(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;

            // Unlike Swashbuckle, this stub emits no format such as int32, int64, date-time or
            // uuid, and gives an array a reference schema instead of the array type.
            return type == typeof(bool) ? "boolean"
                : type == typeof(float) || type == typeof(double) || type == typeof(decimal) ? "number"
                : type.IsPrimitive ? "integer"
                : type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime) || type.IsEnum ? "string" : null;
        }
    }
}

namespace Swashbuckle.Swagger
{
    public interface IOperationFilter
    {
        void Apply(Operation operation, ApiDescription apiDescription);
    }

    public class Operation
    {
        public string operationId, summary;
        public IList<Parameter> parameters;
    }

    public class Parameter
    {
        public string name, @in, type;
        public bool required;
        public Schema schema;
    }

    public class Schema
    {
        [JsonProperty("$ref")]
        public string @ref;
        public string type;
    }
}
