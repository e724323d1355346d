/*
 * Tests DesktopSession through sign-in: SignedIn builds a started session with one selected
 * taxpayer for other tests, and the fact walks one session from signed-out through start,
 * selection, a refused selection, a catalogue swap and Clear, counting Changed events and checking
 * Revision.
 */
using CalnoTia.Objetos.Licencias;
using ObleNo.Application.Access;

namespace ObleNo.Tests;

public class SessionTests
{
    /// <summary>
    /// The taxpayer passed to Start and the catalogue entry in the instance share ID 1 and the RFC,
    /// so SelectTaxpayer(1) finds the taxpayer.
    /// </summary>
    internal static DesktopSession SignedIn(string license = "Cloud", string rfc = "AAA010101AAA")
    {
        var instance = new oInstancia { Us = new oUs { ID = 7, TipoLicencia = license, LimiteRFCs = 2 } };
        instance.lstUsuarioContribuyente = [new oUsuarioContribuyente { ID = 1, RFC = rfc, RazonSocial = "Empresa Demo", Regimen = "601 - General" }];
        var session = new DesktopSession();
        session.Start("usuario", "Usuario", "device", DateTime.Now.AddDays(30), [new Taxpayer(1, rfc, "Empresa Demo")], instance);
        session.SelectTaxpayer(1);
        return session;
    }

    [Fact]
    public void Session_revision_moves_and_clearing_signs_out()
    {
        var session = new DesktopSession();
        // Before Start the session is not signed in, so RequireAccess throws.
        Assert.Throws<WorkflowException>(session.RequireAccess);
        var changes = 0;
        session.Changed += () => changes++;
        var instance = new oInstancia { Us = new oUs { TipoLicencia = "Plus" } };
        instance.lstUsuarioContribuyente = [new oUsuarioContribuyente { ID = 3, RFC = "AAA010101AAA", RazonSocial = "Demo" }];
        session.Start("u", "U", "d", DateTime.Now.AddDays(1), [new Taxpayer(3, "AAA010101AAA", "Demo")], instance);
        var started = session.Revision;
        session.SelectTaxpayer(3);
        Assert.True(session.Revision > started);
        // 99 is in neither the taxpayer list nor the catalogue, so the selection is refused.
        Assert.Throws<WorkflowException>(() => session.SelectTaxpayer(99));
        session.UpdateCatalog([new oUsuarioContribuyente { ID = 4, RFC = "BBB020202BBB", RazonSocial = "Otra" }]);
        // The new catalogue holds only ID 4, so the taxpayer selected as 3 is dropped.
        Assert.Null(session.SelectedTaxpayer);
        session.Clear();
        Assert.False(session.IsAuthenticated);
        Assert.Throws<WorkflowException>(session.RequireAccess);
        // Four events come from Start, the accepted selection, the catalogue update and Clear; the
        // refused selection is expected to raise none.
        Assert.Equal(4, changes);
    }
}
