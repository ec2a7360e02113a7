namespace Dalrazo.OData.Extensiones;

/// <summary>
/// Packs several strings into one using | as separator, escaping % as %1 and | as %2.
/// </summary>
public static class ExtensionesSerializaciones 
{
    /// <summary>
    /// Serializar los valores pasados como argumentos
    /// </summary>
    public static string Serializa(params string[] p_valores)
    {
        // % is escaped first so that a literal %2 in the input becomes %12 and is not mistaken for
        // an escaped pipe; for example "a|b" and "5%" give "a%2b|5%1".
        var escapados = p_valores.Select(x => x.Replace("%", "%1").Replace("|", "%2"));
        return string.Join("|", escapados);
    }

    /// <summary>
    /// De-serializar el contenido en sus diferentes parámetros
    /// </summary>
    public static string[] Deserializa(string p_valor)
    {
        // The reverse replacements run in opposite order; an empty input yields a single empty
        // value.
        var valores = p_valor.Split("|");
        return valores.Select(x => x.Replace("%2", "|").Replace("%1", "%")).ToArray();
    }    
}
