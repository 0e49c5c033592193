/*
 * Labels the role of a wall bar, from verticals and jambs to lintels and sills.
 */
namespace ArmadoEstructural2025.Placement;

public enum WallBarRole
{
    Vertical,
    Jamb,
    Horizontal,
    BondBeam,
    Lintel,
    Sill
}
