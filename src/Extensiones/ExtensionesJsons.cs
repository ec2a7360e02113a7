/*
 * Builds a System.Text.Json type-info modifier that makes serialization follow the read-only and
 * write-only flags of Swashbuckle's SwaggerSchemaAttribute. For each object type it maps every
 * JSON property back to its PropertyInfo, reads that attribute, and reads both flags through
 * PropertyInfo handles found by name. A read-only property loses its setter, so incoming JSON
 * cannot fill it; a write-only property loses its getter, so it is left out of output.
 */
using System.Reflection;
using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization.Metadata;

namespace Dalrazo.OData.Extensiones;

public static class ExtensionesJsons
{   
    #region SWAGGER
    /// <summary>
    /// Resolved once when the class initializes; null if the attribute type has no property of that
    /// name, public or not.
    /// </summary>
    private static PropertyInfo? readOnlyFlagProperty = typeof(SwaggerSchemaAttribute).GetProperty(
        "ReadOnlyFlag",
        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
    private static PropertyInfo? writeOnlyFlagProperty = typeof(SwaggerSchemaAttribute).GetProperty(
        "WriteOnlyFlag",
        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

    public static Action<JsonTypeInfo> ConsiderReadWriteOnly()
    {
        return typeInfo =>
        {
            // Non-object kinds, such as collections, dictionaries and primitives, have no
            // properties to adjust.
            if (typeInfo.Kind != JsonTypeInfoKind.Object)
                return;

            foreach (var property in typeInfo.Properties)
            {
                var info = property.GetPropertyInfo();
                if (info is null)
                    continue; // process only properties

                var attribute = info.GetCustomAttribute<SwaggerSchemaAttribute>();
                if (attribute is null)
                    continue; // process only with the desired attribute

                if (IsReadOnly(attribute))
                    property.Set = null; // if [ReadOnly], then avoid setting this property
                if (IsWriteOnly(attribute))
                {
                    property.Get = null; // if [WriteOnly], then avoid getting this property
                    property.ShouldSerialize = null;
                }
            }
        };
    }

    private static PropertyInfo? GetPropertyInfo(this JsonPropertyInfo property)
        // AttributeProvider returns a provider which can be cast to
        // PropertyInfo to get back a property's metadata
        => property.AttributeProvider as PropertyInfo;

    /// <summary>
    /// Only a boxed true counts; a null or false flag leaves the setter in place.
    /// </summary>
    private static bool IsReadOnly(SwaggerSchemaAttribute attribute)
        => readOnlyFlagProperty!.GetValue(attribute) is bool isReadOnly && isReadOnly;

    private static bool IsWriteOnly(SwaggerSchemaAttribute attribute)
        => writeOnlyFlagProperty!.GetValue(attribute) is bool isWriteOnly && isWriteOnly;
    #endregion
}
