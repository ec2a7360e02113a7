/*
 * Drives the example app over HTTP through one WebApplicationFactory shared by the class fixture,
 * so every test hits the same singleton store and POSTs add products that later tests may see.
 * Tests check the metadata document, query option handling, which members OData reads and writes,
 * how the app's JSON options reach OData, the plain controller's JSON, and the Swagger document.
 * Some tests derive a factory with WithWebHostBuilder to change one option without touching the
 * shared one. The helpers at the end send requests, fail on non-success codes and walk the Swagger
 * JSON.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dalrazo.Configuraciones;
using Dalrazo.OData.Ejemplo;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Formatter.Serialization;
using Microsoft.AspNetCore.OData.Formatter.Value;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Xunit;

namespace Dalrazo.OData.Tests
{
    /// <summary>
    /// Trabajos que corren a través de la aplicación de ejemplo. Solo se leen los productos 1 a 3
    /// sembrados, porque las pruebas de POST añaden otros al mismo almacén.
    /// </summary>
    public class PruebasEjemplo : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _fabrica;

        public PruebasEjemplo(WebApplicationFactory<Program> p_fabrica)
        {
            _fabrica = p_fabrica;
        }

        [Fact]
        public async Task Metadata_sirve_los_conjuntos_bajo_el_prefijo_en_lower_camel_case()
        {
            // The route prefix is "odata", and property and navigation names appear in lower camel
            // case while set names stay as declared.
            string metadata = await _fabrica.CreateClient().GetStringAsync("/odata/$metadata");
            Assert.Contains("<EntitySet Name=\"Productos\"", metadata);
            Assert.Contains("<Property Name=\"nombre\"", metadata);
            Assert.Contains("<NavigationProperty Name=\"categoria\"", metadata);
        }

        [Fact]
        public async Task Opciones_de_consulta_se_aplican_sin_limite_de_top()
        {
            // Filter keeps products 1 and 3 (product 2 is Retirado, product 3 has the default
            // Activo); count is 2, taken before paging. Ordering by id desc gives 3, 1; skip 1
            // leaves product 1, and $top=100000 does not cut it.
            JsonNode respuesta = await Json(_fabrica, "/odata/Productos?$filter=id le 3 and estado eq 'Activo'&$orderby=id desc&$skip=1&$top=100000&$count=true&$select=id,nombre&$expand=categoria");
            Assert.Equal(2, (int)respuesta["@odata.count"]);
            JsonObject producto = Assert.Single(respuesta["value"].AsArray()).AsObject();
            // Only the selected members plus the expanded navigation come back, in that order.
            Assert.Equal(new[] { "id", "nombre", "categoria" }, producto.Select(p => p.Key));
            Assert.Equal(1, (int)producto["id"]);
            Assert.Equal("Hardware", (string)producto["categoria"]["nombre"]);
        }

        [Fact]
        public async Task Respuesta_OData_omite_miembros_de_solo_escritura_e_ignorados()
        {
            JsonArray productos = (await Json(_fabrica, "/odata/Productos?$filter=id le 3"))["value"].AsArray();
            // clave is write-only in Swagger terms and tipo is JsonIgnore, so neither is written.
            Assert.All(productos, p => Assert.False(p.AsObject().ContainsKey("clave") || p.AsObject().ContainsKey("tipo")));
            Assert.Equal("USB", (string)productos[0]["nota"]);
            // Product 2 has a null Nota, dropped by its WhenWritingNull condition.
            Assert.False(productos[1].AsObject().ContainsKey("nota"));
            // Only the derived product carries a type annotation.
            Assert.Equal("#Dalrazo.OData.Ejemplo.ProductoDigital", (string)productos[2]["@odata.type"]);
            // Un objeto sin tipo CLR usa la salida por defecto.
            IServiceProvider ruta = _fabrica.Services.GetRequiredService<IOptions<ODataOptions>>().Value.RouteComponents["odata"].ServiceProvider;
            IEdmModel modelo = ruta.GetRequiredService<IEdmModel>();
            IEdmEntityType tipo = (IEdmEntityType)modelo.FindType("Dalrazo.OData.Ejemplo.Producto");
            EdmEntityTypeReference referencia = new EdmEntityTypeReference(tipo, false);
            // An EdmEntityObject has no CLR type behind it, so the serializer must read the value
            // from the object's property dictionary.
            EdmEntityObject sinTipo = new EdmEntityObject(tipo);
            sinTipo.TrySetPropertyValue("nombre", "Libre");
            ODataResourceSerializer serializador = (ODataResourceSerializer)ruta.GetRequiredService<IODataSerializerProvider>().GetEdmTypeSerializer(referencia);
            ResourceContext contexto = new ResourceContext(new ODataSerializerContext { Model = modelo }, referencia, sinTipo);
            Assert.Equal("Libre", serializador.CreateStructuralProperty((IEdmStructuralProperty)tipo.FindProperty("nombre"), contexto).Value);
        }

        [Fact]
        public async Task Cuerpo_OData_ignora_solo_lectura_y_crea_el_tipo_del_discriminador()
        {
            // codigo is read-only, so it is dropped on input and comes back absent or null; the
            // base type gets no @odata.type.
            JsonNode basico = await Json(_fabrica, "/odata/Productos", "{\"nombre\":\"Raton\",\"codigo\":\"X\",\"clave\":\"s\"}");
            Assert.Null(basico["codigo"]);
            Assert.Null(basico["@odata.type"]);
            // The "digital" discriminator value builds a ProductoDigital, so url is kept.
            JsonNode digital = await Json(_fabrica, "/odata/Productos", "{\"tipo\":\"digital\",\"nombre\":\"Juego\",\"url\":\"u\"}");
            Assert.Equal("#Dalrazo.OData.Ejemplo.ProductoDigital", (string)digital["@odata.type"]);
            Assert.Equal("u", (string)digital["url"]);
            // An unknown discriminator value falls back to the base type instead of failing.
            JsonNode desconocido = await Json(_fabrica, "/odata/Productos", "{\"tipo\":\"otro\",\"nombre\":\"Cosa\"}");
            Assert.Null(desconocido["@odata.type"]);
        }

        [Fact]
        public async Task Cuerpo_OData_rechaza_un_tipo_derivado_fuera_del_modelo()
        {
            // Ignoring ProductoDigital removes it from the EDM model, so a body naming it must be
            // rejected with 400.
            WebApplicationFactory<Program> fabrica = _fabrica.WithWebHostBuilder(b => b.ConfigureServices(s =>
                s.Configure<ConfiguracionesOdata.OpcionesODataConventionModel>(o => o.Builder.Ignore<ProductoDigital>())));
            HttpResponseMessage respuesta = await fabrica.CreateClient().PostAsync("/odata/Productos", Contenido("{\"tipo\":\"digital\",\"nombre\":\"Juego\"}"));
            Assert.Equal(HttpStatusCode.BadRequest, respuesta.StatusCode);
            // An unknown discriminator value is still accepted as the base type in this reduced
            // model.
            Assert.Equal("Cosa", (string)(await Json(fabrica, "/odata/Productos", "{\"tipo\":\"otro\",\"nombre\":\"Cosa\"}"))["nombre"]);
        }

        [Fact]
        public async Task Opciones_JSON_de_la_aplicacion_llegan_a_OData()
        {
            // Product 3 has a null Codigo and the default Estado, yet both are written under the
            // default options.
            JsonObject producto = (await Json(_fabrica, "/odata/Productos(3)")).AsObject();
            Assert.True(producto.ContainsKey("codigo") && producto.ContainsKey("estado"));
            // WhenWritingDefault set on MVC JsonOptions must also apply to OData output: the null
            // codigo and the default enum estado disappear while nombre stays.
            WebApplicationFactory<Program> fabrica = _fabrica.WithWebHostBuilder(b => b.ConfigureServices(s =>
                s.Configure<JsonOptions>(o => o.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault)));
            producto = (await Json(fabrica, "/odata/Productos(3)")).AsObject();
            Assert.False(producto.ContainsKey("codigo") || producto.ContainsKey("estado"));
            Assert.Equal("Editor", (string)producto["nombre"]);
        }

        [Fact]
        public async Task Controlador_normal_usa_camel_case_enum_texto_y_solo_lectura_escritura()
        {
            // Enums are written as text and names in camel case; clave is write-only and not
            // written.
            JsonNode producto = await Json(_fabrica, "/api/productos");
            Assert.Equal("Activo", (string)producto["estado"]);
            Assert.Equal("Teclado", (string)producto["nombre"]);
            Assert.False(producto.AsObject().ContainsKey("clave"));
            // codigo is read-only and not bound, while the enum text "Retirado" is parsed.
            JsonNode devuelto = await Json(_fabrica, "/api/productos", "{\"nombre\":\"Raton\",\"codigo\":\"X\",\"estado\":\"Retirado\"}");
            Assert.Null(devuelto["codigo"]);
            Assert.Equal("Retirado", (string)devuelto["estado"]);
        }

        [Fact]
        public async Task Swagger_lista_las_opciones_de_consulta_que_permite_el_atributo()
        {
            JsonNode swagger = await Json(_fabrica, "/swagger/v1/swagger.json");
            // Productos accepts every option, listed in this order; Categorias lists $top before
            // $select whatever the attribute's flag order.
            Assert.Equal(new[] { "$filter", "$orderby", "$top", "$skip", "$count", "$select", "$expand" }, Parametros(swagger["paths"]["/odata/Productos"]["get"]));
            Assert.Equal(new[] { "$top", "$select" }, Parametros(swagger["paths"]["/odata/Categorias"]["get"]));
            JsonNode schemas = swagger["components"]["schemas"];
            // $count is described as a boolean limited to false and true.
            Assert.Equal("boolean", (string)schemas["ODataQuery.$count"]["type"]);
            Assert.Equal("[false,true]", schemas["ODataQuery.$count"]["enum"].ToJsonString());
            // Sorted ordinally, the schema keys contain no ProductoDigital entry and one
            // ODataQuery component for each option.
            Assert.Equal(new[] { "Categoria", "EstadoProducto", "ODataQuery.$count", "ODataQuery.$expand", "ODataQuery.$filter", "ODataQuery.$orderby", "ODataQuery.$select", "ODataQuery.$skip", "ODataQuery.$top", "Producto" },
                schemas.AsObject().Select(s => s.Key).Order(StringComparer.Ordinal));
        }

        [Fact]
        public async Task Swagger_envuelve_las_respuestas_de_los_controladores_OData()
        {
            JsonNode paths = (await Json(_fabrica, "/swagger/v1/swagger.json"))["paths"];
            JsonNode coleccion = Esquema(paths["/odata/Productos"]["get"]);
            // OData collections are wrapped in an object with context, count and value.
            Assert.Equal(new[] { "@odata.context", "@odata.count", "value" }, coleccion["properties"].AsObject().Select(p => p.Key));
            // A single entity is an allOf of a context object and the Producto schema.
            JsonNode entidad = Esquema(paths["/odata/Productos({key})"]["get"]);
            Assert.Equal("string", (string)entidad["allOf"][0]["properties"]["@odata.context"]["type"]);
            Assert.Equal("#/components/schemas/Producto", (string)entidad["allOf"][1]["$ref"]);
            // The plain controller's response is not wrapped.
            Assert.Equal("#/components/schemas/Producto", (string)Esquema(paths["/api/productos"]["get"])["$ref"]);
        }

        [Fact]
        public async Task Swagger_oculta_el_controlador_de_metadata()
        {
            JsonObject paths = (await Json(_fabrica, "/swagger/v1/swagger.json"))["paths"].AsObject();
            // Neither the metadata path nor the bare prefix path appears.
            Assert.DoesNotContain(paths, p => p.Key.Contains("$metadata") || p.Key == "/odata");
            Assert.Contains(paths, p => p.Key == "/odata/Productos");
        }

        private static async Task<JsonNode> Json(WebApplicationFactory<Program> p_fabrica, string p_url, string p_cuerpo = null)
        {
            HttpClient cliente = p_fabrica.CreateClient();
            // A null body means GET, any other body means POST.
            HttpResponseMessage respuesta = p_cuerpo == null ? await cliente.GetAsync(p_url) : await cliente.PostAsync(p_url, Contenido(p_cuerpo));
            // Any non-success status throws, which fails the calling test.
            respuesta.EnsureSuccessStatusCode();
            return JsonNode.Parse(await respuesta.Content.ReadAsStringAsync());
        }

        private static StringContent Contenido(string p_cuerpo) => new StringContent(p_cuerpo, Encoding.UTF8, "application/json");

        /// <summary>
        /// Parameter names in the order the document lists them.
        /// </summary>
        private static IEnumerable<string> Parametros(JsonNode p_operacion) => p_operacion["parameters"].AsArray().Select(p => (string)p["name"]);

        /// <summary>
        /// The schema of the 200 application/json response of one operation.
        /// </summary>
        private static JsonNode Esquema(JsonNode p_operacion) => p_operacion["responses"]["200"]["content"]["application/json"]["schema"];
    }
}
