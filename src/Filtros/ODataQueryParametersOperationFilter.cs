/*
 * Rewrites the Swagger description of each action so OData query options appear as ordinary
 * query-string parameters. First it removes any parameter whose type is ODataQueryOptions<T>,
 * matched to the operation's parameters by name. Then, only if the action carries
 * FiltrosODataAttribute, it adds $filter, $orderby, $top, $skip, $count, $select and $expand, each
 * gated by a flag in Permitidos. Every added parameter points by reference to a named schema that
 * is registered once in the shared schema repository and reused by later operations, so each
 * description appears once among the document's components.
 */
using System.Reflection;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Deltas;
using Dalrazo.OData.Atributos;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Dalrazo.OData.Filtros;

public class ODataQueryParametersOperationFilter : IOperationFilter
{
    /// <summary>
    /// Component keys in the schema repository; each parameter references its schema by this Id,
    /// and the same key guards against registering it twice.
    /// </summary>
    private const string NombreFilterSchema = "ODataQuery.$filter";
    private const string NombreOrderBySchema = "ODataQuery.$orderby";
    private const string NombreTopSchema = "ODataQuery.$top";
    private const string NombreSkipSchema = "ODataQuery.$skip";
    private const string NombreCountSchema = "ODataQuery.$count";
    private const string NombreSelectSchema = "ODataQuery.$select";
    private const string NombreExpandSchema = "ODataQuery.$expand";

