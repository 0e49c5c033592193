namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Punto de una losa en milímetros locales: en planta, X a lo largo de su eje X e Y a lo largo de su
/// eje Y; en el perfil de una camella, X a lo largo de la barra e Y la altura.
/// </summary>
public readonly struct SlabPoint
{
    public SlabPoint(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }
}
