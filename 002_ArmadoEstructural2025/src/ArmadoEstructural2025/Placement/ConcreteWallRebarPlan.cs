using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ArmadoEstructural2025.Placement
{
    // Armado calculado para un muro, en milímetros.
    public sealed class ConcreteWallRebarPlan
    {
        /// <summary>
        /// These lists are created empty and never replaced, so callers fill them in place. An
        /// empty BarSets means the wall gets no straight or legged bars.
        /// </summary>
        public List<ConcreteWallBarSet> BarSets { get; } = new List<ConcreteWallBarSet>();
        public List<ConcreteWallStirrupSet> Stirrups { get; } = new List<ConcreteWallStirrupSet>();
        public List<ConcreteWallTieSet> Ties { get; } = new List<ConcreteWallTieSet>();
        public List<string> Notes { get; } = new List<string>();
        /// <summary>
        /// This holds the bar type as a raw element id value. It becomes an ElementId only when the
        /// type is looked up in the document.
        /// </summary>
        public long StirrupBarTypeId { get; set; }
        public double StirrupDiameterMm { get; set; }
        public double BoundaryBarDiameterMm { get; set; }
        public int HookAngle { get; set; }
        public double HookLengthMm { get; set; }
    }

    // Un conjunto de barras del muro: los puntos de la barra, la dirección en que
    // se reparte, la cantidad y la separación.
    public sealed class ConcreteWallBarSet
    {
        public ConcreteWallBarSet(string description, long barTypeId,
            IEnumerable<Point3D> points, Vector3D direction, int count, double spacingMm)
        {
            Description = description;
            BarTypeId = barTypeId;
            // The points are copied into a new list, so later changes to the caller's sequence do
            // not alter this set.
            Points = new List<Point3D>(points);
            Direction = direction;
            Count = count;
            SpacingMm = spacingMm;
        }

        public string Description { get; }
        public long BarTypeId { get; }
        public List<Point3D> Points { get; }
        public Vector3D Direction { get; }
        public int Count { get; }
        public double SpacingMm { get; }

        // Con más de dos puntos la barra tiene patas.
        public bool HasLegs => Points.Count > 2;
    }

    // Estribos de un muro: vértices en planta y los grupos en Z donde se repiten.
    public sealed class ConcreteWallStirrupSet
    {
        public ConcreteWallStirrupSet(string description, IEnumerable<Point> vertices)
        {
            Description = description;
            // The vertices are copied, so the caller's sequence can change afterwards without
            // affecting the stirrup outline.
            Vertices = new List<Point>(vertices);
        }

        public string Description { get; }

        public List<Point> Vertices { get; }
        /// <summary>
        /// Runs starts empty. A stirrup set with no runs places nothing along Z.
        /// </summary>
        public List<ConcreteWallZRun> Runs { get; } = new List<ConcreteWallZRun>();
    }

    // Un grupo de barras repetidas en Z: altura de arranque, cantidad y separación.
    public sealed class ConcreteWallZRun
    {
        public ConcreteWallZRun(string label, double startZ, int count, double spacingMm)
        {
            Label = label;
            StartZ = startZ;
            Count = count;
            SpacingMm = spacingMm;
        }

        public string Label { get; }
        public double StartZ { get; }
        public int Count { get; }
        public double SpacingMm { get; }
    }

    // Ganchos de cierre del muro: extremos, extremos de la barra y radio con que
    // abrazan a las barras.
    public sealed class ConcreteWallTieSet
    {
        /// <summary>
        /// Runs starts empty. Ties repeat only at the Z groups added here.
        /// </summary>
        public List<ConcreteWallZRun> Runs { get; } = new List<ConcreteWallZRun>();
        public ConcreteWallTieSet(string description, long barTypeId,
            Point start, Point end, Point barStart, Point barEnd, double wrapRadiusMm)
        {
            Description = description;
            BarTypeId = barTypeId;
            Start = start;
            End = end;
            BarStart = barStart;
            BarEnd = barEnd;
            WrapRadiusMm = wrapRadiusMm;
        }

        public string Description { get; }
        public long BarTypeId { get; }
        public Point Start { get; }
        public Point End { get; }
        public Point BarStart { get; }
        public Point BarEnd { get; }
        public double WrapRadiusMm { get; }
    }

}
