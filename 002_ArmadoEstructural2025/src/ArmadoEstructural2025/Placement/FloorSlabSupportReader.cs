/*
 * Fills a slab outline's support list from the model. Beams, walls and columns near the floor are
 * collected by category and bounding box, filtered by height, classified, and measured in the
 * slab's local axes through LocalExtents and CollectPoints. Straight beams and walls aligned with
 * a slab axis support the bars that cross them, and each column then takes a direction only from
 * linear supports touching it within 50 mm. Skipped elements and isolated columns are summarised
 * as notes on the outline, and a failed search leaves the list empty with a note; FootingJob is a
 * plain holder of a footing, its plan and a label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace ArmadoEstructural2025.Placement
{
    // Lee las vigas, muros y columnas que llegan bajo la losa y quedan dentro de su
    // área. Las vigas y muros que no son rectos o no son paralelos a los ejes de la
    // losa no se marcan como apoyo; las columnas solo apoyan en la dirección de las
    // vigas o muros que llegan a ellas.
    internal static class FloorSlabSupportReader
    {
        // Coseno de 3°: tolerancia para considerar una viga o muro paralelo a un eje.
        private static readonly double AlignmentCos = Math.Cos(0.05235987755982988);

        /// <summary>
        /// Clears earlier supports and flags the outline as read before anything can fail, so even
        /// an early return leaves an empty, read list.
        /// </summary>
        public static void Read(Document doc, Floor floor, SlabGeometry geometry)
        {
            SlabOutline outline = geometry.Outline;
            outline.Supports.Clear();
            outline.SupportsRead = true;
            double bottomZ = geometry.Origin.Z;
            // The slab spans bottomZ to topZ, with its thickness converted from mm to internal
            // units.
            double topZ = bottomZ + Mm(outline.ThicknessMm);
            BoundingBoxXYZ floorBox = floor.get_BoundingBox(null);
            if (floorBox == null)
            {
                return;
            }
            // The search box reaches 1000 mm beyond the floor's box horizontally and 100 mm below
            // the slab bottom, so elements just under the slab are still found.
            double margin = Mm(1000.0);
            Outline searchBox = new Outline(
                new XYZ(floorBox.Min.X - margin, floorBox.Min.Y - margin, bottomZ - Mm(100.0)),
                new XYZ(floorBox.Max.X + margin, floorBox.Max.Y + margin, topZ));
            List<Element> candidates;
            try
            {
                candidates = new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_StructuralFraming,
                        BuiltInCategory.OST_Walls,
                        BuiltInCategory.OST_StructuralColumns
                    }))
                    .WherePasses(new BoundingBoxIntersectsFilter(searchBox))
                    .WhereElementIsNotElementType()
                    .Where(e => e.Id != floor.Id)
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                outline.ReadNotes.Add("No se pudieron buscar los apoyos de la losa en el modelo.");
                return;
            }

            int skipped = 0;
            List<SlabSupport> linearSupports = new List<SlabSupport>();
            List<SlabSupport> columns = new List<SlabSupport>();
            foreach (Element element in candidates)
            {
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                // Keeps elements whose box starts below topZ minus 5 mm and ends no lower than
                // bottomZ minus 30 mm; e.g. a beam topping out 40 mm under the slab bottom is
                // dropped, one topping out 20 mm under it stays.
                if (box == null || box.Min.Z >= topZ - Mm(5.0) || box.Max.Z < bottomZ - Mm(30.0))
                {
                    continue;
                }

                SlabSupportKind kind;
                // Walls are recognised by type, columns by category, and any other framing element
                // counts as a beam.
                if (element is Wall)
                {
                    kind = SlabSupportKind.Wall;
                }
                else if (element.Category != null &&
                    element.Category.BuiltInCategory == BuiltInCategory.OST_StructuralColumns)
                {
                    kind = SlabSupportKind.Column;
                }
                else
                {
                    kind = SlabSupportKind.Beam;
                }

                SlabSupportOrientation orientation = SlabSupportOrientation.Point;
                if (kind != SlabSupportKind.Column)
                {
                    // Only straight location lines qualify; curved or point-located beams and
                    // walls are counted as skipped.
                    Line line = (element.Location as LocationCurve)?.Curve as Line;
                    if (line == null)
                    {
                        skipped++;
                        continue;
                    }
                    XYZ direction = line.Direction;
                    // Steep lines, with a vertical direction component above 0.1, are dropped
                    // without being counted as skipped.
                    if (Math.Abs(direction.Z) > 0.1)
                    {
                        continue;
                    }
                    // The direction is flattened to plan and compared with both slab axes; one
                    // within the tolerance of neither axis is counted as skipped.
                    XYZ flat = new XYZ(direction.X, direction.Y, 0.0).Normalize();
                    if (Math.Abs(flat.DotProduct(geometry.AxisX)) >= AlignmentCos)
                    {
                        orientation = SlabSupportOrientation.AlongX;
                    }
                    else if (Math.Abs(flat.DotProduct(geometry.AxisY)) >= AlignmentCos)
                    {
                        orientation = SlabSupportOrientation.AlongY;
                    }
                    else
                    {
                        skipped++;
                        continue;
                    }
                }

                double minX, maxX, minY, maxY;
                // The element must overlap the slab's local rectangle, 0 to LengthMm by 0 to
                // WidthMm, with 10 mm slack, and measure at least 1 mm in both directions.
                if (!LocalExtents(element, geometry, out minX, out maxX, out minY, out maxY) ||
                    maxX < -10.0 || minX > outline.LengthMm + 10.0 ||
                    maxY < -10.0 || minY > outline.WidthMm + 10.0 ||
                    maxX - minX < 1.0 || maxY - minY < 1.0)
                {
                    continue;
                }

                // Bars run across a linear support: a beam along X holds bars along Y and one
                // along Y holds bars along X; a column starts with both false, since its
                // orientation stays Point.
                SlabSupport support = new SlabSupport
                {
                    Name = $"{KindName(kind)} {element.Id.Value}",
                    Kind = kind,
                    Orientation = orientation,
                    MinX = minX,
                    MaxX = maxX,
                    MinY = minY,
                    MaxY = maxY,
                    SupportsBarsAlongX = orientation == SlabSupportOrientation.AlongY,
                    SupportsBarsAlongY = orientation == SlabSupportOrientation.AlongX
                };
                if (kind == SlabSupportKind.Column)
                {
                    columns.Add(support);
                }
                else
                {
                    linearSupports.Add(support);
                }
            }

            // Una columna apoya en cada dirección solo si le llega una viga o muro
            // que apoya en esa dirección.
            int isolatedColumns = 0;
            foreach (SlabSupport column in columns)
            {
                // With 50 mm slack, e.g. a beam along X ending 30 mm short of a column, with
                // overlapping Y ranges, still gives that column SupportsBarsAlongY.
                column.SupportsBarsAlongX = linearSupports.Any(
                    s => s.SupportsBarsAlongX && Touches(s, column, 50.0));
                column.SupportsBarsAlongY = linearSupports.Any(
                    s => s.SupportsBarsAlongY && Touches(s, column, 50.0));
                if (!column.SupportsBarsAlongX && !column.SupportsBarsAlongY)
                {
                    isolatedColumns++;
                }
            }

            // Linear supports are listed before columns.
            outline.Supports.AddRange(linearSupports);
            outline.Supports.AddRange(columns);
            if (skipped > 0)
            {
                outline.ReadNotes.Add(
                    $"{skipped} viga(s) o muro(s) bajo la losa no son rectos o no son paralelos a sus ejes " +
                    "(X = borde recto más largo): no se consideran apoyos.");
            }
            if (isolatedColumns > 0)
            {
                outline.ReadNotes.Add(
                    $"{isolatedColumns} columna(s) sin vigas ni muros que lleguen a ellas: una losa plana sin vigas " +
                    "necesita armado por franjas de columna y central (ACI 318 §8.7.4), que esta herramienta no genera; esas columnas no se usan como apoyo de los bastones.");
            }
        }

        /// <summary>
        /// Column is the fallback name for any kind other than Wall and Beam.
        /// </summary>
        private static string KindName(SlabSupportKind kind)
        {
            switch (kind)
            {
                case SlabSupportKind.Wall:
                    return "Muro";
                case SlabSupportKind.Beam:
                    return "Viga";
            }
            return "Columna";
        }

        /// <summary>
        /// True when the two local rectangles overlap after widening each side by tolerance mm;
        /// touching edges count.
        /// </summary>
        private static bool Touches(SlabSupport a, SlabSupport b, double tolerance)
        {
            return a.MaxX >= b.MinX - tolerance && a.MinX <= b.MaxX + tolerance &&
                a.MaxY >= b.MinY - tolerance && a.MinY <= b.MaxY + tolerance;
        }

        // Extensión del elemento en los ejes locales de la losa, en milímetros. Usa
        // las aristas de su geometría o, si no la hay, su caja envolvente.
        private static bool LocalExtents(Element element, SlabGeometry geometry,
            out double minX, out double maxX, out double minY, out double maxY)
        {
            // Bounds start inverted so the first projected point sets all four.
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            List<XYZ> points = new List<XYZ>();
            try
            {
                Options options = new Options
                {
                    ComputeReferences = false,
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = false
                };
                // A Revit error while reading geometry is treated as no geometry, which leads to
                // the box fallback.
                CollectPoints(element.get_Geometry(options), points, 0);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                points.Clear();
            }
            // The fallback uses the four plan corners of the element's bounding box, all at its
            // bottom height.
            if (points.Count == 0)
            {
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box == null)
                {
                    return false;
                }
                foreach (double x in new[] { box.Min.X, box.Max.X })
                {
                    foreach (double y in new[] { box.Min.Y, box.Max.Y })
                    {
                        points.Add(new XYZ(x, y, box.Min.Z));
                    }
                }
            }
            foreach (XYZ point in points)
            {
                // Each point is projected on the slab axes from geometry.Origin and converted to
                // mm.
                XYZ offset = point - geometry.Origin;
                double localX = ToMm(offset.DotProduct(geometry.AxisX));
                double localY = ToMm(offset.DotProduct(geometry.AxisY));
                minX = Math.Min(minX, localX);
                maxX = Math.Max(maxX, localX);
                minY = Math.Min(minY, localY);
                maxY = Math.Max(maxY, localY);
            }
            // A zero extent in either direction counts as failure.
            return maxX > minX && maxY > minY;
        }

        private static void CollectPoints(GeometryElement element, List<XYZ> points, int depth)
        {
            // Recursion stops on null geometry and below nesting depth 4.
            if (element == null || depth > 4)
            {
                return;
            }
            foreach (GeometryObject item in element)
            {
                Solid solid = item as Solid;
                if (solid != null)
                {
                    // Solids with practically zero volume are skipped; edges of the rest are
                    // tessellated, so curved edges add intermediate points too.
                    if (solid.Volume > 1e-9)
                    {
                        foreach (Edge edge in solid.Edges)
                        {
                            points.AddRange(edge.Tessellate());
                        }
                    }
                }
                else if (item is GeometryInstance instance)
                {
                    // Instance geometry comes back placed in model coordinates, so its points
                    // project like the element's own.
                    CollectPoints(instance.GetInstanceGeometry(), points, depth + 1);
                }
                else if (item is GeometryElement nested)
                {
                    CollectPoints(nested, points, depth + 1);
                }
            }
        }

        private static double Mm(double millimeters)
        {
            return FlatRebarHelpers.Mm(millimeters);
        }

        private static double ToMm(double feet)
        {
            return FlatRebarHelpers.ToMm(feet);
        }
    }

    public sealed class FootingJob
    {
        public FootingJob(Element footing, FootingRebarPlan plan, string label)
        {
            Footing = footing;
            Plan = plan;
            Label = label;
        }

        public Element Footing { get; }
        public FootingRebarPlan Plan { get; }
        public string Label { get; }
    }
}
