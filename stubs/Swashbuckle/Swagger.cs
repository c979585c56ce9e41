// Stand-in for the Swagger model and operation filters of Swashbuckle.Core, not served here.
using System.Collections.Generic;
using System.Web.Http.Description;
using Newtonsoft.Json;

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
        public IDictionary<string, Schema> responses;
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
        public string type, description;
    }
}
