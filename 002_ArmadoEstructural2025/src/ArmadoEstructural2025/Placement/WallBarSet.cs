namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Un conjunto de barras rectas iguales de un muro de bloques, en milímetros del marco del muro
/// (x a lo largo, y a través del espesor, z hacia arriba desde la base).
///   Vertical o jamba: barras en z de StartMm a EndMm, a la profundidad YMm; Count barras a lo largo
///   de x desde FirstPositionMm cada SpacingMm; StartLegMm es la pata inferior.
///   Horizontal, viga de coronación, dintel o alféizar: barras en x de StartMm a EndMm a la altura
///   ElevationMm; Count barras a través de y desde FirstPositionMm cada SpacingMm; las patas bajan.
/// </summary>
public sealed class WallBarSet
{
    public string Description { get; set; } = "";
    public WallBarRole Role { get; set; }
    public long BarTypeId { get; set; }
    public double DiameterMm { get; set; }
    public double StartMm { get; set; }
    public double EndMm { get; set; }
    public double ElevationMm { get; set; }
    public double YMm { get; set; }
    public double StartLegMm { get; set; }
    public double EndLegMm { get; set; }
    public double FirstPositionMm { get; set; }
    public int Count { get; set; }
    public double SpacingMm { get; set; }

    public bool IsVertical => Role is WallBarRole.Vertical or WallBarRole.Jamb;

    /// <summary>Largo desarrollado de una barra del conjunto, con sus patas.</summary>
    public double BarLengthMm => EndMm - StartMm + StartLegMm + EndLegMm;
}
