/*
 * Groups four small enums for bar end modes, bar groups, placement modes and sketch tools; each
 * defaults to its first member.
 */
namespace ArmadoEstructural2025.ViewModels;

public enum BarEndMode
{
    None,
    AciTension,
    AciCompression,
    AciLapTension,
    AciLapCompression,
    Manual
}

public enum BarGroup
{
    Corner,
    FaceX,
    FaceY
}

public enum PlacementMode
{
    TwoPoints,
    Sketch,
    Diameters
}

public enum SketchTool
{
    ClosedStirrup,
    Tie
}
