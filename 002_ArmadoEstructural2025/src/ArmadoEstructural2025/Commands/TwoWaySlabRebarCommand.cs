/*
 * Supplies FloorSlabKind.TwoWay as the Kind that the inherited FloorSlabRebarCommandBase logic
 * receives, overriding nothing else.
 */
using Autodesk.Revit.Attributes;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.Commands;

/// <summary>Arma losas en dos direcciones.</summary>
[Transaction(TransactionMode.Manual)]
public class TwoWaySlabRebarCommand : FloorSlabRebarCommandBase
{
    protected override FloorSlabKind Kind => FloorSlabKind.TwoWay;
}
