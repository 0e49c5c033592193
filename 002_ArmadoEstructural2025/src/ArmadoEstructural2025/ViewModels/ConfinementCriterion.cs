/*
 * Confinement criterion with no non-seismic option; Manual is the default value zero.
 */
namespace ArmadoEstructural2025.ViewModels;

public enum ConfinementCriterion
{
    Manual,
    AciSpecial,
    AciIntermediate
}
