/*
 * Defines floor bar roles, corner bar modes and lap length modes; each defaults to its first
 * member.
 */
namespace ArmadoEstructural2025.ViewModels;

public enum FloorBarRole
{
    Primary,
    Secondary
}

public enum FloorCornerMode { TopAndBottom, TopOnly, None }

public enum FloorLapMode
{
    AciClassB,
    Diameters,
    Length
}
