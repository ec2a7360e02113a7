/*
 * Deserializes OData request bodies for entity types, skipping properties that may not be set from
 * a request and choosing a derived type from a System.Text.Json type discriminator. ReadResource
 * looks up the CLR type of the declared EDM type; when that type has JsonPolymorphic with a
 * discriminator property and the payload's value matches a JsonDerivedType, the body is read as
 * the derived EDM type. ApplyStructuralProperty and ApplyNestedProperty drop properties marked
 * read-only through SwaggerSchemaAttribute or ignored with JsonIgnoreCondition.Always. Non-public
 * members are reached by reflection, resolved once in static fields.
 */
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.OData.Formatter.Deserialization;
using Microsoft.AspNetCore.OData.Formatter.Value;
using Microsoft.AspNetCore.OData.Formatter.Wrapper;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OData.Serializaciones
{
   public class ODataReadWriteOnlyDeserializer : ODataResourceDeserializer
    {
        /// <summary>
        /// Options handed over by the provider; only DefaultIgnoreCondition is read here.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        /// <summary>
        /// SwaggerSchemaAttribute's read-only flag, reached by reflection and resolved once for the
        /// type.
        /// </summary>
        private static PropertyInfo readOnlyFlagProperty = typeof(SwaggerSchemaAttribute).GetProperty("ReadOnlyFlag", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// EdmLibHelpers.GetClrType(IEdmModel, IEdmTypeReference) is looked up by name in the
        /// assembly that defines PropertyKind and invoked in ReadResource.
        /// </summary>
        private static MethodInfo getClrTypeMethod = typeof(PropertyKind).Assembly
                                                                           .GetType("Microsoft.OData.ModelBuilder.EdmLibHelpers")
                                                                           .GetMethod("GetClrType", BindingFlags.Static | BindingFlags.Public, new Type[] { typeof(IEdmModel), typeof(IEdmTypeReference) });

        public ODataReadWriteOnlyDeserializer(ODataDeserializerProvider deserializerProvider, JsonSerializerOptions jsonSerializerOptions) : base(deserializerProvider)
        {
            _jsonSerializerOptions = jsonSerializerOptions;
        }

        public override object ReadResource(ODataResourceWrapper resourceWrapper, IEdmStructuredTypeReference structuredType, ODataDeserializerContext readContext)
        {
            IEdmModel model = readContext.Model;
            if (model == null)
            {
                throw new ArgumentNullException("readContext", "Resources.ModelMissingFromReadContext");
            }

            // A null result, when the EDM type maps to no CLR type, keeps the default behavior.
            Type clrType = getClrTypeMethod.Invoke(null, new object[] { model, structuredType }) as Type;
            if (clrType == null)
            {
                return base.ReadResource(resourceWrapper, structuredType, readContext);
            }

            // Every exit before a derived type is found falls back to the base deserializer with
            // the declared type.
            JsonPolymorphicAttribute jsonPolymorphic = clrType.GetCustomAttribute<JsonPolymorphicAttribute>();
            if (jsonPolymorphic == null)
            {
                return base.ReadResource(resourceWrapper, structuredType, readContext);
            }

            string discriminatorPropertyName = jsonPolymorphic.TypeDiscriminatorPropertyName;
            if (discriminatorPropertyName == null)
            {
                return base.ReadResource(resourceWrapper, structuredType, readContext);
            }

            // Matched case-insensitively because payload names are camel case: a
            // TypeDiscriminatorPropertyName of "Tipo" finds a "tipo" property. Only entries that
            // are ODataProperty count.
            ODataProperty discriminatorProperty = resourceWrapper.Resource.Properties.FirstOrDefault(p => string.Equals(p.Name, discriminatorPropertyName, StringComparison.OrdinalIgnoreCase)) as ODataProperty;
            if (discriminatorProperty?.Value == null)
            {
                return base.ReadResource(resourceWrapper, structuredType, readContext);
            }

            object discriminatorValue = discriminatorProperty.Value;
            // Values are compared as strings, so a discriminator of int 1 matches a payload value
            // 1 or "1"; the first matching attribute wins.
            JsonDerivedTypeAttribute jsonDerivedMatchType = clrType.GetCustomAttributes<JsonDerivedTypeAttribute>().FirstOrDefault(d => d.TypeDiscriminator?.ToString() == discriminatorValue.ToString());
            if (jsonDerivedMatchType == null)
            {
                return base.ReadResource(resourceWrapper, structuredType, readContext);
            }

            // Looked up by the CLR full name, so the EDM namespace and name must equal the CLR
            // namespace and class name. A matched type missing from the model, or abstract, fails
            // the request instead of falling back.
            IEdmStructuredType? derivedResourceType = model.FindType(jsonDerivedMatchType.DerivedType.FullName) as IEdmStructuredType;
            if (derivedResourceType == null)
            {
                throw new ODataException(string.Format("Resource type {0} not in model", jsonDerivedMatchType.DerivedType.FullName));
            }

            if (derivedResourceType.IsAbstract)
            {
                throw new ODataException(string.Format("Cannot instantiate abstract resource type {0}", jsonDerivedMatchType.DerivedType.FullName));
            }

            IEdmTypeReference resourceType;
            // A derived type that is not an entity is treated as complex; both references are
            // non-nullable.
            IEdmEntityType derivedEntityType = derivedResourceType as IEdmEntityType;
            if (derivedEntityType != null)
            {
                resourceType = new EdmEntityTypeReference(derivedEntityType, isNullable: false);
            }
            else
            {
                resourceType = new EdmComplexTypeReference(derivedResourceType as IEdmComplexType, isNullable: false);
            }


            // For entity types the provider returns this class again, so properties of the derived
            // type are filtered the same way.
            IODataEdmTypeDeserializer deserializer = base.DeserializerProvider.GetEdmTypeDeserializer(resourceType);
            if (deserializer == null)
            {
                throw new SerializationException(string.Format("Type {0} cannot be deserialized", resourceType.FullName()));
            }

            // Clearing the type name makes the inline read use the derived type chosen here rather
            // than a type name carried in the payload.
            resourceWrapper.Resource.TypeName = null;
            object resource = deserializer.ReadInline(resourceWrapper, resourceType, readContext);
            EdmStructuredObject edmResource = resource as EdmStructuredObject;
            // Typeless results keep the declared base type as their expected type.
            if (edmResource != null)
            {
                edmResource.ExpectedEdmType = structuredType.StructuredDefinition();
            }

            return resource;
        }

        /// <summary>
        /// Matched by case-insensitive name against the CLR properties of the object being filled;
        /// when no property matches, the value is applied by the base as usual.
        /// </summary>
        public override void ApplyNestedProperty(object resource, ODataNestedResourceInfoWrapper resourceInfoWrapper, IEdmStructuredTypeReference structuredType, ODataDeserializerContext readContext)
        {
            PropertyInfo propertyInfo = resource.GetType().GetProperties().FirstOrDefault(p => string.Equals(p.Name, resourceInfoWrapper.NestedResourceInfo.Name, StringComparison.OrdinalIgnoreCase));
            if (propertyInfo != null)
            {
                if (IsReadOnlyProperty(propertyInfo))
                {
                    return;
                }
                if (IsIgnoredProperty(propertyInfo, _jsonSerializerOptions))
                {
                    return;
                }
            }
            base.ApplyNestedProperty(resource, resourceInfoWrapper, structuredType, readContext);
        }

        /// <summary>
        /// Same filtering for plain values: a payload setting a read-only Id has that value dropped
        /// silently while the rest of the body is applied.
        /// </summary>
        public override void ApplyStructuralProperty(object resource, ODataProperty structuralProperty, IEdmStructuredTypeReference structuredType, ODataDeserializerContext readContext)
        {
            PropertyInfo propertyInfo = resource.GetType().GetProperties().FirstOrDefault(p => string.Equals(p.Name, structuralProperty.Name, StringComparison.OrdinalIgnoreCase));
            if (propertyInfo != null)
            {
                if (IsReadOnlyProperty(propertyInfo))
                {
                    return;
                }
                if (IsIgnoredProperty(propertyInfo, _jsonSerializerOptions))
                {
                    return;
                }
            }
            base.ApplyStructuralProperty(resource, structuralProperty, structuredType, readContext);
        }

        /// <summary>
        /// Only Always counts on input; the property's JsonIgnore condition replaces the options
        /// default, and WhenWritingNull or WhenWritingDefault give false here.
        /// </summary>
        private bool IsIgnoredProperty(PropertyInfo propertyInfo, JsonSerializerOptions options)
        {
            JsonIgnoreCondition condition = options.DefaultIgnoreCondition;
            JsonIgnoreAttribute jsonIgnore = propertyInfo.GetCustomAttribute<JsonIgnoreAttribute>();
            if(jsonIgnore != null)
            {
                condition = jsonIgnore.Condition;
            }
            if (condition == JsonIgnoreCondition.Always)
            {
                return true;
            }
            return false;
        }

        private bool IsReadOnlyProperty(PropertyInfo propertyInfo)
        {
            SwaggerSchemaAttribute schemaAttribute = propertyInfo.GetCustomAttribute<SwaggerSchemaAttribute>();
            if(schemaAttribute == null)
            {
                return false;
            }
            if(IsReadOnly(schemaAttribute))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null flag value counts as not read-only.
        /// </summary>
        private bool IsReadOnly(SwaggerSchemaAttribute attribute)
        {
            object? readOnlyFlag = readOnlyFlagProperty.GetValue(attribute);
            return readOnlyFlag == null ? false : (bool)readOnlyFlag;
        }

    }
}
