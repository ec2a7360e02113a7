/*
 * Writes OData responses for entity types, leaving out properties that must not appear in output
 * and applying the JSON naming policy to the rest. CreateStructuralProperty finds the CLR property
 * behind each EDM property; write-only properties, marked through SwaggerSchemaAttribute, and
 * those dropped by the effective JsonIgnoreCondition return null, which omits them from the
 * resource. Everything else is produced by the base serializer and renamed with the configured
 * PropertyNamingPolicy.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Formatter.Serialization;
using Microsoft.AspNetCore.OData.Formatter.Value;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OData.Serializaciones
{
    public class ODataReadWriteOnlySerializer : ODataResourceSerializer
    {
        /// <summary>
        /// Options handed over by the provider; DefaultIgnoreCondition and PropertyNamingPolicy are
        /// read.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        /// <summary>
        /// SwaggerSchemaAttribute's write-only flag, reached by reflection and resolved once for
        /// the type.
        /// </summary>
        private static PropertyInfo writeOnlyFlagProperty = typeof(SwaggerSchemaAttribute).GetProperty("WriteOnlyFlag", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public ODataReadWriteOnlySerializer(ODataSerializerProvider serializerProvider, JsonSerializerOptions jsonSerializerOptions) : base(serializerProvider)
        {
            _jsonSerializerOptions = jsonSerializerOptions;
        }

        public override ODataProperty CreateStructuralProperty(IEdmStructuralProperty structuralProperty, ResourceContext resourceContext)
        {
            // Reads the wrapped CLR object through the non-public Instance member; when the member
            // is missing or null, as with typeless objects, the default output is used.
            object? objeto = resourceContext.EdmObject.GetType().GetProperty("Instance", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(resourceContext.EdmObject);
            if(objeto == null)
            {
                return base.CreateStructuralProperty(structuralProperty, resourceContext);
            }
            // Case-insensitive so an EDM name in lower camel case, such as "nombre", finds the CLR
            // property Nombre.
            PropertyInfo propertyInfo = objeto.GetType().GetProperties().FirstOrDefault(p => string.Equals(p.Name, structuralProperty.Name, StringComparison.OrdinalIgnoreCase));
            if (propertyInfo == null)
            {
                return base.CreateStructuralProperty(structuralProperty, resourceContext);
            }
            // Write-only properties are dropped before the base builds their value.
            if (IsWriteOnlyProperty(propertyInfo))
            {
                return null;
            }
            // Built first so WhenWritingNull can test the OData value that would be written.
            ODataProperty property = base.CreateStructuralProperty(structuralProperty, resourceContext);
            if (IsIgnoredProperty(propertyInfo, property, _jsonSerializerOptions, objeto))
            {
                return null;
            }
            // With the camel-case policy set in ConfiguracionesOdata, "Nombre" becomes "nombre"
            // and an already lower-camel "nombre" stays as it is; with no policy the name is kept.
            property.Name = _jsonSerializerOptions.PropertyNamingPolicy?.ConvertName(property.Name) ?? property.Name;
            return property;
        }


        /// <summary>
        /// The attribute's condition replaces the options default: with DefaultIgnoreCondition
        /// WhenWritingNull a null value is omitted, while [JsonIgnore(Condition = Never)] on that
        /// property keeps it. Never and any unlisted condition keep the property.
        /// </summary>
        private bool IsIgnoredProperty(PropertyInfo propertyInfo, ODataProperty property, JsonSerializerOptions options, object objeto)
        {
            JsonIgnoreCondition condition = options.DefaultIgnoreCondition;
            JsonIgnoreAttribute jsonIgnore = propertyInfo.GetCustomAttribute<JsonIgnoreAttribute>();
            if (jsonIgnore != null)
            {
                condition = jsonIgnore.Condition;
            }
            switch (condition)
            {
                case JsonIgnoreCondition.Always:
                    return true;
                case JsonIgnoreCondition.WhenWritingNull:
                    return IsNullValue(property);
                case JsonIgnoreCondition.WhenWritingDefault:
                    return IsDefaultValue(propertyInfo, propertyInfo.GetValue(objeto));
                default:
                    return false;
            }
        }
        private bool IsWriteOnlyProperty(PropertyInfo propertyInfo)
        {
            SwaggerSchemaAttribute schemaAttribute = propertyInfo.GetCustomAttribute<SwaggerSchemaAttribute>();
            if (schemaAttribute == null)
            {
                return false;
            }
            if (IsWriteOnly(schemaAttribute))
            {
                return true;
            }
            return false;
        }

        private bool IsNullValue(ODataProperty property)
        {
            return property.Value == null;
        }
        private bool IsDefaultValue(PropertyInfo propertyInfo, object? valor)
        {
            // The default for a value type is a new instance, so an int 0 or a bool false is
            // omitted; for a reference type only null is omitted. The CLR value is compared, since
            // OData's value of an enum or a DateTime has another type.
            object? defaultValue = propertyInfo.PropertyType.IsValueType ? Activator.CreateInstance(propertyInfo.PropertyType) : null;
            return Equals(valor, defaultValue);
        }

        private bool IsWriteOnly(SwaggerSchemaAttribute attribute)
        {
            object? writeOnlyFlag = writeOnlyFlagProperty.GetValue(attribute);
            return writeOnlyFlag == null ? false : (bool)writeOnlyFlag;
        }

    }
}
