// Stand-in for the vendor's HTTPS API (see Program.cs): licence server routes (always refusing).
using CalnoTia.Objetos.Licencias;
using ObleNo.Contracts;

namespace StandIn.Api;

/// <summary>
/// The licence server: every Licencias/ route refuses, whatever the key, device, setting or date.
/// Tests and tries begin behind it by calling DesktopSession.Start themselves.
/// </summary>
public static class Licencias
{
    public const string Refusal = "Licencia no válida para este equipo.";

    public static void Map(RouteGroupBuilder api)
    {
        api.MapMethods("Licencias/{**route}", ["GET", "POST", "PUT"], () => new ApiReply<oInstancia> { Exito = 0, Mensaje = Refusal });
    }
}
