/*
 * Lists the five result kinds in the Licenciamiento namespace; Valida is the default value zero.
 */
namespace Licenciamiento;

internal enum TipoResultado
{
    Valida,
    NecesitaSesion,
    Rechazada,
    SinConexion,
    Error
}
