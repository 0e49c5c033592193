/*
 * Holds floor slab choices: one- or two-way, detailing method, top bar mode and bar shape.
 */
namespace ArmadoEstructural2025.ViewModels;

public enum FloorSlabKind
{
    OneWay,
    TwoWay
}

public enum FloorDetailingMethod
{
    Modern,
    Traditional
}

public enum FloorTopMode
{
    SupportBars,
    Distribution,
    Continuous,
    None
}

public enum FloorBarShape
{
    Straight,
    BentUp
}
