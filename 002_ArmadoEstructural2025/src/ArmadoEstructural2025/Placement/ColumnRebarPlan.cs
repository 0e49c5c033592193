/*
 * Plain data holders for a column's reinforcement layout. A ColumnRebarPlan collects longitudinal
 * bars, closed stirrup loops, tie segments and story spans, plus stirrup and hook settings that
 * apply plan-wide. The element objects are read-only once built. The plan's lists, its settable
 * properties and each StorySpan's Runs list are filled in after construction. No placement logic
 * lives here.
 */
using System.Collections.Generic;
using System.Windows;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.Placement;

public sealed class ColumnRebarPlan
{
    public List<ColumnBar> LongitudinalBars { get; } = new();

    public List<StirrupLoop> ClosedStirrups { get; } = new();

    public List<TieSegment> Ties { get; } = new();

    public List<StorySpan> Stories { get; } = new();

    public double TopCoverMm { get; set; }

    public long StirrupBarTypeId { get; set; }

    public double StirrupDiameterMm { get; set; }

    public int HookAngle { get; set; }

    public double HookLengthMm { get; set; }

    public double CircularHoopRadiusMm { get; set; }

    /// <summary>
    /// A positive hoop radius marks the column as circular. The default 0, or any negative value,
    /// makes this false.
    /// </summary>
    public bool IsCircular => CircularHoopRadiusMm > 0.0;
}

public sealed class ColumnBar
{
    public ColumnBar(Point position, long barTypeId, double diameterMm, double bottomExtensionMm, double topExtensionMm)
    {
        Position = position;
        BarTypeId = barTypeId;
        DiameterMm = diameterMm;
        BottomExtensionMm = bottomExtensionMm;
        TopExtensionMm = topExtensionMm;
    }

    public Point Position { get; }

    public long BarTypeId { get; }

    public double DiameterMm { get; }

    public double BottomExtensionMm { get; }

    public double TopExtensionMm { get; }
}

public sealed class StirrupLoop
{
    public StirrupLoop(string description, IEnumerable<Point> vertices)
    {
        Description = description;
        // Copies the vertices into a new list, so later changes to the caller's sequence do not
        // alter this loop. A null sequence throws ArgumentNullException.
        Vertices = new List<Point>(vertices);
    }

    public string Description { get; }

    public List<Point> Vertices { get; }
}

public sealed class TieSegment
{
    /// <summary>
    /// Stores the segment's own endpoints separately from the positions and diameters of the bars
    /// at each end.
    /// </summary>
    public TieSegment(string description, Point start, Point end, Point barStart, Point barEnd, double barStartDiameterMm, double barEndDiameterMm)
    {
        Description = description;
        Start = start;
        End = end;
        BarStart = barStart;
        BarEnd = barEnd;
        BarStartDiameterMm = barStartDiameterMm;
        BarEndDiameterMm = barEndDiameterMm;
    }

    public string Description { get; }

    public Point Start { get; }

    public Point End { get; }

    public Point BarStart { get; }

    public Point BarEnd { get; }

    public double BarStartDiameterMm { get; }

    public double BarEndDiameterMm { get; }
}

public sealed class StorySpan
{
    /// <summary>
    /// Starts empty and is filled after construction; the list can change, but the property cannot
    /// be pointed at another list.
    /// </summary>
    public List<StirrupRun> Runs { get; } = new();

    public StorySpan(string name, double baseElevationMm, double topElevationMm)
    {
        Name = name;
        BaseElevationMm = baseElevationMm;
        TopElevationMm = topElevationMm;
    }

    public string Name { get; }

    public double BaseElevationMm { get; }

    public double TopElevationMm { get; }

    /// <summary>
    /// Computed on every read, not stored. For example, base 3000 and top 6200 give 3200; a top
    /// below the base gives a negative height.
    /// </summary>
    public double HeightMm => TopElevationMm - BaseElevationMm;
}
