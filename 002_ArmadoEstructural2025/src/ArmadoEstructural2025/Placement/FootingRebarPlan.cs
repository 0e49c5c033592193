namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Armado calculado para una zapata de largo L (LengthMm), ancho B (WidthMm) y canto h (ThicknessMm). Las
/// listas se crean vacías y se llenan en su sitio.
/// </summary>
public sealed class FootingRebarPlan
{
    public FootingKind Kind { get; set; }
    public double LengthMm { get; set; }
    public double WidthMm { get; set; }
    public double ThicknessMm { get; set; }
    public List<FootingBarSet> BarSets { get; } = new List<FootingBarSet>();
    public List<string> Notes { get; } = new List<string>();
}
