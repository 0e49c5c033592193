using Autodesk.Revit.DB;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Pairs a slab with the plan computed for its own outline and a label for its messages.
/// </summary>
public sealed class SlabJob
{
    public SlabJob(Element slab, SlabRebarPlan plan, string label)
    {
        Slab = slab;
        Plan = plan;
        Label = label;
    }

    public Element Slab { get; }

    public SlabRebarPlan Plan { get; }

    public string Label { get; }
}
