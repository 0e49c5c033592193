using System.Collections.Generic;
using System.Windows;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Intención de armado de UNA viga: la geometría y los patrones, sin tocar
/// Revit todavía.
/// </summary>
public sealed class BeamRebarPlan
{
    public double LengthMm { get; set; }
    public double EndCoverMm { get; set; }

    /// <summary>Barras longitudinales de cada capa y cara.</summary>
    public List<BeamBar> LongitudinalBars { get; } = new();

    /// <summary>Estribos cerrados (lazo completo).</summary>
    public List<StirrupLoop> ClosedStirrups { get; } = new();

    /// <summary>Extremos de las barras: inicio y final de la viga.</summary>
    public BeamBarEnd StartEnd { get; set; } = new();
    /// <summary>
    /// Start and end are separate objects, so the two beam ends can carry different extensions and
    /// hooks.
    /// </summary>
    public BeamBarEnd EndEnd { get; set; } = new();

    /// <summary>Trozos de atado de la viga.</summary>
    public List<TieSegment> Ties { get; } = new();

    // Ángulo y longitud de los ganchos.
    public int HookAngle { get; set; }
    /// <summary>
    /// One hook angle and length serve the whole beam, not each end.
    /// </summary>
    public double HookLengthMm { get; set; }

    /// <summary>Cada serie de estribos de la viga.</summary>
    public List<StirrupRun> Runs { get; } = new();

    /// <summary>Tipo y ø de los estribos.</summary>
    public long StirrupBarTypeId { get; set; }
    /// <summary>
    /// Every stirrup run in the plan shares this one bar type and diameter.
    /// </summary>
    public double StirrupDiameterMm { get; set; }
}

/// <summary>
/// El extremo de una barra: la extensión en plano y el tramo plegado del
/// gancho cuando lo hay.
/// </summary>
public sealed class BeamBarEnd
{
    public double ExtensionMm { get; set; }
    /// <summary>
    /// Hook tail is the folded part beyond the straight extension; it applies only when the end has
    /// a hook.
    /// </summary>
    public double HookTailMm { get; set; }
}

/// <summary>Una barra longitudinal de la viga en su sección.</summary>
public sealed class BeamBar
{
    /// <summary>
    /// Position is the bar's point within the cross-section, not along the length; layer and
    /// diameter are fixed once built.
    /// </summary>
    public BeamBar(string description, BeamBarLayer layer, Point position, long barTypeId, double diameterMm)
    {
        Description = description;
        Layer = layer;
        Position = position;
        BarTypeId = barTypeId;
        DiameterMm = diameterMm;
    }

    public string Description { get; }
    public BeamBarLayer Layer { get; }
    public Point Position { get; }
    public long BarTypeId { get; }
    public double DiameterMm { get; }
}
