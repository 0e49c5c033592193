/*
 * Selects how a bar diameter is written: Revit name, millimetres, fractional inches or bar number.
 */
namespace ArmadoEstructural2025.ViewModels;

public enum DiameterFormat
{
    RevitName,
    Millimeters,
    FractionalInches,
    BarNumber
}
