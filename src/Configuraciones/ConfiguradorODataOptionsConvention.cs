/*
 * Adds the injected convention of type T to ODataOptions.Conventions when the options system
 * builds ODataOptions, so it takes part in OData's routing of controllers and actions.
 */
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Routing.Conventions;
using Microsoft.Extensions.Options;

namespace Dalrazo.OData.Configuraciones;

public class ConfiguradorODataOptionsConvention<T> : IConfigureOptions<ODataOptions>
where T : IODataControllerActionConvention
{
    private readonly T _convention;

    public ConfiguradorODataOptionsConvention(T convention)
    {
        _convention = convention;
    }

    public void Configure(ODataOptions options)
    {
        options.Conventions.Add(_convention);
    }
}
