/*
 * Checks library behaviour by building a WebApplication without starting a server and reading the
 * resolved ODataOptions. One helper builds each app with an in-memory configuration prefix, an
 * optional code action, an optional section key and optional extra services. The tests cover where
 * the route prefix comes from, a round trip of the string list serialization, and adding a
 * convention registered in the container.
 */
using Dalrazo.Configuraciones;
using Dalrazo.OData.Configuraciones;
using Dalrazo.OData.Extensiones;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Routing.Conventions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Dalrazo.OData.Tests
{
    /// <summary>
    /// Trabajos de la librería que no necesitan un servidor web.
    /// </summary>
    public class PruebasLibreria
    {
        [Fact]
        public void ConfiguraOData_toma_el_prefijo_de_la_configuracion_y_la_accion_lo_sustituye()
        {
            // Section "OData" reads the configured prefix; the action's value replaces it; with no
            // section key the prefix is empty. Each case yields exactly one route component.
            Assert.Equal("desdeConfiguracion", OpcionesConstruidas(null, "OData").RouteComponents.Keys.Single());
            Assert.Equal("desdeCodigo", OpcionesConstruidas(o => o.Prefijo = "desdeCodigo", "OData").RouteComponents.Keys.Single());
            Assert.Equal("", OpcionesConstruidas(null, null).RouteComponents.Keys.Single());
        }

        [Fact]
        public void Serializa_y_Deserializa_devuelven_los_valores_originales()
        {
            // Values include a pipe, percent signs, a literal "%2" and an empty string, all of
            // which must survive the round trip unchanged.
            string[] valores = { "a|b", "5%", "literal %2", "" };
            Assert.Equal(valores, ExtensionesSerializaciones.Deserializa(ExtensionesSerializaciones.Serializa(valores)));
        }

        [Fact]
        public void ConfiguradorODataOptionsConvention_anade_la_convencion_registrada()
        {
            ConvencionPrueba convencion = new ConvencionPrueba();
            ODataOptions opciones = OpcionesConstruidas(null, "OData", p_servicios =>
            {
                p_servicios.AddSingleton(convencion);
                // The configurer resolves the registered convention instance and adds it, so the
                // same object appears in Conventions.
                p_servicios.AddSingleton<IConfigureOptions<ODataOptions>, ConfiguradorODataOptionsConvention<ConvencionPrueba>>();
            });
            Assert.Contains(convencion, opciones.Conventions);
        }

        private static ODataOptions OpcionesConstruidas(Action<ConfiguracionesOdata.OpcionesOData> p_accion, string p_clave, Action<IServiceCollection> p_servicios = null)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            // Configuration must be in place before ConfiguraOData reads it.
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string> { ["OData:Prefijo"] = "desdeConfiguracion" });
            builder.ConfiguraOData(p_accion, p_clave);
            p_servicios?.Invoke(builder.Services);
            using WebApplication app = builder.Build();
            // The options value is read before the app is disposed at the end of this method.
            return app.Services.GetRequiredService<IOptions<ODataOptions>>().Value;
        }

        /// <summary>
        /// Matches no controller or action, so it only has to be present in the conventions list.
        /// </summary>
        public class ConvencionPrueba : IODataControllerActionConvention
        {
            public int Order => 0;

            public bool AppliesToController(ODataControllerActionContext p_contexto) => false;

            public bool AppliesToAction(ODataControllerActionContext p_contexto) => false;
        }
    }
}
