using Autodesk.Revit.DB;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// El trabajo de armado de UN muro de bloques: el muro, el plan ya calculado para sus medidas y la
/// etiqueta con la que aparecerá en los avisos.
/// </summary>
public sealed class WallJob
{
    public WallJob(Wall wall, WallRebarPlan plan, string label)
    {
        Wall = wall;
        Plan = plan;
        Label = label;
    }

    public Wall Wall { get; }
    public WallRebarPlan Plan { get; }
    public string Label { get; }
}
