using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Qué ha salido del armado: cuántas columnas se han podido reforzar, cuántos
/// elementos de cada tipo se han creado y los avisos para el usuario.
/// </summary>
public sealed class PlacementResult
{
    public int ColumnsReinforced { get; set; }
    /// <summary>
    /// Skipped columns are tallied apart from reinforced ones, so the two need not add up to the
    /// jobs given.
    /// </summary>
    public int ColumnsSkipped { get; set; }
    public int LongitudinalBars { get; set; }
    public int StirrupSets { get; set; }
    public int TieSets { get; set; }

    /// <summary>
    /// Counts created elements only; columns reinforced or skipped are not part of the total.
    /// </summary>
    public int TotalElements => LongitudinalBars + StirrupSets + TieSets;

    /// <summary>IDs de todas las barras creadas.</summary>
    public List<ElementId> CreatedIds { get; } = new();

    /// <summary>
    /// Problems are the app's own messages, kept apart from Revit's warnings.
    /// </summary>
    public List<string> Problems { get; } = new();

    /// <summary>Los avisos del propio Revit.</summary>
    public List<string> RevitWarnings { get; } = new();
}
