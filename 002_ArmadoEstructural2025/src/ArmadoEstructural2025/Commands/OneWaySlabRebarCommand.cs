/*
 * Selects the one-way slab kind for the inherited FloorSlabRebarCommandBase logic through the
 * overridden Kind property.
 */
using Autodesk.Revit.Attributes;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.Commands;

/// <summary>Arma losas en una dirección.</summary>
[Transaction(TransactionMode.Manual)]
public class OneWaySlabRebarCommand : FloorSlabRebarCommandBase
{
    protected override FloorSlabKind Kind => FloorSlabKind.OneWay;
}
