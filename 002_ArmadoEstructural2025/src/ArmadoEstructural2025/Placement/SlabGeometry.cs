using Autodesk.Revit.DB;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Local frame and outline of a slab (foundation slab or floor).
///   Origin      model XYZ of local (0, 0, 0): the min corner of the outline box, at the slab bottom
///   AxisX       horizontal unit vector along the longest straight edge of the outline
///   AxisY       BasisZ × AxisX
/// The outline, its openings and the thickness are in local millimetres.
/// </summary>
public sealed class SlabGeometry
{
    private SlabGeometry(XYZ origin, XYZ axisX, SlabOutline outline)
    {
        Origin = origin;
        AxisX = axisX;
        AxisY = XYZ.BasisZ.CrossProduct(axisX).Normalize();
        Outline = outline;
    }

    public XYZ Origin { get; }
    public XYZ AxisX { get; }
    public XYZ AxisY { get; }
    public SlabOutline Outline { get; }

    /// <summary>Model XYZ of a slab point given in millimetres from the slab origin.</summary>
    public XYZ ToModel(double xMm, double yMm, double zMm) =>
        Origin + AxisX * Mm(xMm) + AxisY * Mm(yMm) + XYZ.BasisZ * Mm(zMm);

    /// <summary>A floor of the Structural Foundations category.</summary>
    public static bool IsFoundationSlab(Element element) =>
        element is Floor && element.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralFoundation;

    /// <summary>A floor of the Floors category.</summary>
    public static bool IsElevatedSlab(Element element) =>
        element is Floor && element.Category?.BuiltInCategory == BuiltInCategory.OST_Floors;

    /// <summary>Reads the slab from its largest flat bottom face; on failure <paramref name="reason"/> says why in Spanish.</summary>
    public static SlabGeometry? TryRead(Element slab, out string? reason)
    {
        reason = null;
        if (slab == null || !slab.IsValidObject)
        {
            reason = "la losa ya no existe en el modelo";
            return null;
        }

        var solids = new List<Solid>();
        try
        {
            var options = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
            CollectSolids(slab.get_Geometry(options), solids, 0);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            solids.Clear();
        }

        if (solids.Count == 0)
        {
            reason = "no se pudo leer la geometría sólida de la losa";
            return null;
        }

        // The largest face whose normal points straight down is the slab bottom.
        PlanarFace bottom = solids
            .SelectMany(s => s.Faces.Cast<Face>())
            .OfType<PlanarFace>()
            .Where(f => f.FaceNormal.Z <= -0.999)
            .OrderByDescending(f => f.Area)
            .FirstOrDefault();
        if (bottom == null)
        {
            reason = "no tiene una cara inferior plana y horizontal";
            return null;
        }

        // Each loop as a ring of plan points; every curve's end point is skipped because the next
        // curve starts there.
        var rings = new List<List<XYZ>>();
        foreach (CurveLoop loop in bottom.GetEdgesAsCurveLoops())
        {
            var ring = new List<XYZ>();
            foreach (Curve curve in loop)
            {
                IList<XYZ> points = curve.Tessellate();
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    ring.Add(points[i]);
                }
            }

            if (ring.Count >= 3)
            {
                rings.Add(ring);
            }
        }

        if (rings.Count == 0)
        {
            reason = "no se pudo leer el contorno de la losa";
            return null;
        }

        // The outer loop is the one that encloses the largest area; the others are openings.
        List<XYZ> outer = rings.OrderByDescending(r => Math.Abs(PlanArea(r))).First();

        // AxisX follows the longest straight segment of the outline.
        XYZ axisX = XYZ.BasisX;
        double longest = 0;
        for (int i = 0; i < outer.Count; i++)
        {
            XYZ segment = outer[(i + 1) % outer.Count] - outer[i];
            segment = new XYZ(segment.X, segment.Y, 0);
            if (segment.GetLength() > longest)
            {
                longest = segment.GetLength();
                axisX = segment.Normalize();
            }
        }
        XYZ axisY = XYZ.BasisZ.CrossProduct(axisX).Normalize();

        double minX = outer.Min(p => p.DotProduct(axisX));
        double maxX = outer.Max(p => p.DotProduct(axisX));
        double minY = outer.Min(p => p.DotProduct(axisY));
        double maxY = outer.Max(p => p.DotProduct(axisY));

        // Thickness from the vertical extent of the solids.
        List<XYZ> all = solids.SelectMany(s => s.Edges.Cast<Edge>()).SelectMany(e => e.Tessellate()).ToList();
        double zMin = all.Min(p => p.Z);
        double zMax = all.Max(p => p.Z);

        SlabPoint Local(XYZ p) => new SlabPoint(ToMm(p.DotProduct(axisX) - minX), ToMm(p.DotProduct(axisY) - minY));

        var outline = new SlabOutline
        {
            ThicknessMm = ToMm(zMax - zMin),
            LengthMm = ToMm(maxX - minX),
            WidthMm = ToMm(maxY - minY),
            AreaM2 = ToMm(ToMm(bottom.Area)) / 1e6,
        };
        outline.Boundary.AddRange(outer.Select(Local));
        foreach (List<XYZ> ring in rings.Where(r => r != outer))
        {
            outline.Openings.Add(ring.Select(Local).ToList());
        }

        // Rectangular: four corners that fill the whole box.
        double boxArea = outline.LengthMm * outline.WidthMm;
        outline.IsRectangular = outline.Boundary.Count == 4
            && Math.Abs(ToMm(ToMm(Math.Abs(PlanArea(outer)))) - boxArea) <= 1e-3 * boxArea;

        var origin = axisX * minX + axisY * minY + XYZ.BasisZ * zMin;
        return new SlabGeometry(origin, axisX, outline);
    }

    /// <summary>Signed plan area of a ring (shoelace), in square feet.</summary>
    private static double PlanArea(List<XYZ> ring)
    {
        double area = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            XYZ a = ring[i];
            XYZ b = ring[(i + 1) % ring.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2;
    }

    private static void CollectSolids(GeometryElement? element, List<Solid> solids, int depth)
    {
        if (element == null || depth > 4)
        {
            return;
        }

        foreach (GeometryObject obj in element)
        {
            if (obj is Solid solid)
            {
                if (solid.Volume > 1e-9)
                {
                    solids.Add(solid);
                }
            }
            else if (obj is GeometryInstance instance)
            {
                CollectSolids(instance.GetInstanceGeometry(), solids, depth + 1);
            }
            else if (obj is GeometryElement geometryElement)
            {
                CollectSolids(geometryElement, solids, depth + 1);
            }
        }
    }

    private static double Mm(double millimeters) =>
        UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);

    private static double ToMm(double feet) =>
        UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
}
