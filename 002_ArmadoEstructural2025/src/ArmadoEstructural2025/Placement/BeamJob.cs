using Autodesk.Revit.DB;

namespace ArmadoEstructural2025.Placement;

/// <summary>A beam host paired with its strict detailing plan.</summary>
public sealed class BeamJob
{
    /// <summary>
    /// A beam is kept together with its plan and a label for reporting.
    /// </summary>
    public BeamJob(FamilyInstance beam, BeamRebarPlan plan, string label)
    {
        Beam = beam;
        Plan = plan;
        Label = label;
    }

    public FamilyInstance Beam { get; }
    public BeamRebarPlan Plan { get; }
    public string Label { get; }
}
