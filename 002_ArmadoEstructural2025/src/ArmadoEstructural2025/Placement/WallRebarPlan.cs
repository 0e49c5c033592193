namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Armado calculado para un muro de bloques, en milímetros. Las listas se crean vacías y se llenan
/// en su sitio.
/// </summary>
public sealed class WallRebarPlan
{
    public double LengthMm { get; set; }
    public double ThicknessMm { get; set; }
    public double HeightMm { get; set; }

    public List<WallOpening> Openings { get; } = new List<WallOpening>();
    public List<WallBarSet> BarSets { get; } = new List<WallBarSet>();
    public List<string> Notes { get; } = new List<string>();
}
