using Autodesk.Revit.DB;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// El trabajo de armado de UNA columna concreta: su instancia, el plan ya
/// calculado y la etiqueta con la que aparecerá en los avisos.
/// </summary>
public sealed class ColumnJob
{
    /// <summary>
    /// The label is only what identifies the column in messages; it is not checked against the
    /// instance.
    /// </summary>
    public ColumnJob(FamilyInstance column, ColumnRebarPlan plan, string label)
    {
        Column = column;
        Plan = plan;
        Label = label;
    }

    /// <summary>
    /// The plan is already computed, so placing a column does not recompute it from this instance.
    /// </summary>
    public FamilyInstance Column { get; }
    public ColumnRebarPlan Plan { get; }
    public string Label { get; }
}
