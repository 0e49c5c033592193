/*
 * Declares the product tiers passed to the license check and the possible results of checking a
 * license.
 */
#pragma warning disable

namespace Licenciamiento
{
    internal enum Producto
    {
        Basico,
        Pro
    }

    /// <summary>Resultado de verificar la licencia.</summary>
    internal enum TipoResultado
    {
        Valida,
        NecesitaSesion,
        Rechazada,
        SinConexion,
        Error
    }
}
