using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

/// <summary>Muestra los totales de la clasificación DIOT por grupos relacionados.</summary>
public partial class DiotClassification
{
    /// <summary>Clasificación fiscal generada por el motor DIOT.</summary>
    [Parameter, EditorRequired]
    public DiotResult Result { get; set; } = default!;

    /// <summary>
    /// Known codes get a label; any other code is shown unchanged, so new types still appear
    /// without a label.
    /// </summary>
    private static string ThirdParty(string value) => value switch
    {
        "04" => "04 · Proveedor nacional",
        "05" => "05 · Proveedor extranjero",
        "15" => "15 · Proveedor global",
        _ => value
    };

    /// <summary>
    /// Same rule as ThirdParty: only these three codes are labelled and anything else passes
    /// through raw.
    /// </summary>
    private static string Operation(string value) => value switch
    {
        "03" => "03 · Servicios profesionales",
        "06" => "06 · Arrendamiento de inmuebles",
        "85" => "85 · Otros",
        _ => value
    };
}
