/*
 * Validates a column and measures its section and height, returning either a rectangular or a
 * circular ColumnGeometry. TryRead rejects columns that are not concrete, slanted or tilted, then
 * builds a horizontal frame from the transform's X axis. It projects every solid edge endpoint
 * onto that frame and Z to get a bounding box. TryClassifyBase then inspects the downward planar
 * face at the bottom, falling back to the top face only when none is found, and chooses circle or
 * four-sided section. A circular result takes its size from the arc radius, not from the box.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;

namespace RevitRebarColumns2025.Services;

/// <summary>
/// Reads the overall geometry of a vertical, prismatic concrete column:
/// the local axes are derived from the instance transform, so the
/// column's orientation doesn't matter.
/// </summary>
public static class ColumnGeometryReader
{
    /// <summary>
    /// Requires a cosine of at least 0.999 to vertical, roughly a 2.6° tilt. The same limit decides
    /// which face normals count as end faces.
    /// </summary>
    private const double VerticalTolerance = 0.999;
    /// <summary>
    /// Distance tolerance in internal units for face heights and for matching arc centres and
    /// radii.
    /// </summary>
    private const double ZTolerance = 0.0001;
    public static bool TryRead(FamilyInstance column, out ColumnGeometry result, out string error)
    {
        result = null;
        error = null;

        if (column.StructuralMaterialType != StructuralMaterialType.Concrete)
        {
            error = "La columna no es de concreto.";
            return false;
        }
        if (column.IsSlantedColumn)
        {
            error = "Solo se soportan columnas verticales.";
            return false;
        }
        Transform transform = column.GetTransform();
        // The absolute value lets an upside-down transform pass as well.
        if (System.Math.Abs(transform.BasisZ.Z) < VerticalTolerance)
        {
            error = "Solo se soportan columnas verticales.";
            return false;
        }

        // Section axes follow the instance's rotation.
        XYZ axisWidth = new XYZ(transform.BasisX.X, transform.BasisX.Y, 0).Normalize();
        // Depth lies 90° anticlockwise from width seen from above, giving a right-handed
        // horizontal frame.
        XYZ axisDepth = XYZ.BasisZ.CrossProduct(axisWidth);

        List<Solid> solids = new List<Solid>();
        Options options = new Options { DetailLevel = ViewDetailLevel.Fine };
        CollectSolids(column.get_Geometry(options), solids);
        if (solids.Count == 0)
        {
            error = "No se pudo leer la geometría de la columna.";
            return false;
        }

        double minWidth = double.MaxValue, maxWidth = double.MinValue;
        double minDepth = double.MaxValue, maxDepth = double.MinValue;
        double minZ = double.MaxValue, maxZ = double.MinValue;

        foreach (Solid solid in solids)
        {
            foreach (object edgeObject in solid.Edges)
            {
                // Only edge endpoints are sampled; a circular section takes
                // its size from the base arc instead.
                Curve curve = ((Edge)edgeObject).AsCurve();
                foreach (XYZ p in new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
                {
                    double u = p.DotProduct(axisWidth);
                    double v = p.DotProduct(axisDepth);
                    minWidth = System.Math.Min(minWidth, u);
                    maxWidth = System.Math.Max(maxWidth, u);
                    minDepth = System.Math.Min(minDepth, v);
                    maxDepth = System.Math.Max(maxDepth, v);
                    minZ = System.Math.Min(minZ, p.Z);
                    maxZ = System.Math.Max(maxZ, p.Z);
                }
            }
        }

        // The bottom search uses normalSign −1, so only faces whose normal points down at minZ
        // qualify.
        if (!TryClassifyBase(solids, minZ, -1, out bool baseFound, out bool baseCircular,
                             out XYZ baseCenter, out double baseRadius, out error))
        {
            return false;
        }
        // The top face is tried only when no bottom face qualified, and its found flag is
        // discarded. If neither end qualifies, the section is treated as rectangular.
        if (!baseFound && !TryClassifyBase(solids, maxZ, +1, out _, out baseCircular,
                             out baseCenter, out baseRadius, out error))
        {
            return false;
        }

        if (baseCircular)
        {
            // Width and depth are both the arc diameter. The arc centre is dropped to minZ even
            // when it came from the top face.
            result = new ColumnGeometry
            {
                IsCircular = true,
                AxisWidth = axisWidth,
                AxisDepth = axisDepth,
                Width = 2 * baseRadius,
                Depth = 2 * baseRadius,
                Height = maxZ - minZ,
                BaseCenter = new XYZ(baseCenter.X, baseCenter.Y, minZ),
            };
            return true;
        }
        // The rectangular section uses the box extents in the instance frame, centred at the
        // lowest Z.
        result = new ColumnGeometry
        {
            AxisWidth = axisWidth,
            AxisDepth = axisDepth,
            Width = maxWidth - minWidth,
            Depth = maxDepth - minDepth,
            Height = maxZ - minZ,
            BaseCenter = axisWidth * ((minWidth + maxWidth) / 2.0)
                      + axisDepth * ((minDepth + maxDepth) / 2.0)
                      + XYZ.BasisZ * minZ,
        };
        return true;
    }

    /// <summary>
    /// Collects the non-empty solids of an element's geometry, opening
    /// instance geometry (columns are loadable families: their solid lives
    /// inside a GeometryInstance).
    /// </summary>
    private static void CollectSolids(GeometryElement geometry, List<Solid> solids)
    {
        if (geometry == null) return;
        foreach (GeometryObject geometryObject in geometry)
        {
            if (geometryObject is Solid solid)
            {
                if (solid.Volume > 0 && solid.Faces.Size > 0) solids.Add(solid);
            }
            else if (geometryObject is GeometryInstance instance)
            {
                CollectSolids(instance.GetInstanceGeometry(), solids);
            }
        }
    }

    /// <summary>
    /// Identifies the top/bottom end faces by position and orientation and
    /// classifies them: 1 circular loop (<see cref="ColumnGeometry.IsCircular"/>)
    /// or 4 straight edges (rectangular section). Anything else is rejected.
    /// </summary>
    private static bool TryClassifyBase(List<Solid> solids, double z, int normalSign,
        out bool found, out bool circular, out XYZ center, out double radius, out string error)
    {
        // Returns true with found false when no face qualifies. Otherwise it returns at the first
        // qualifying face, so any other face at that level is not examined.
        error = null;
        found = false;
        circular = false;
        center = null;
        radius = 0;

        foreach (Solid solid in solids)
        {
            foreach (Face faceObject in solid.Faces)
                if (faceObject is PlanarFace face)
            {
                // The normal, signed by normalSign, must be within the vertical limit, so only the
                // end face facing away from the column qualifies.
                if (face.FaceNormal.Z * normalSign < VerticalTolerance) continue;
                // Every point of a horizontal planar face has the same Z, so checking the origin
                // is enough.
                if (System.Math.Abs(face.Origin.Z - z) > ZTolerance) continue;

                found = true;
                // Only the first edge loop's curves are classified.
                EdgeArray loop = face.EdgeLoops[0];
                List<Curve> curves = new List<Curve>();
                foreach (Edge edge in loop) curves.Add(edge.AsCurve());

                // A full circle may be split into several arcs, so every arc must share one centre
                // and radius.
                bool isArc = face.EdgeLoops.Size == 1
                    && curves.Count > 0
                    && curves.TrueForAll(c => c is Arc);
                if (isArc)
                {
                    Arc first = (Arc)curves[0];
                    bool allSameCircle = curves.TrueForAll(c =>
                        ((Arc)c).Center.DistanceTo(first.Center) < ZTolerance
                        && System.Math.Abs(((Arc)c).Radius - first.Radius) < ZTolerance);
                    if (allSameCircle)
                    {
                        circular = true;
                        center = first.Center;
                        radius = first.Radius;
                        return true;
                    }
                }

                // Four straight edges and no inner loop are accepted; the lengths and angles are
                // not checked. Arcs that do not share one circle also fail here.
                bool rectangular = loop.Size == 4 && curves.TrueForAll(c => c is Line)
                    && face.EdgeLoops.Size <= 1;
                if (!rectangular)
                {
                    error = "La sección no es rectangular ni circular.";
                    return false;
                }
                return true;
            }
        }

        // Reached only when no face qualified; the caller then tries the other end or falls back
        // to rectangular.
        return true;
    }

}
