using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ArmadoEstructural2025.ViewModels;

public sealed class RebarOption : ObservableObject
{
    private string _label;

    /// <summary>
    /// diameter: group classification key (e.g. 20.0).
    /// bendDiameter: bend diameter for calculations; 0 = use nominal.
    /// </summary>
    public RebarOption(string revitName, double diameter, long typeId = -1L, double bendDiameter = 0)
    {
        RevitName  = revitName;
        Diameter   = diameter;
        TypeId     = typeId;
        BendDiameter = bendDiameter;
        _label     = revitName;
    }

    public string RevitName { get; }

    /// <summary>Nominal diameter — used as group classification key.</summary>
    public double Diameter { get; }

    /// <summary>
    /// Bend diameter. 0 means use Diameter instead.
    /// </summary>
    public double BendDiameter { get; }

    public long TypeId { get; }
    /// <summary>
    /// Options built without a type id get -1 and count as not taken from the model; any id of zero
    /// or more counts as from the model.
    /// </summary>
    public bool IsFromModel => TypeId >= 0;
    /// <summary>
    /// Only the label can change after construction, and the change is raised to bound views; it
    /// starts as the Revit name.
    /// </summary>
    public string Label   { get => _label; internal set => SetField(ref _label, value); }
    /// <summary>
    /// List controls show the label because they fall back to ToString.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class HookOption
{
    public HookOption(string name, int angle)
    {
        Name = name; Angle = angle;
    }
    public string Name  { get; }
    public int    Angle { get; }
    public override string ToString() => Name;
}

public sealed class LevelMark
{
    public LevelMark(string name, double elevation, double? modelElevation = null)
    {
        Name           = name;
        Elevation      = elevation;
        // When no model elevation is given, both heights match, e.g. new LevelMark("N1", 3.0)
        // gives 3.0 for each.
        ModelElevation = modelElevation ?? elevation;
    }
    public string Name            { get; }
    /// <summary>Display elevation.</summary>
    public double Elevation       { get; }
    /// <summary>Raw model elevation; defaults to the display elevation.</summary>
    public double ModelElevation  { get; }
}

public sealed class StoryRow
{
    public StoryRow(string name, string heightText) { Name = name; HeightText = heightText; }
    public string Name       { get; }
    public string HeightText { get; }
}

public sealed class StirrupShape
{
    /// <summary>Catalog shape. Bars are identified by 0-based index.</summary>
    public StirrupShape(IEnumerable<int> barIndices, bool isTie)
    {
        // The indices are copied, so later changes to the caller's sequence do not alter this
        // shape; a null argument throws here.
        BarIndices = barIndices.ToList().AsReadOnly();
        IsTie      = isTie;
        // Vertices is left empty rather than null so code reading it can iterate without a null
        // check; IsFree stays false here.
        Vertices   = new List<Point>(); // catalog shapes have no explicit 2D geometry
    }

    /// <summary>
    /// Free-drawn stirrup from its vertices. BarIndices is empty.
    /// </summary>
    private StirrupShape(IEnumerable<Point> vertices)
    {
        // A sketched stirrup never refers to catalog bars, so BarIndices is always empty rather
        // than null.
        BarIndices = new List<int>().AsReadOnly();
        Vertices   = vertices.ToList();
        IsFree     = true;
    }

    /// <summary>Create a free-drawn stirrup from polygon vertices.</summary>
    public static StirrupShape FromSketch(IEnumerable<Point> vertices) => new(vertices);

    /// <summary>Bars inside this stirrup (0-based). Empty for free shapes.</summary>
    public IReadOnlyList<int> BarIndices { get; }
    /// <summary>2D polygon vertices for free-drawn stirrups. Empty for catalog shapes.</summary>
    public List<Point> Vertices { get; }
    /// <summary>True if this stirrup was drawn by the user rather than from the catalog.</summary>
    public bool IsFree { get; }
    public bool IsTie { get; }
}
