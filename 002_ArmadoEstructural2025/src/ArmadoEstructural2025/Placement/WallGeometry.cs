using Autodesk.Revit.DB;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Local frame and openings of a selected wall (or of a column treated as a short wall).
///   Origin      model XYZ that is wall point (0, 0, 0) - wall start, one side face, bottom
///   AxisX       horizontal unit vector along the wall (start to end)
///   AxisY       horizontal unit vector through the thickness
///   AxisZ       vertical (0, 0, 1)
/// Local coordinates of the empty spans are in millimeters.
/// </summary>
public sealed class WallGeometry
{
    /// A column is treated as a wall only when its section is clearly longer than
    /// it is wide. Smaller ratios are left to the column pipeline ("Armado Columna").
    public const double MinColumnWallRatio = 3.0;

    private WallGeometry(XYZ origin, XYZ axisX, XYZ axisY, double lengthFt, double thicknessFt, double heightFt, List<WallOpening> openings)
    {
        Origin = origin;
        AxisX = axisX;
        AxisY = axisY;
        LengthFt = lengthFt;
        ThicknessFt = thicknessFt;
        HeightFt = heightFt;
        Openings = openings;
    }

    public XYZ Origin { get; }
    public XYZ AxisX { get; }
    public XYZ AxisY { get; }
    public XYZ AxisZ => XYZ.BasisZ;
    public double LengthFt { get; }
    public double ThicknessFt { get; }
    public double HeightFt { get; }

    public double LengthMm => ToMm(LengthFt);
    public double ThicknessMm => ToMm(ThicknessFt);
    public double HeightMm => ToMm(HeightFt);

    public List<WallOpening> Openings { get; }

    /// <summary>Model XYZ of a wall point given in millimeters from the wall origin (start, one side face, bottom).</summary>
    public XYZ ToModel(double xMm, double yMm, double zMm) =>
        Origin + AxisX * Mm(xMm) + AxisY * Mm(yMm) + AxisZ * Mm(zMm);

    /// <summary>True for walls that are not curtain walls and have a location curve.</summary>
    public static bool IsSupported(Element element) =>
        element is Wall wall && wall.WallType != null && wall.WallType.Kind != WallKind.Curtain && wall.Location is LocationCurve;

    /// <summary>Reads the wall geometry; on failure <paramref name="reason"/> explains why in Spanish.</summary>
    public static WallGeometry? TryRead(Wall wall, out string? reason)
    {
        reason = null;
        if (wall == null || !wall.IsValidObject)
        {
            reason = "el muro ya no existe en el modelo";
            return null;
        }

        if (!IsSupported(wall))
        {
            reason = "no es un muro básico (los muros cortina no se arman)";
            return null;
        }

        var line = (wall.Location as LocationCurve)!.Curve as Line;
        if (line == null)
        {
            reason = "es un muro curvo; solo se admiten muros rectos";
            return null;
        }

        // Horizontal direction along the wall (start point to end point).
        var along = line.GetEndPoint(1) - line.GetEndPoint(0);
        // The vertical part is dropped so a sloped location line still gives a horizontal wall
        // axis.
        along = new XYZ(along.X, along.Y, 0.0);
        // A location line that is vertical or has zero length gives no horizontal direction.
        if (along.GetLength() < 1e-6)
        {
            reason = "no se pudo determinar la dirección horizontal del muro";
            return null;
        }

        along = along.Normalize();
        var axisX = along;
        // BasisZ × along turns the wall direction 90 degrees counterclockwise in plan, so AxisY is
        // horizontal and unit length.
        var axisY = XYZ.BasisZ.CrossProduct(along).Normalize();

        // Solid geometry, recursing through instances in case the element is modeled as one.
        var sideFaces = new List<PlanarFace>();
        try
        {
            var options = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
            CollectSideFaces(wall.get_Geometry(options), axisY, sideFaces, 0);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // A geometry read failure is treated like an empty result, so the caller gets the same
            // reason text.
            sideFaces.Clear();
        }

        if (sideFaces.Count == 0)
        {
            reason = "no se pudo leer la geometría sólida del muro";
            return null;
        }

        // The largest side face and the largest face facing the other way;
        // their projections give the thickness.
        var faceA = sideFaces.OrderByDescending(f => f.Area).First();
        // The face origin is a point on its plane, so its projection on AxisY is the plane's
        // offset across the wall; any point of the face would give the same value.
        double coordA = faceA.Origin.DotProduct(axisY);
        bool facePositive = faceA.FaceNormal.DotProduct(axisY) > 0;               // which side the +Y direction points to
        var faceB = sideFaces
            .Where(f => (f.FaceNormal.DotProduct(axisY) > 0) != facePositive)     // the opposite face
            .OrderByDescending(f => f.Area)
            .FirstOrDefault();
        // With no opposite face found, the thickness falls back to the wall type width, placed on
        // the side away from the face normal.
        double coordB = faceB != null ? faceB.Origin.DotProduct(axisY) : coordA + (facePositive ? -wall.Width : wall.Width);

        double yMin = Math.Min(coordA, coordB);
        double thicknessFt = Math.Abs(coordA - coordB);

        // Contour in the plane (x along the wall, z vertical) from the tessellated edges of the dominant face.
        var loops = new List<List<(double X, double Z)>>();
        foreach (var loop in faceA.GetEdgesAsCurveLoops())
        {
            var contour = new List<(double X, double Z)>();
            foreach (var curve in loop)
            {
                var points = curve.Tessellate();
                // Tessellate repeats each curve's end point as the next curve's start, so the last
                // point of every curve is skipped to avoid duplicate vertices.
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    // Points are projected onto the horizontal axis only; because along has no Z
                    // part, X is the distance along the wall and Z stays the model elevation.
                    contour.Add((points[i].DotProduct(along), points[i].Z));
                }
            }

            // Fewer than three points cannot enclose an area and would only add noise to the
            // even-odd test.
            if (contour.Count >= 3)
            {
                loops.Add(contour);
            }
        }

