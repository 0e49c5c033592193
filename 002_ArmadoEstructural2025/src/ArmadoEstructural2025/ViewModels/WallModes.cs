/*
 * Wall choices for the hook mode and for where horizontal bars go: in joints or bond beams.
 */
namespace ArmadoEstructural2025.ViewModels;

public enum WallHookMode
{
    None,
    Standard,
    Manual
}

public enum WallHorizontalPlacement
{
    Joint,
    BondBeam
}
