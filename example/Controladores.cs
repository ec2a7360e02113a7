/*
 * Serves products and categories as OData entity sets and products again as plain JSON, all
 * reading and writing one shared Almacen store injected into each controller. The OData GET
 * actions take parsed query options and apply them to the in-memory lists. The attributes set
 * which query options each action accepts. The plain controller echoes what JSON binding produces
 * outside OData.
 */
using Dalrazo.OData.Atributos;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Query.Validator;
using Microsoft.AspNetCore.OData.Routing.Controllers;

namespace Dalrazo.OData.Ejemplo
{
    public class ProductosController : ODataController
    {
        private readonly Almacen _almacen;

        public ProductosController(Almacen p_almacen)
        {
            _almacen = p_almacen;
        }

        [HttpGet]
        [FiltrosOData]
        public ActionResult<IEnumerable<Producto>> Get(ODataQueryOptions<Producto> p_opciones)
        {
            // Validate throws on options that break the given settings; the example tests send
            // $top=100000 here and expect success.
            p_opciones.Validate(new ODataValidationSettings());
            // ApplyTo runs filter, order, skip, top, select and expand over the list; with $select
            // or $expand the items are shaped results rather than Producto instances.
            return Ok(p_opciones.ApplyTo(_almacen.Productos.AsQueryable()));
        }

        /// <summary>
        /// El enrutamiento por convenciones de OData exige el nombre "key".
        /// </summary>
        [HttpGet]
        public ActionResult<Producto> Get(int key)
        {
            Producto producto = _almacen.Productos.FirstOrDefault(p => p.Id == key);
            // A missing key gives 404; otherwise the Producto converts implicitly to the
            // ActionResult.
            return producto == null ? NotFound() : producto;
        }

        [HttpPost]
        public ActionResult<Producto> Post([FromBody] Producto p_producto)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The new Id is one above the current maximum: seeded ids 1, 2, 3 give 4, and the next
            // post gives 5, because the store is kept between requests.
            p_producto.Id = _almacen.Productos.Max(p => p.Id) + 1;
            _almacen.Productos.Add(p_producto);
            return p_producto;
        }
    }

    public class CategoriasController : ODataController
    {
        private readonly Almacen _almacen;

        public CategoriasController(Almacen p_almacen)
        {
            _almacen = p_almacen;
        }

        /// <summary>
        /// Only $select and $top are allowed here, and Swagger lists only those two for this route.
        /// </summary>
        [HttpGet]
        [FiltrosOData(AllowedQueryOptions.Select | AllowedQueryOptions.Top)]
        public ActionResult<IEnumerable<Categoria>> Get(ODataQueryOptions<Categoria> p_opciones)
        {
            return Ok(p_opciones.ApplyTo(_almacen.Categorias.AsQueryable()));
        }
    }

    /// <summary>
    /// Controlador JSON normal, fuera de OData.
    /// </summary>
    [ApiController]
    [Route("api/productos")]
    public class PlanoController : ControllerBase
    {
        private readonly Almacen _almacen;

        public PlanoController(Almacen p_almacen)
        {
            _almacen = p_almacen;
        }

        [HttpGet]
        public ActionResult<Producto> Get()
        {
            // Returns the first stored product, the seeded "Teclado" with Id 1.
            return _almacen.Productos[0];
        }

        [HttpPost]
        public ActionResult<Producto> Post(Producto p_producto)
        {
            // Echoes the bound body, so the response shows which members JSON input reading kept.
            return p_producto;
        }
    }
}