        if (loops.Count == 0)
        {
            reason = "no se pudo leer el contorno del muro";
            return null;
        }

        double xMin = loops.SelectMany(l => l).Min(p => p.X);
        double xMax = loops.SelectMany(l => l).Max(p => p.X);
        double zMin = loops.SelectMany(l => l).Min(p => p.Z);
        double zMax = loops.SelectMany(l => l).Max(p => p.Z);

        double lengthFt = xMax - xMin;
        double heightFt = zMax - zMin;
        // Below 200 mm of length or height, or 50 mm of thickness, the wall is rejected as too
        // small to reinforce.
        if (lengthFt < Mm(200) || heightFt < Mm(200) || thicknessFt < Mm(50))
        {
            reason = "la geometría del muro es demasiado pequeña";
            return null;
        }

        // Model origin:
        // - at the bottom elevation of the contour (z = zMin);
        // - at the wall start along (xMin) and at the lower side face across (yMin).
        var origin = axisX * xMin + axisY * yMin + XYZ.BasisZ * zMin;

        var rawOpenings = FindOpenings(loops, xMin, xMax, zMin, zMax);
        var openings = rawOpenings
            .Select(r => new WallOpening(ToMm(r.Left - xMin), ToMm(r.Right - xMin), ToMm(r.Bottom - zMin), ToMm(r.Top - zMin)))
            .ToList();

