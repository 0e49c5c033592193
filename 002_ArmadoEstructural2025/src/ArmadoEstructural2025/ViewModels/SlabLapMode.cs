/*
 * Slab lap length is set either in diameters or as a direct length.
 */
namespace ArmadoEstructural2025.ViewModels;

public enum SlabLapMode
{
    Diameters,
    Length
}
