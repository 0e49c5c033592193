namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Un conjunto de barras iguales de una losa, en milímetros locales: las barras van en la dirección
/// <see cref="Direction"/> desde BarStartMm hasta BarEndMm a ElevationMm sobre la cara inferior, y se
/// repiten Count veces a través, desde FirstPositionMm cada SpacingMm. Con <see cref="Profile"/> la barra
/// sigue ese perfil (X a lo largo de la barra, Y la altura) en vez de ir recta.
/// </summary>
public sealed class SlabBarSet
{
    public string Description { get; set; } = "";
    public FootingMat Mat { get; set; }
    public FootingBarDirection Direction { get; set; }
    public SlabBarRole Role { get; set; }
    public List<SlabPoint> Profile { get; set; }
    public long BarTypeId { get; set; }
    public double DiameterMm { get; set; }
    public double ElevationMm { get; set; }
    public double BarStartMm { get; set; }
    public double BarEndMm { get; set; }
    public double StartLegMm { get; set; }
    public double EndLegMm { get; set; }
    public double FirstPositionMm { get; set; }
    public int Count { get; set; }
    public double SpacingMm { get; set; }
}
