/*
 * Validates a selected beam and measures its bounding box in a horizontal frame built from its
 * location line. TryRead rejects beams that are not concrete, curved, sloped or rolled, in that
 * order. It then gathers solids through CollectSolids and projects every edge endpoint onto the
 * longitudinal axis, the horizontal perpendicular and Z, taking the extremes as length, width and
 * height. A fill-ratio test against that box rejects sections that are too far from a rectangle.
 * On failure result stays null and error holds a Spanish message.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;

namespace RevitRebarColumns2025.Services;

/// <summary>
/// Reads the overall geometry of a straight, prismatic, horizontal concrete
/// beam: dimensions are measured along the beam axis with dot products,
/// so the beam's local orientation doesn't matter.
/// </summary>
public static class BeamGeometryReader
{
    /// <summary>
    /// Limit on the Z component of the unit axis direction; 0.01 lets a slope of about 0.57° pass
    /// before the beam counts as not horizontal.
    /// </summary>
    private const double HorizontalTolerance = 0.01;
    private const double RollTolerance = 0.001; // [rad] ~0.06°, with margin for rounding
    /// <summary>
    /// The ratio is unit-free: a solid rectangular prism gives 1.0, while a flanged section filling
    /// less than 85% of its box is rejected.
    /// </summary>
    private const double MinFillRatio = 0.85; // solid volume / envelope volume, minimum 
    public static bool TryRead(FamilyInstance beam, out BeamGeometry result, out string error)
    {
        result = null;
        error = null;

        if (beam.StructuralMaterialType != StructuralMaterialType.Concrete)
        {
            error = "La viga no es de concreto.";
            return false;
        }
        Line axis = (beam.Location as LocationCurve)?.Curve as Line;
        if (axis == null)
        {
            error = "Solo se soportan vigas rectas.";
            return false;
        }
        if (System.Math.Abs(axis.Direction.Z) > HorizontalTolerance)
        {
            error = "Solo se soportan vigas horizontales.";
            return false;
        }

        // Only sections rotated by a multiple of 90° are accepted.
        Parameter roll = beam.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
        if (roll != null && roll.HasValue)
        {
            // Remainder of the absolute roll modulo 90°. The section passes when the remainder is
            // within RollTolerance of 0 or of π/2. For example, π/2 + 0.0005 leaves 0.0005 and
            // passes, while 0.1 rad fails both tests.
            double rollMod = System.Math.Abs(roll.AsDouble())
                % (System.Math.PI / 2.0);
            if (rollMod > RollTolerance
                && (System.Math.PI / 2.0) - rollMod > RollTolerance)
            {
                error = "La viga tiene la sección girada; no se soporta.";
                return false;
            }
        }
        // Z is dropped before normalizing so the frame stays horizontal even with the small slope
        // allowed above. The width axis is Z × longitudinal, which lies 90° anticlockwise from the
        // beam direction seen from above.
        XYZ axisLongitudinal = new XYZ(axis.Direction.X, axis.Direction.Y, 0).Normalize();
        XYZ axisWidth = XYZ.BasisZ.CrossProduct(axisLongitudinal);

        // Section dimensions come from the measured solid edges, not from
        // type parameters.
        List<Solid> solids = new List<Solid>();
        Options options = new Options { DetailLevel = ViewDetailLevel.Fine };
        CollectSolids(beam.get_Geometry(options), solids);
        if (solids.Count == 0)
        {
            error = "No se pudo leer la geometría de la viga.";
            return false;
        }

        // Each pair starts at opposite extremes so the first sampled point sets both bounds.
        double minLong = double.MaxValue, maxLong = double.MinValue;
        double minWidth = double.MaxValue, maxWidth = double.MinValue;
        double minZ = double.MaxValue, maxZ = double.MinValue;
        double solidVolume = 0;

        foreach (Solid solid in solids)
        {
            solidVolume += solid.Volume;
            foreach (object edgeObject in solid.Edges)
            {
                // Only edge endpoints are sampled.
                Curve curve = ((Edge)edgeObject).AsCurve();
                // Because only endpoints are sampled, a curved edge that bulges between its
                // endpoints does not widen the box.
                foreach (XYZ p in new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
                {
                    // u and v are measured from the world origin along and across the beam, so the
                    // min/max pairs bound the beam in its own frame whatever its plan direction.
                    double u = p.DotProduct(axisLongitudinal);
                    double v = p.DotProduct(axisWidth);
                    minLong = System.Math.Min(minLong, u);
                    maxLong = System.Math.Max(maxLong, u);
                    minWidth = System.Math.Min(minWidth, v);
                    maxWidth = System.Math.Max(maxWidth, v);
                    minZ = System.Math.Min(minZ, p.Z);
                    maxZ = System.Math.Max(maxZ, p.Z);
                }
            }
        }

        double length = maxLong - minLong;
        double widthSpan = maxWidth - minWidth;
        double height = maxZ - minZ;
        // A zero span means every sampled endpoint coincides in that direction, so no section can
        // be derived.
        if (length <= 0 || widthSpan <= 0 || height <= 0)
        {
            error = "No se pudo determinar la sección de la viga.";
            return false;
        }

        // Prismatic check: the solids must fill a good part of the
        // bounding envelope.
        if (solidVolume < MinFillRatio * length * widthSpan * height)
        {
            // Example: a box of 6 × 0.3 × 0.5 m is 0.9 m³, so the solids must total at least 0.765
            // m³.
            error = "La sección no es rectangular.";
            return false;
        }

        // Start rebuilds a world point from the frame coordinates: the minimum end along the axis,
        // at mid-width and mid-height of the box.
        result = new BeamGeometry
        {
            Axis = axisLongitudinal,
            AxisWidth = axisWidth,
            Length = length,
            Width = widthSpan,
            Height = height,
            Start = axisLongitudinal * minLong
                    + axisWidth * ((minWidth + maxWidth) / 2.0)
                    + XYZ.BasisZ * ((minZ + maxZ) / 2.0),
        };
        return true;
    }

    /// <summary>
    /// Recursively collects the non-empty solids, opening instance geometry.
    /// </summary>
    private static void CollectSolids(GeometryElement geometry, List<Solid> solids)
    {
        if (geometry == null) return;
        foreach (GeometryObject geometryObject in geometry)
        {
            if (geometryObject is Solid solid)
            {
                // Empty solids are skipped so they add neither volume nor edge points to the
                // measurements.
                if (solid.Volume > 0 && solid.Faces.Size > 0) solids.Add(solid);
            }
            else if (geometryObject is GeometryInstance instance)
            {
                // Instance geometry comes back in model coordinates, so its points can be compared
                // with the location line.
                CollectSolids(instance.GetInstanceGeometry(), solids);
            }
        }
    }
}
