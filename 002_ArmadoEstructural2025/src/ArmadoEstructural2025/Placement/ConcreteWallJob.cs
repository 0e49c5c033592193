/*
 * Read-only record pairing a Revit host element with a concrete wall rebar plan and a text label,
 * all fixed at construction.
 */
using Autodesk.Revit.DB;

namespace ArmadoEstructural2025.Placement;

public sealed class ConcreteWallJob
{
    public ConcreteWallJob(Element host, ConcreteWallRebarPlan plan, string label)
    {
        Host = host;
        Plan = plan;
        Label = label;
    }

    public Element Host { get; }

    public ConcreteWallRebarPlan Plan { get; }

    public string Label { get; }
}
