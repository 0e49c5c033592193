namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Un conjunto de barras rectas iguales de una zapata, en milímetros desde la esquina mínima de su cara
/// inferior: las barras AlongX van a lo largo de L y las AlongY a lo largo de B, desde BarStartMm hasta
/// BarEndMm a ElevationMm sobre la cara inferior; se repiten Count veces a través, desde
/// FirstPositionMm cada SpacingMm. Las patas suben en la parrilla inferior y bajan en la superior.
/// </summary>
public sealed class FootingBarSet
{
    public string Description { get; set; } = "";
    public FootingMat Mat { get; set; }
    public FootingBarDirection Direction { get; set; }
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
