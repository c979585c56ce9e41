using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace act.web.api.Attributes
{
    /// <summary>Appends parameter names to the ids where a controller has several actions on one verb.</summary>
    public class MultipleOperationsWithSameVerbFilter : IOperationFilter
    {
        public void Apply(Operation operation, ApiDescription apiDescription)
        {
            var controller = apiDescription.ActionDescriptor.ControllerDescriptor;

            if (controller.Configuration.Services.GetApiExplorer().ApiDescriptions.Count(d =>
                d.ActionDescriptor.ControllerDescriptor.ControllerType == controller.ControllerType && d.HttpMethod == apiDescription.HttpMethod) > 1)
            {
                operation.operationId += string.Concat(operation.parameters.Select(p => "_" + p.name));
            }
        }
    }
}
