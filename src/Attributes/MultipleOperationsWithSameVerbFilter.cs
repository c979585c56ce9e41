/*
 * Makes Swagger operation ids unique within a controller that has several actions on one HTTP
 * verb.
 */
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace act.web.api.Attributes
{
    public class MultipleOperationsWithSameVerbFilter : IOperationFilter
    {
        public void Apply(Operation operation, ApiDescription apiDescription)
        {
            var controller = apiDescription.ActionDescriptor.ControllerDescriptor;

            if (controller.Configuration.Services.GetApiExplorer().ApiDescriptions.Count(d =>
                d.ActionDescriptor.ControllerDescriptor == controller && d.HttpMethod == apiDescription.HttpMethod) > 1)
            {
                // Each parameter name is appended, so Contacts_Get with id and top becomes
                // Contacts_Get_id_top; an action without parameters keeps its plain id.
                operation.operationId += string.Concat(operation.parameters.Select(p => "_" + p.name));
            }
        }
    }
}
