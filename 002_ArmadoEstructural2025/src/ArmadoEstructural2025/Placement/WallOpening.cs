namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Hueco de un muro (puerta, ventana o muesca del contorno) en milímetros del marco del muro:
/// X a lo largo del muro desde su inicio, Z hacia arriba desde su base.
/// </summary>
public sealed class WallOpening
{
    /// <summary>
    /// Openings that start within this height of the wall base are doors: nothing runs under them.
    /// It matches the 5 mm merge tolerance of <see cref="WallGeometry"/>, which gives Z0 = 0 for a notch at the base.
    /// </summary>
    private const double DoorToleranceMm = 5.0;

    public WallOpening(double x0, double x1, double z0, double z1)
    {
        X0 = x0;
        X1 = x1;
        Z0 = z0;
        Z1 = z1;
    }

    public double X0 { get; }
    public double X1 { get; }
    public double Z0 { get; }
    public double Z1 { get; }

    public double Width => X1 - X0;
    public double Height => Z1 - Z0;

    public bool IsDoor => Z0 <= DoorToleranceMm;
}
