/*
 * Names the three kinds of element a slab support can be: beam, wall or column.
 */
namespace ArmadoEstructural2025.Placement;

public enum SlabSupportKind
{
    Beam,
    Wall,
    Column
}
