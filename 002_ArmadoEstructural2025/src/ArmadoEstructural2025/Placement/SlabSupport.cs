namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Un apoyo bajo la losa (viga, muro o columna) con su huella en planta, en milímetros locales de la losa,
/// y las direcciones de barras a las que da apoyo.
/// </summary>
public sealed class SlabSupport
{
    public string Name { get; set; } = "";
    public SlabSupportKind Kind { get; set; }
    public SlabSupportOrientation Orientation { get; set; }
    public double MinX { get; set; }
    public double MaxX { get; set; }
    public double MinY { get; set; }
    public double MaxY { get; set; }
    public bool SupportsBarsAlongX { get; set; }
    public bool SupportsBarsAlongY { get; set; }
}
