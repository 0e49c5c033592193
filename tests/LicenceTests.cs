/*
 * Tests two licence rules offline: Licencia.Comprobar with no saved session, and
 * VerificadorFirma.Leer on a payload whose signature was not made for it.
 */
using Licenciamiento;
using Xunit;

namespace RevitRebar2025.Tests;

/// <summary>The licence rules that run without a window or a server; every command starts behind them.</summary>
public class LicenceTests
{
    [Fact]
    public void WithoutASavedSessionTheCheckAsksToSignInWithoutGoingOnline()
    {
        // With no saved session the result is NecesitaSesion, and LeerEstado shows no session for
        // Pro either.
        Resultado resultado = Licencia.Comprobar(Producto.Basico, false);

        Assert.Equal(TipoResultado.NecesitaSesion, resultado.Tipo);
        Assert.False(Licencia.LeerEstado(Producto.Pro).TieneSesion);
    }

    [Fact]
    public void ATamperedLicenceIsRefused()
    {
        // The payload carries Huella.Actual, so only the signature decides. A fixed 64-byte
        // signature and a null one both make Leer return null.
        string licencia = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            "{\"user_id\":\"u\",\"email\":\"a@b.c\",\"plan\":\"anual\",\"producto\":\"pro\",\"huella\":\"" + Huella.Actual +
            "\",\"emitida_el\":\"2026-01-01T00:00:00Z\",\"valida_hasta\":\"2099-01-01T00:00:00Z\"}"));
        string firma = Convert.ToBase64String(new byte[64]);

        Assert.Null(VerificadorFirma.Leer(licencia, firma));
        Assert.Null(VerificadorFirma.Leer(licencia, null));
    }
}
