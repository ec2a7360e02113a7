/*
 * Hands out the filtering serializer for entity types and the standard serializers otherwise,
 * using JSON options read from the container passed in, the route container configured in
 * ConfiguracionesOdata. Each call for an entity type creates a new serializer.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;

namespace Dalrazo.OData.Serializaciones
{
public class ODataReadWriteOnlySerializerProvider : ODataSerializerProvider
    {
        private readonly IOptions<JsonOptions> _jsonOptions;

        public ODataReadWriteOnlySerializerProvider(IServiceProvider rootContainer) : base(rootContainer)
        {
            _jsonOptions = rootContainer.GetRequiredService<IOptions<JsonOptions>>();
        }

        public override IODataEdmTypeSerializer GetEdmTypeSerializer(IEdmTypeReference edmType)
        {
            if (edmType.Definition.TypeKind == EdmTypeKind.Entity)
                return new ODataReadWriteOnlySerializer(this, _jsonOptions.Value.JsonSerializerOptions);

            return base.GetEdmTypeSerializer(edmType);
        }
    }
}
