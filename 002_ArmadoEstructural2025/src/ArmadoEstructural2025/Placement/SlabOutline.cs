namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Contorno de una losa en milímetros locales: X a lo largo de <see cref="SlabGeometry.AxisX"/> desde 0
/// hasta LengthMm, Y a lo largo de AxisY desde 0 hasta WidthMm. Las listas se crean vacías y se llenan en
/// su sitio.
/// </summary>
public sealed class SlabOutline
{
    /// <summary>Anillo exterior; el sentido de giro es libre.</summary>
    public List<SlabPoint> Boundary { get; } = new List<SlabPoint>();
    /// <summary>Un anillo por hueco.</summary>
    public List<List<SlabPoint>> Openings { get; } = new List<List<SlabPoint>>();

    public double ThicknessMm { get; set; }
    public double LengthMm { get; set; }
    public double WidthMm { get; set; }
    /// <summary>Área neta; 0 cuando no se conoce.</summary>
    public double AreaM2 { get; set; }
    public bool IsRectangular { get; set; }

    /// <summary>Vigas, muros y columnas bajo la losa, que llena <see cref="FloorSlabSupportReader"/>.</summary>
    public List<SlabSupport> Supports { get; } = new List<SlabSupport>();
    public bool SupportsRead { get; set; }
    /// <summary>Avisos de la lectura de apoyos.</summary>
    public List<string> ReadNotes { get; } = new List<string>();
}
