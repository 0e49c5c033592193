/*
 * Gives a slab support's direction: along X, along Y, or a single point.
 */
namespace ArmadoEstructural2025.Placement;

public enum SlabSupportOrientation
{
    AlongX,
    AlongY,
    Point
}
