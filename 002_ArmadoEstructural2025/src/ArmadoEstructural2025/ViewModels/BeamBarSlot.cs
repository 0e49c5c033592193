using System.Windows;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels;

/// <summary>
/// Una barra longitudinal de la sección de la viga: su capa, su centro en mm respecto al centro de la
/// sección, su tipo (puede faltar) y su diámetro.
/// </summary>
public sealed class BeamBarSlot
{
    public BeamBarSlot(string description, BeamBarLayer layer, Point position, RebarOption type, double diameter)
    {
        Description = description;
        Layer = layer;
        Position = position;
        Type = type;
        Diameter = diameter;
    }

    public string Description { get; }
    public BeamBarLayer Layer { get; }
    public Point Position { get; }
    public RebarOption Type { get; }
    public double Diameter { get; }
}
