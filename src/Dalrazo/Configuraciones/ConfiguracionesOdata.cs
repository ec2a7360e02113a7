/*
 * Registers MVC controllers with OData querying and one route component, and adjusts
 * System.Text.Json and Swagger generation to match. The public extension builds OpcionesOData from
 * configuration and then from the callback, and the private overload does the registration. The
 * EDM model passes through two option types: OpcionesODataConventionModel holds a convention
 * builder set to lower camel case, and OpcionesModeloEdm builds the model from it when first read,
 * which happens inside the AddOData callback. That callback also copies the application's
 * JsonOptions into the route container, where the read/write-only serializer and deserializer
 * providers read them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Formatter.Deserialization;
using Microsoft.AspNetCore.OData.Formatter.Serialization;
using Microsoft.OData.ModelBuilder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.SwaggerGen;
using Microsoft.OData.Edm;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OpenApi.Models;
using Dalrazo.OData.Extensiones;
using Dalrazo.OData.Serializaciones;
using Dalrazo.OData.Filtros;
using Dalrazo.OData.Convenciones;

namespace Dalrazo.Configuraciones
{
    public static class ConfiguracionesOdata
    {
        /// <summary>
        /// Options come from the configuration section first and the callback second, so the
        /// callback wins: with OData:Prefijo set to "api" and a callback setting "v1", the prefix
        /// is "v1". Passing null as p_configKey skips binding and leaves Prefijo empty unless the
        /// callback sets it.
        /// </summary>
        public static IHostApplicationBuilder ConfiguraOData(this IHostApplicationBuilder p_builder, Action<OpcionesOData> p_setupAction = null, string p_configKey = "OData")
        {
            OpcionesOData opciones = new OpcionesOData();
            if (p_configKey != null)
            {
                ConfigurationBinder.Bind(p_builder.Configuration, p_configKey, opciones);
            }
            if (p_setupAction != null)
            {
                p_setupAction(opciones);
            }
            return ConfiguraOData(p_builder, opciones);
        }
        private static IHostApplicationBuilder ConfiguraOData(this IHostApplicationBuilder p_builder, OpcionesOData p_opciones)
        {
            // Lower camel case is applied to the shared builder so EDM property names match the
            // camel-case JSON naming set further down.
            p_builder.Services.AddOptions<OpcionesODataConventionModel>()
            .Configure(opciones =>
            {
                  opciones.Builder.EnableLowerCamelCase();
            });
            // The model is built once, when IOptions<OpcionesModeloEdm>.Value is first read; every
            // Configure callback registered for OpcionesODataConventionModel has run by then, so
            // entity sets added there end up in the model.
            p_builder.Services.AddOptions<OpcionesModeloEdm>()
            .Configure<IOptions<OpcionesODataConventionModel>>((opciones, opcionesBuilder) =>
            {
                  opciones.Modelo = opcionesBuilder.Value.Builder?.GetEdmModel() ?? new ODataConventionModelBuilder().GetEdmModel();
            });
            p_builder.Services.AddControllers(configure =>
            {
                configure.Conventions.Add(new ODataMetadataControllerConvention());
            }).AddOData(
            (options, services) =>
            {
                // Enables $select, $filter, $orderby, $expand and $count on the route;
                // SetMaxTop(null) places no upper limit on $top.
                options.Select().Filter().OrderBy().Expand().Count()
                .SetMaxTop(null);
                // Resolved from the application container, so these values include every Configure
                // registration made for them, including the ones in this method.
                IOptions<OpcionesModeloEdm> opciones = services.GetRequiredService<IOptions<OpcionesModeloEdm>>();
                IOptions<JsonOptions> opcionesJson = services.GetRequiredService<IOptions<JsonOptions>>();
                // A single route component is registered under Prefijo; an empty prefix puts the
                // OData routes at the root. The route has its own service container, so the
                // providers and JSON options below are registered there.
                options.AddRouteComponents(
                    p_opciones.Prefijo,
                    opciones.Value.Modelo ?? new ODataConventionModelBuilder().GetEdmModel(),
                    builder =>
                    {
                    // Both providers are singletons in the route container and are given that
                    // container, which is why the JSON options must also be configured in it.
                    builder.AddSingleton<IODataSerializerProvider>(serviceProvider =>
                        new ODataReadWriteOnlySerializerProvider(serviceProvider)
                    );
                    builder.AddSingleton<IODataDeserializerProvider>(serviceProvider =>
                        new ODataReadWriteOnlyDeserializerProvider(serviceProvider)
                    );
                    // Each setting of the application's JsonOptions is copied one by one into the
                    // route container's JsonOptions, which the providers read for the naming
                    // policy and ignore conditions. Converters and the resolver chain are cleared
                    // first so the route copy holds exactly the application's lists, in the same
                    // order.
                    builder.Configure<JsonOptions>(configure =>
                    {
                        configure.AllowInputFormatterExceptionMessages = opcionesJson.Value.AllowInputFormatterExceptionMessages;
                        configure.JsonSerializerOptions.AllowTrailingCommas = opcionesJson.Value.JsonSerializerOptions.AllowTrailingCommas;
                        configure.JsonSerializerOptions.Converters.Clear();
                        foreach (JsonConverter converter in opcionesJson.Value.JsonSerializerOptions.Converters)
                        {
                            configure.JsonSerializerOptions.Converters.Add(converter);
                        }
                        configure.JsonSerializerOptions.DefaultBufferSize = opcionesJson.Value.JsonSerializerOptions.DefaultBufferSize;
                        configure.JsonSerializerOptions.DefaultIgnoreCondition = opcionesJson.Value.JsonSerializerOptions.DefaultIgnoreCondition;
                        configure.JsonSerializerOptions.DictionaryKeyPolicy = opcionesJson.Value.JsonSerializerOptions.DictionaryKeyPolicy;
                        configure.JsonSerializerOptions.Encoder = opcionesJson.Value.JsonSerializerOptions.Encoder;
                        configure.JsonSerializerOptions.IgnoreReadOnlyFields = opcionesJson.Value.JsonSerializerOptions.IgnoreReadOnlyFields;
                        configure.JsonSerializerOptions.IncludeFields = opcionesJson.Value.JsonSerializerOptions.IncludeFields;
                        configure.JsonSerializerOptions.MaxDepth = opcionesJson.Value.JsonSerializerOptions.MaxDepth;
                        configure.JsonSerializerOptions.NumberHandling = opcionesJson.Value.JsonSerializerOptions.NumberHandling;
                        configure.JsonSerializerOptions.PreferredObjectCreationHandling = opcionesJson.Value.JsonSerializerOptions.PreferredObjectCreationHandling;
                        configure.JsonSerializerOptions.PropertyNameCaseInsensitive = opcionesJson.Value.JsonSerializerOptions.PropertyNameCaseInsensitive;
                        configure.JsonSerializerOptions.PropertyNamingPolicy = opcionesJson.Value.JsonSerializerOptions.PropertyNamingPolicy;
                        configure.JsonSerializerOptions.ReadCommentHandling = opcionesJson.Value.JsonSerializerOptions.ReadCommentHandling;
                        configure.JsonSerializerOptions.ReferenceHandler = opcionesJson.Value.JsonSerializerOptions.ReferenceHandler;
                        configure.JsonSerializerOptions.TypeInfoResolver = opcionesJson.Value.JsonSerializerOptions.TypeInfoResolver;
                        configure.JsonSerializerOptions.TypeInfoResolverChain.Clear();
                        foreach (IJsonTypeInfoResolver resolver in opcionesJson.Value.JsonSerializerOptions.TypeInfoResolverChain)
                        {
                            configure.JsonSerializerOptions.TypeInfoResolverChain.Add(resolver);
                        }
                        configure.JsonSerializerOptions.UnknownTypeHandling = opcionesJson.Value.JsonSerializerOptions.UnknownTypeHandling;
                        configure.JsonSerializerOptions.UnmappedMemberHandling = opcionesJson.Value.JsonSerializerOptions.UnmappedMemberHandling;
                        configure.JsonSerializerOptions.WriteIndented = opcionesJson.Value.JsonSerializerOptions.WriteIndented;
                    });
                });
            })
            .AddJsonOptions(configure =>
            {
                // Camel-case names, enums written as strings, and a resolver carrying the modifier
                // from ExtensionesJsons; these are the values later copied into the route
                // container.
                configure.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                configure.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
                configure.JsonSerializerOptions.TypeInfoResolver = new DefaultJsonTypeInfoResolver
                {
                    Modifiers = { ExtensionesJsons.ConsiderReadWriteOnly() }
                };
            });
            // ODataQueryOptions<> parameters are mapped to an empty schema so Swagger does not
            // describe the query options type itself; the two operation filters are registered in
            // this order.
            p_builder.Services.Configure<SwaggerGenOptions>(options =>
            {
                options.MapType(
                    typeof(ODataQueryOptions<>),
                    () => new OpenApiSchema()
                );
                options.OperationFilter<ODataWrapperOperationFilter>();
                options.OperationFilter<ODataQueryParametersOperationFilter>();
            });
            return p_builder;
        }
        /// <summary>
        /// Prefijo is the route prefix; the empty default maps OData endpoints at the application
        /// root.
        /// </summary>
        public class OpcionesOData
        {
            public string Prefijo { get; set; } = "";
        }
        /// <summary>
        /// Builder is get-only and created with the options instance, so every Configure callback
        /// works on the same builder.
        /// </summary>
        public class OpcionesODataConventionModel
        {
            public ODataConventionModelBuilder Builder { get; } = new ODataConventionModelBuilder();
        }
        /// <summary>
        /// Filled by the Configure callback registered in ConfiguraOData; the AddOData callback
        /// still falls back to an empty convention model if it is null.
        /// </summary>
        public class OpcionesModeloEdm
        {
            public IEdmModel Modelo {get; set;}
        }
    }
}