        return new WallGeometry(origin, axisX, axisY, lengthFt, thicknessFt, heightFt, openings);
    }

    /// <summary>
    /// Empty spans of the wall elevation: bounding rectangles of connected cells outside the contour,
    /// over a grid built from the loop vertices. Returns (left, right, bottom, top) in feet.
    /// </summary>
    private static List<(double Left, double Right, double Bottom, double Top)> FindOpenings(
        List<List<(double X, double Z)>> loops, double xMin, double xMax, double zMin, double zMax)
    {
        double tol = Mm(5); // feet, 5 mm

        // The grid lines are the distinct vertex coordinates, so every contour edge lies on a grid
        // line and each cell is wholly inside or wholly outside.
        var xs = Breakpoints(loops.SelectMany(l => l).Select(p => p.X), xMin, xMax, tol);
        var zs = Breakpoints(loops.SelectMany(l => l).Select(p => p.Z), zMin, zMax, tol);
        int cols = xs.Count - 1;
        int rows = zs.Count - 1;

        var result = new List<(double, double, double, double)>();
        // Past 250000 cells the search is skipped and no openings are reported, which bounds the
        // memory of the two bool grids.
        if (cols < 1 || rows < 1 || cols * rows > 250000)
        {
            return result;
        }

        // A cell is an opening when its center lies outside the contour (even-odd over all loops).
        var open = new bool[cols, rows];
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                double cx = (xs[c] + xs[c + 1]) / 2.0;
                double cz = (zs[r] + zs[r + 1]) / 2.0;
                // Testing only the cell center is enough because no contour edge crosses a cell
                // interior.
                open[c, r] = !Inside(loops, cx, cz);
            }
        }

        // Connected components (4-connectivity) turned into bounding rectangles.
        var seen = new bool[cols, rows];
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                if (!open[c, r] || seen[c, r])
                {
                    continue;
                }

                int cMin = c, cMax = c, rMin = r, rMax = r;
                var stack = new Stack<(int C, int R)>();
                stack.Push((c, r));
                seen[c, r] = true;
                while (stack.Count > 0)
                {
                    var (cc, rr) = stack.Pop();
                    cMin = Math.Min(cMin, cc);
                    cMax = Math.Max(cMax, cc);
                    rMin = Math.Min(rMin, rr);
                    rMax = Math.Max(rMax, rr);
                    foreach (var n in new[] { (cc + 1, rr), (cc - 1, rr), (cc, rr + 1), (cc, rr - 1) })
                    {
                        if (n.Item1 < 0 || n.Item2 < 0 || n.Item1 >= cols || n.Item2 >= rows || seen[n.Item1, n.Item2] || !open[n.Item1, n.Item2])
                        {
                            continue;
                        }

                        seen[n.Item1, n.Item2] = true;
                        stack.Push(n);
                    }
                }

                double left = xs[cMin], right = xs[cMax + 1], bottom = zs[rMin], top = zs[rMax + 1];
                // Spans narrower or lower than 50 mm are dropped, so slivers left by the 5 mm
                // merge tolerance do not count as openings.
                if (right - left >= Mm(50) && top - bottom >= Mm(50))
                {
                    result.Add((left, right, bottom, top));
                }
            }
        }

        return result;
    }

    /// <summary>Sorted unique breakpoints covering [min, max], merging values closer than tol.</summary>
    private static List<double> Breakpoints(IEnumerable<double> values, double min, double max, double tol)
    {
        // Adding min and max makes the first and last breakpoints the contour extremes even when
        // all values are equal.
        var sorted = values.Concat(new[] { min, max }).OrderBy(v => v).ToList();
        var result = new List<double>();
        foreach (double v in sorted)
        {
            // Values within tol of the last kept one are merged into it; with tol 5 mm, points at
            // 0, 3 and 9 mm keep 0 and 9.
            if (result.Count == 0 || v - result[^1] > tol)
            {
                result.Add(v);
            }
        }

        return result;
    }

    /// <summary>Even-odd point-in-polygon over all contour loops (outer and inner loops).</summary>
    private static bool Inside(List<List<(double X, double Z)>> loops, double x, double z)
    {
        bool inside = false;
        // Parity is shared across loops, so a point inside both the outer loop and a hole loop
        // counts as outside.
        foreach (var loop in loops)
        {
            int j = loop.Count - 1;
            for (int i = 0; i < loop.Count; i++)
            {
                var (xi, zi) = loop[i];
                var (xj, zj) = loop[j];
                // The crossing test counts edges to the right of the point; the strict comparison
                // of the two endpoints skips horizontal edges, so the division is never by zero.
                if ((zi > z) != (zj > z) && x < (xj - xi) * (z - zi) / (zj - zi) + xi)
                {
                    inside = !inside;
                }

                j = i;
            }
        }

        return inside;
    }

    // ------------------------------------------------------------------
    // Structural columns handled as walls
    // ------------------------------------------------------------------

    public static bool IsStructuralColumn(Element element) =>
        element is FamilyInstance && element.Category != null &&
        element.Category.BuiltInCategory == BuiltInCategory.OST_StructuralColumns;

    /// <summary>
    /// Reads a structural column as a wall candidate: frame = its family orientation with
    /// the longer side along X, dimensions = the bounding box of its solid geometry.
    /// Rejects slanted columns and sections that are not wall-like.
    /// </summary>
    public static WallGeometry? TryReadColumn(FamilyInstance column, out string? reason)
    {
        reason = null;
        if (column == null || !column.IsValidObject)
        {
            reason = "la columna ya no existe en el modelo";
            return null;
        }

        if (!IsStructuralColumn(column))
        {
            reason = "no es una columna estructural";
            return null;
        }

        if (column.IsSlantedColumn)
        {
            reason = "es una columna inclinada; solo se admiten columnas-muro verticales";
            return null;
        }

        // Section = the plan bounding box of the geometry in the column orientation.
        // The Y axis is derived from X by a cross product, so a mirrored instance
        // still gives a right-handed frame.
        var points = new List<XYZ>();
        try
        {
            var options = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
            CollectSolidPoints(column.get_Geometry(options), points, 0);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            points.Clear();
        }

        if (points.Count == 0)
        {
            reason = "no se pudo leer la geometría sólida de la columna";
            return null;
        }

        var transform = column.GetTransform();
        var familyX = Horizontal(transform.BasisX, XYZ.BasisX);
        // Y comes from a cross product with the vertical, so the frame stays right-handed even
        // when the instance transform is mirrored.
        var familyY = XYZ.BasisZ.CrossProduct(familyX).Normalize();

        double dX = points.Max(p => p.DotProduct(familyX)) - points.Min(p => p.DotProduct(familyX));
        double dY = points.Max(p => p.DotProduct(familyY)) - points.Min(p => p.DotProduct(familyY));
        // The longer plan extent becomes X; with equal extents the family X is kept.
        XYZ axisX = dX >= dY ? familyX : familyY;
        XYZ axisY = XYZ.BasisZ.CrossProduct(axisX).Normalize();

        double xMinF = points.Min(p => p.DotProduct(axisX));
        double xMaxF = points.Max(p => p.DotProduct(axisX));
        double yMinF = points.Min(p => p.DotProduct(axisY));
        double yMaxF = points.Max(p => p.DotProduct(axisY));
        double zMinF = points.Min(p => p.Z);
        double zMaxF = points.Max(p => p.Z);

        double lengthFt = xMaxF - xMinF;
        double thicknessFt = yMaxF - yMinF;
        double heightFt = zMaxF - zMinF;
        if (lengthFt < Mm(200) || heightFt < Mm(200) || thicknessFt < Mm(50))
        {
            reason = "la geometría de la columna es demasiado pequeña";
            return null;
        }

        // The 0.5 mm slack lets a section of exactly three times its width pass despite unit
        // rounding, for example 600 × 200 mm.
        if (lengthFt < MinColumnWallRatio * thicknessFt - Mm(0.5))
        {
            reason = $"su sección {ToMm(lengthFt):0.#} × {ToMm(thicknessFt):0.#} mm no es de muro " +
                $"(el largo debe ser al menos {MinColumnWallRatio:0} veces el ancho); ármala con «Armado Columna»";
            return null;
        }

        // Origin at the lower corner of the bounding box; a column has no openings.
        var origin = axisX * xMinF + axisY * yMinF + XYZ.BasisZ * zMinF;
        return new WallGeometry(origin, axisX, axisY, lengthFt, thicknessFt, heightFt, new List<WallOpening>());
    }

    private static XYZ Horizontal(XYZ vector, XYZ fallback)
    {
        var h = new XYZ(vector.X, vector.Y, 0.0);
        // A transform X with no horizontal part falls back to the model X axis instead of
        // normalizing a zero vector.
        return h.GetLength() < 1e-9 ? fallback : h.Normalize();
    }

    /// <summary>Collects the points of all non-degenerate solids, recursing through instances.</summary>
    private static void CollectSolidPoints(GeometryElement? element, List<XYZ> points, int depth)
    {
        // Recursion stops past depth 4, so deeper nested instances contribute no points.
        if (element == null || depth > 4)
        {
            return;
        }

        foreach (GeometryObject obj in element)
        {
            if (obj is Solid solid)
            {
                // Empty or degenerate solids carry no real geometry and are skipped.
                if (solid.Volume <= 1e-9)
                {
                    continue;
                }

                foreach (Edge edge in solid.Edges)
                {
                    points.AddRange(edge.Tessellate());
                }
            }
            else if (obj is GeometryInstance instance)
            {
                CollectSolidPoints(instance.GetInstanceGeometry(), points, depth + 1);
            }
            else if (obj is GeometryElement geometryElement)
            {
                CollectSolidPoints(geometryElement, points, depth + 1);
            }
        }
    }

    private static void CollectSideFaces(GeometryElement? element, XYZ axisY, List<PlanarFace> faces, int depth)
    {
        if (element == null || depth > 4)
        {
            return;
        }

        foreach (GeometryObject obj in element)
        {
            if (obj is Solid solid)
            {
                if (solid.Volume <= 1e-9)
                {
                    continue;
                }

                foreach (object faceObj in solid.Faces)
                {
                    // Only planar faces whose normal lies within about 2.6 degrees of AxisY are
                    // kept; both side faces pass because the absolute value is taken.
                    if (faceObj is PlanarFace face && Math.Abs(face.FaceNormal.DotProduct(axisY)) > 0.999)
                    {
                        faces.Add(face);
                    }
                }
            }
            else if (obj is GeometryInstance instance)
            {
                CollectSideFaces(instance.GetInstanceGeometry(), axisY, faces, depth + 1);
            }
            else if (obj is GeometryElement geometryElement)
            {
                CollectSideFaces(geometryElement, axisY, faces, depth + 1);
            }
        }
    }

    private static double Mm(double millimeters) =>
        UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);

    private static double ToMm(double feet) =>
        UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
}
