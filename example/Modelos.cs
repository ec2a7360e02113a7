using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OData.Ejemplo
{
    public enum EstadoProducto
    {
        Activo,
        Retirado
    }

    /// <summary>
    /// Entidad base: el discriminador "tipo" elige el tipo derivado al leer un cuerpo.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "tipo")]
    [JsonDerivedType(typeof(ProductoDigital), "digital")]
    public class Producto
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public EstadoProducto Estado { get; set; }
        [SwaggerSchema(WriteOnly = true)]
        public string Clave { get; set; }
        [SwaggerSchema(ReadOnly = true)]
        public string Codigo { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Nota { get; set; }
        /// <summary>
        /// Declarado para que el lector OData acepte el discriminador; JsonIgnore evita que choque
        /// con el discriminador de System.Text.Json.
        /// </summary>
        [JsonIgnore]
        public string Tipo { get; set; }
        public Categoria Categoria { get; set; }
    }

    public class ProductoDigital : Producto
    {
        public string Url { get; set; }
    }

    public class Categoria
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
    }

    /// <summary>
    /// Datos en memoria del ejemplo.
    /// </summary>
    public class Almacen
    {
        public List<Categoria> Categorias { get; } = new List<Categoria>
        {
            new Categoria { Id = 1, Nombre = "Hardware" },
            new Categoria { Id = 2, Nombre = "Software" }
        };
        public List<Producto> Productos { get; } = new List<Producto>();

        public Almacen()
        {
            Productos.Add(new Producto { Id = 1, Nombre = "Teclado", Clave = "k1", Codigo = "P-1", Nota = "USB", Categoria = Categorias[0] });
            Productos.Add(new Producto { Id = 2, Nombre = "Monitor", Estado = EstadoProducto.Retirado, Clave = "k2", Codigo = "P-2", Categoria = Categorias[0] });
            Productos.Add(new ProductoDigital { Id = 3, Nombre = "Editor", Clave = "k3", Url = "http://localhost/editor", Categoria = Categorias[1] });
        }
    }
}
