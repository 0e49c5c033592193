/*
 * Holds footing choices for bar legs and for spacing by maximum distance or by count.
 */
namespace ArmadoEstructural2025.ViewModels;

public enum FootingLegMode
{
    None,
    Auto,
    Manual
}

public enum FootingSpacingMode
{
    MaxSpacing,
    Count
}
