/*
 * Picks the boundary criterion; unlike the other criteria, its default value zero is AciSpecial.
 */
namespace ArmadoEstructural2025.ViewModels;

public enum BoundaryCriterion
{
    AciSpecial,
    AciOrdinary,
    Manual
}
