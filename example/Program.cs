/*
 * Sets up OData through the library extension, declares the Productos and Categorias entity sets,
 * registers one shared store, adds Swagger generation and maps the controllers.
 */
using Dalrazo.Configuraciones;
using Dalrazo.OData.Ejemplo;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.ConfiguraOData();
builder.Services.Configure<ConfiguracionesOdata.OpcionesODataConventionModel>(o =>
{
    o.Builder.EntitySet<Producto>("Productos");
    o.Builder.EntitySet<Categoria>("Categorias");
});
builder.Services.AddSingleton<Almacen>();
builder.Services.AddSwaggerGen();

WebApplication app = builder.Build();
app.UseSwagger();
app.MapControllers();
app.Run();