    /// <summary>
    /// Runs per operation while the document is generated; operation holds the parameters
    /// Swashbuckle already inferred from the action, and context gives the method and the
    /// document-wide schema repository.
    /// </summary>
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        // Remove the ODataQueryOptions parameters from the operation
        var parameters = context.MethodInfo.GetParameters();
        // Removal runs before the attribute check, so an action without FiltrosODataAttribute
        // still loses its ODataQueryOptions<T> entry and gains no query parameters.
        foreach (var parameter in parameters)
        {
            // Only the generic ODataQueryOptions<T> matches; a parameter of the non-generic
            // ODataQueryOptions type is left as it is.
            if (parameter.ParameterType.IsGenericType 
                && parameter.ParameterType.GetGenericTypeDefinition() == typeof(ODataQueryOptions<>))
            {
                // Names are compared ignoring case; if no operation parameter has that name,
                // nothing is removed.
                var odataParameter = operation.Parameters.FirstOrDefault(p => p.Name.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase));
                if(odataParameter != null)
                    operation.Parameters.Remove(odataParameter);
            }
        }

        // Get FiltrosODataAttribute
        var filter = context.MethodInfo.GetCustomAttribute<FiltrosODataAttribute>();
        // GetCustomAttribute reads the method only, not its controller class, so an attribute
        // placed on the controller has no effect here.
        if(filter == null)
            return;

        // Add the query parameters allowed by the attribute
        if (filter.Permitidos.HasFlag(AllowedQueryOptions.Filter))
        { // Add $filter Parameter
            // AllowedQueryOptions is a flags enum: with Permitidos set to Top | Skip only the $top
            // and $skip blocks below run, and with the default All all seven run; flags not tested
            // below add nothing here.
            var filterParameter = new OpenApiParameter
            {
                Name = "$filter",
                Description = "Filter for elements in the set",
                In = ParameterLocation.Query,
                Required = false,
                Schema = new OpenApiSchema
                {
                    Reference = new OpenApiReference
                    {
                        Id = NombreFilterSchema,
                        Type = ReferenceType.Schema
                    }
                }
            };
            // Parameters are appended in a fixed order, $filter first and $expand last, which is
            // the order the documentation lists them.
            operation.Parameters.Add(filterParameter);
            // The repository is shared across all operations of the document, so the first
            // operation that allows $filter registers the schema and later ones only reference it.
            if (!context.SchemaRepository.Schemas.ContainsKey(NombreFilterSchema))
            {
                // Only the schema carries the long syntax guide; the parameter itself keeps a
                // one-line description.
                context.SchemaRepository.Schemas.Add(
                    NombreFilterSchema,
                    new OpenApiSchema
                    {
                        Type = "string",
                        Description = "Boolean expression. The types of Boolean expressions include:" +
                            "\r\n\r\n* Collection filter expressions using any or all. These apply filter criteria to collection fields." +
                            "\r\n* Logical expressions that combine other Boolean expressions using the operators and, or, and not." +
                            "\r\n* Comparison expressions, which compare fields or range variables to constant values using the operators eq, ne, gt, lt, ge, and le." +
                            "\r\n* The Boolean literals true and false. These constants can be useful sometimes when programmatically generating filters, but otherwise don't tend to be used in practice." +
                            "\r\n* Calls to Boolean functions: in, contains, startswith, endswith, length, year, month, day, hour, minute and second." +
                            "\r\n* Field paths or range variables of type Edm.Boolean. For example, if your index has a Boolean field called IsEnabled and you want to return all documents where this field is true, your filter expression can just be the name IsEnabled." +
                            "\r\n* Boolean expressions in parentheses. Using parentheses can help to explicitly determine the order of operations in a filter." +
                            "\r\n* The null literal. These constant can be useful sometimes when filtering object with no value in certain a property." +
                            "\r\n* Association filtering with / separator. Filtering on an associated object or list in this way is possible only when associations are exposed as a link."
                    }
                );
            }
        }
        // Sort keys and directions all go into one string, so the schema stays a plain string with
        // no enum.
        if (filter.Permitidos.HasFlag(AllowedQueryOptions.OrderBy))
        { // Add $orderby Parameter
            var orderByParameter = new OpenApiParameter
            {
                Name = "$orderby",
                Description = "Order for elements in the set",
                In = ParameterLocation.Query,
                Required = false,
                Schema = new OpenApiSchema
                {
                    Reference = new OpenApiReference
                    {
                        Id = NombreOrderBySchema,
                        Type = ReferenceType.Schema
                    }
                }
            };
            // A value such as Name desc,Price sorts by Name descending, then by Price ascending by
            // default, as the schema's description states.
            operation.Parameters.Add(orderByParameter);
            // Checked separately from $filter, since each schema is registered by the first
            // operation that allows its own option.
            if (!context.SchemaRepository.Schemas.ContainsKey(NombreOrderBySchema))
            {
                context.SchemaRepository.Schemas.Add(
                    NombreOrderBySchema,
                    new OpenApiSchema
                    {
                        Type = "string",
                        Description = "Sort expression. To sort on multiple attributes, separate each attribute with a comma. " +
                            "to choose the sort direction specifiy asc or desc after each attribute. The default sort direction is ascending."
                    }
                );
            }
        }
        if (filter.Permitidos.HasFlag(AllowedQueryOptions.Top))
        { // Add $top Parameter
            // $top and $skip both use a 32-bit integer schema, but they are separate components,
            // each with its own description.
            var topParameter = new OpenApiParameter
            {
                Name = "$top",
                Description = "Maximum number of elements to get from the set",
                In = ParameterLocation.Query,
                Required = false,
                Schema = new OpenApiSchema
                {
                    Reference = new OpenApiReference
                    {
                        Id = NombreTopSchema,
                        Type = ReferenceType.Schema
                    }
                }
            };
            // Each appended parameter is a new object, so operations never share parameter
            // instances; only the schemas are shared.
            operation.Parameters.Add(topParameter);
            if (!context.SchemaRepository.Schemas.ContainsKey(NombreTopSchema))
            {
                // Format int32 marks the integer as 32-bit in the document.
                context.SchemaRepository.Schemas.Add(
                    NombreTopSchema,
                    new OpenApiSchema
                    {
                        Type = "integer",
                        Format = "int32",
                        Description = "Maximum number of elements to get from the set"
                    }
                );
            }
        }
        if (filter.Permitidos.HasFlag(AllowedQueryOptions.Skip))
        { // Add $skip Parameter
            var skipParameter = new OpenApiParameter
            {
                Name = "$skip",
                Description = "Elements to skip from the set",
                In = ParameterLocation.Query,
                Required = false,
                Schema = new OpenApiSchema
                {
                    Reference = new OpenApiReference
                    {
                        Id = NombreSkipSchema,
                        Type = ReferenceType.Schema
                    }
                }
            };
            // $skip and $top together page the set, for example $skip=20 with $top=10 gives
            // elements 21 to 30, the third page of ten.
            operation.Parameters.Add(skipParameter);
            if (!context.SchemaRepository.Schemas.ContainsKey(NombreSkipSchema))
            {
                context.SchemaRepository.Schemas.Add(
                    NombreSkipSchema,
                    new OpenApiSchema
                    {
                        Type = "integer",
                        Format = "int32",
                        Description = "Elements to skip from the set"
                    }
                );
            }
        }
        if (filter.Permitidos.HasFlag(AllowedQueryOptions.Count))
        { // Add $count Parameter
            // Unlike the other options, the $count schema gets no description, so only the
            // parameter's description explains it.
            var countParameter = new OpenApiParameter
            {
                Name = "$count",
                Description = "Indicates whether to count all elements in the set",
                In = ParameterLocation.Query,
                Required = false,
                Schema = new OpenApiSchema
                {
                    Reference = new OpenApiReference
                    {
                        Id = NombreCountSchema,
                        Type = ReferenceType.Schema
                    }
                }
            };
            operation.Parameters.Add(countParameter);
            if (!context.SchemaRepository.Schemas.ContainsKey(NombreCountSchema))
            {
                // OpenAPI's Boolean type, with the allowed values carried by Enum.
                context.SchemaRepository.Schemas.Add(
                    NombreCountSchema,
                    new OpenApiSchema
                    {
                        Type = "boolean",
                        Enum = new List<IOpenApiAny>()
                        {
                            new OpenApiBoolean(false),
                            new OpenApiBoolean(true)
                        }
                    }
                );
            }
        }
        if (filter.Permitidos.HasFlag(AllowedQueryOptions.Select))
        { // Add $select Parameter
            // $select and $expand schemas are plain strings, not tied to the entity's property
            // names, so any list of names fits them.
            var selectParameter = new OpenApiParameter
            {
                Name = "$select",
                Description = "Attributes to select from elements in the set",
                In = ParameterLocation.Query,
                Required = false,
                Schema = new OpenApiSchema
                {
                    Reference = new OpenApiReference
                    {
                        Id = NombreSelectSchema,
                        Type = ReferenceType.Schema
                    }
                }
            };
            operation.Parameters.Add(selectParameter);
            if (!context.SchemaRepository.Schemas.ContainsKey(NombreSelectSchema))
            {
                context.SchemaRepository.Schemas.Add(
                    NombreSelectSchema,
                    new OpenApiSchema
                    {
                        Type = "string",
                        Description = "Select expression. List of attibutes separated by commas."
                    }
                );
            }
        }
        if (filter.Permitidos.HasFlag(AllowedQueryOptions.Expand))
        { // Add $expand Parameter
            var expandParameter = new OpenApiParameter
            {
                Name = "$expand",
                Description = "Attributes to expand from elements in the set",
                In = ParameterLocation.Query,
                Required = false,
                Schema = new OpenApiSchema
                {
                    Reference = new OpenApiReference
                    {
                        Id = NombreExpandSchema,
                        Type = ReferenceType.Schema
                    }
                }
            };
            // Which schemas get registered depends only on which options some operation allows; a
            // document where no action allows $expand has no ODataQuery.$expand component.
            operation.Parameters.Add(expandParameter);
            if (!context.SchemaRepository.Schemas.ContainsKey(NombreExpandSchema))
            {
                context.SchemaRepository.Schemas.Add(
                    NombreExpandSchema,
                    new OpenApiSchema
                    {
                        Type = "string",
                        Description = "Expand expression. List of attibutes separated by commas. More than one level expand can be specified with / separator between navigations."
                    }
                );
            }
        }
    }
}
