/*
 * Chooses how a beam bar's ends are finished; None is the default value zero.
 */
namespace ArmadoEstructural2025.ViewModels;

public enum BeamBarEndMode
{
    None,
    AciStraight,
    AciHook90,
    Manual,
    ManualHook90
}
