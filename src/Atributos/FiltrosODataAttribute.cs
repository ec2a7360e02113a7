/*
 * Marks an action with the OData query options its generated API documentation lists; every option
 * by default.
 */
using Microsoft.AspNetCore.OData.Query;

namespace Dalrazo.OData.Atributos;

public class FiltrosODataAttribute: Attribute
{
    public FiltrosODataAttribute(AllowedQueryOptions permitidos = AllowedQueryOptions.All) 
    {
        Permitidos = permitidos;
    }
    public AllowedQueryOptions Permitidos { get; set; } = AllowedQueryOptions.All;
}
