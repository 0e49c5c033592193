/*
 * Selects the beam confinement criterion: manual, or ACI special, intermediate or non-seismic.
 */
namespace ArmadoEstructural2025.ViewModels;

public enum BeamConfinementCriterion
{
    Manual,
    AciSpecial,
    AciIntermediate,
    AciNonSeismic
}
