/*
 * Wraps each response schema of OData controller actions in the JSON envelope OData sends, so the
 * documentation matches the real payload. A schema given by reference is combined through allOf
 * with an object carrying @odata.context; any other schema becomes the value property of an object
 * that also has @odata.context and @odata.count.
 */
using System.Reflection;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Dalrazo.OData.Filtros;

public class ODataWrapperOperationFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        // Actions outside ODataController subclasses, and those marked ODataIgnored, keep their
        // schemas unchanged.
        if(context.MethodInfo.DeclaringType is null)
            return;
        if(!context.MethodInfo.DeclaringType.IsAssignableTo(typeof(ODataController)))
            return;
        if(context.MethodInfo.GetCustomAttribute<ODataIgnoredAttribute>() is not null)
            return;
        foreach (var response in operation.Responses)
        {
            foreach (var responseContent in response.Value.Content)
            {
                // A $ref schema is taken to be a single entity; an inline schema, such as an array
                // of a referenced entity, is taken to be a collection.
                if(responseContent.Value.Schema.Reference is not null) // Simple Response
                {
                    // Create composition to put odata.context property
                    var schema = new OpenApiSchema
                    {
                        AllOf = new List<OpenApiSchema>
                        {
                            new OpenApiSchema
                            {
                                Type = "object",
                                Properties = new Dictionary<string, OpenApiSchema>()
                                {
                                    { "@odata.context", new OpenApiSchema() { Type = "string" } }
                                }
                            },
                            responseContent.Value.Schema
                        }
                    };
                    responseContent.Value.Schema = schema;
                }
                else // Collection Response
                {
                    // Create our json structure automatically for Colleciton Responses
                    var schema = new OpenApiSchema
                    {
                        Type = "object",
                        Properties = new Dictionary<string, OpenApiSchema>()
                        {
                            { "@odata.context", new OpenApiSchema() { Type = "string" } },
                            { "@odata.count", new OpenApiSchema() { Type = "integer", Format = "int64" } },
                            { "value", responseContent.Value.Schema }
                        }
                    };
                    // For example, an inline array of Product becomes an object whose value is
                    // that array, next to @odata.context and an int64 @odata.count.
                    responseContent.Value.Schema = schema;
                }
            }
        }
    }
}
