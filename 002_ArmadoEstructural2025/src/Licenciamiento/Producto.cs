/*
 * Names the two product tiers in the Licenciamiento namespace: Basico and Pro.
 */
namespace Licenciamiento;

internal enum Producto
{
    Basico,
    Pro
}
