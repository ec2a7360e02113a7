/*
 * Hands out the filtering deserializer for entity types and the standard deserializers for
 * everything else, so complex types are not filtered. The JSON options come from the container
 * passed in, the route container configured in ConfiguracionesOdata, and each call for an entity
 * type creates a new deserializer with their current serializer options.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter.Deserialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;

namespace Dalrazo.OData.Serializaciones
{
    public class ODataReadWriteOnlyDeserializerProvider : ODataDeserializerProvider
    {
        private readonly IOptions<JsonOptions> _jsonOptions;

        public ODataReadWriteOnlyDeserializerProvider(IServiceProvider rootContainer) : base(rootContainer)
        {
            _jsonOptions = rootContainer.GetRequiredService<IOptions<JsonOptions>>();
        }

        public override IODataEdmTypeDeserializer GetEdmTypeDeserializer(IEdmTypeReference edmType, bool isDelta = false)
        {
            if (edmType.Definition.TypeKind == EdmTypeKind.Entity)
                return new ODataReadWriteOnlyDeserializer(this, _jsonOptions.Value.JsonSerializerOptions);

            return base.GetEdmTypeDeserializer(edmType, isDelta);
        }
    }
}
