namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Armado calculado para una losa, en milímetros locales. Las listas se crean vacías y se llenan en su
/// sitio.
/// </summary>
public sealed class SlabRebarPlan
{
    public SlabOutline Outline { get; set; }
    public double ThicknessMm { get; set; }
    public List<SlabBarSet> BarSets { get; } = new List<SlabBarSet>();
    public List<string> Notes { get; } = new List<string>();
}
