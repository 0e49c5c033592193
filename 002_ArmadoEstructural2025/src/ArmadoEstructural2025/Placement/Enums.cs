/*
 * Named choices with fixed integer values that placement code uses for bar layers, footing bar
 * directions, footing kinds, footing mats and slab bar roles.
 */
namespace ArmadoEstructural2025.Placement
{
    public enum BeamBarLayer
    {
        Top = 0,
        Bottom = 1,
        Side = 2,
    }

    public enum FootingBarDirection
    {
        AlongX = 0,
        AlongY = 1,
    }

    public enum FootingKind
    {
        Isolated = 0,
        Wall = 1,
    }

    public enum FootingMat
    {
        Bottom = 0,
        Top = 1,
    }

    public enum SlabBarRole
    {
        Continuous = 0,
        SupportTop = 1,
        Distribution = 2,
        BentUp = 3,
        Corner = 4,
    }
}
