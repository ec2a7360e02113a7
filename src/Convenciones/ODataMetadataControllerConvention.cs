/*
 * Hides OData's built-in metadata controller, and any controller derived from it, from API
 * Explorer so generated API documentation leaves out its endpoints.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.OData.Routing.Controllers;

namespace Dalrazo.OData.Convenciones;

public class ODataMetadataControllerConvention : IControllerModelConvention
{
    public void Apply(ControllerModel controller)
    {
        if(controller.ControllerType.IsAssignableTo(typeof(MetadataController)))
        {
            controller.ApiExplorer.IsVisible = false;
        }
    }
}
