/*
 * Measures a footing as a box in its own plan frame. The horizontal direction comes from the
 * instance transform for family instances, which must be concrete and upright. For other elements
 * it comes from the longest straight edge of the largest downward-facing planar face. All solid
 * edge end points are projected on that direction, its plan perpendicular and Z to get the
 * extents, and an element whose solid volume is under 90 % of the box is rejected. Failures return
 * false with a user message instead of throwing.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;

namespace RevitRebarColumns2025.Services;

public static class FootingGeometryReader
{
    /// <summary>
    /// |BasisZ.Z| and the bottom-face normals must be within 0.001 of 1, which allows about 2.6° of
    /// tilt.
    /// </summary>
    private const double TiltTolerance = 0.001;
    private const double MinFillRatio = 0.9;

    public static bool TryRead(Element footing, out FootingGeometry? result,
        out string? error)
    {
        result = null;
        error = null;

        var solids = new List<Solid>();
        var options = new Options { DetailLevel = ViewDetailLevel.Fine };
        // Solids are gathered before the branch because generic elements need them to find their
        // direction.
        CollectSolids(footing.get_Geometry(options), solids);

        // Dirección "horizontal": el eje X de una zapata corrida; en un CIMIENTO
        // genérico no se puede respetar la rotación guardada (el refuerzo se
        // orienta por sus propios planos de referencia), así que se calcula.
        XYZ? rotation;
        if (footing is FamilyInstance instance)
        {
            if (instance.StructuralMaterialType != StructuralMaterialType.Concrete)
            {
                error = "La zapata no es de concreto.";
                return false;
            }
            var transform = instance.GetTransform();
            // Abs accepts upside-down instances as well as upright ones.
            if (System.Math.Abs(transform.BasisZ.Z) < 1 - TiltTolerance)
            {
                error = "La zapata está inclinada; no se soporta.";
                return false;
            }
            // The instance X axis projected to plan; after the tilt check its length is close to
            // 1.
            rotation = new XYZ(transform.BasisX.X, transform.BasisX.Y, 0);
        }
        else
        {
            rotation = BottomFaceDirection(solids);
            if (rotation is null)
            {
                error = "Se requiere una cara inferior plana y horizontal; " +
                        "no se soporta.";
                return false;
            }
        }
        // A projection shorter than 0.5 means the direction is too close to vertical to use.
        if (rotation.GetLength() < 0.5)
        {
            error = "No se pudo determinar la orientación del elemento.";
            return false;
        }
        rotation = rotation.Normalize();
        // Z × rotation turns rotation 90° counterclockwise in plan: a rotation along X gives a
        // lateral along Y.
        var lateral = XYZ.BasisZ.CrossProduct(rotation);
        if (solids.Count == 0)
        {
            error = "No se pudo leer la geometría de la zapata.";
            return false;
        }

        var minRotation = double.MaxValue; var maxRotation = double.MinValue;
        var minLateral = double.MaxValue; var maxLateral = double.MinValue;
        var minZ = double.MaxValue; var maxZ = double.MinValue;
        double meshVolume = 0;
        foreach (var solid in solids)
        {
            meshVolume += solid.Volume;
            foreach (Edge edge in solid.Edges)
            {
                var curve = edge.AsCurve();
                foreach (var point in new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
                {
                    var a = point.DotProduct(rotation);
                    var b = point.DotProduct(lateral);
                    minRotation = System.Math.Min(minRotation, a);
                    maxRotation = System.Math.Max(maxRotation, a);
                    minLateral = System.Math.Min(minLateral, b);
                    maxLateral = System.Math.Max(maxLateral, b);
                    minZ = System.Math.Min(minZ, point.Z);
                    maxZ = System.Math.Max(maxZ, point.Z);
                }
            }
        }
        // A 2×1.5×0.5 m box needs at least 1.35 m³ of solid volume to pass the fill check below.
        var lengthRotation = maxRotation - minRotation;
        var lengthLateral = maxLateral - minLateral;
        var height = maxZ - minZ;
        if (lengthRotation <= 0 || lengthLateral <= 0 || height <= 0)
        {
            error = "No se pudieron determinar las dimensiones de la zapata.";
            return false;
        }
        // Debe ser un prisma rectangular: si el sólido cubre menos del 90%
        // del bounding box, hay un pedestal, huecos o un contorno irregular.
        if (meshVolume < MinFillRatio * lengthRotation * lengthLateral * height)
        {
            error = "La zapata no es una caja rectangular (¿tiene pedestal, " +
                    "escalones, huecos o contorno irregular?).";
            return false;
        }

        // The origin is the plan center of the box at its lowest Z.
        var origin = rotation * ((minRotation + maxRotation) / 2)
            + lateral * ((minLateral + maxLateral) / 2)
            + XYZ.BasisZ * minZ;
        // The longer extent becomes AxisLong. AxisShort = Z × AxisLong keeps a right-handed frame,
        // so if lateral Y is the long axis, the short axis is -X.
        var longAlongRotation = lengthRotation >= lengthLateral;
        result = new FootingGeometry
        {
            Origin = origin,
            AxisLong = longAlongRotation ? rotation : lateral,
            AxisShort = XYZ.BasisZ.CrossProduct(longAlongRotation ? rotation : lateral),
            LengthLong = longAlongRotation ? lengthRotation : lengthLateral,
            LengthShort = longAlongRotation ? lengthLateral : lengthRotation,
            Height = height
        };
        return true;
    }

    // Cimiento genérico: dirección horizontal de la cara inferior plana,
    // tomada de su arista más larga.
    private static XYZ? BottomFaceDirection(List<Solid> solids)
    {
        // Keeps the largest planar face whose normal points down within the tolerance.
        PlanarFace? best = null;
        foreach (var solid in solids)
            foreach (Face face in solid.Faces)
                if (face is PlanarFace planar && planar.FaceNormal.Z <= -(1 - TiltTolerance)
                    && (best is null || face.Area > best.Area))
                    best = planar;
        if (best is null)
            return null;
        double longest = 0;
        XYZ? direction = null;
        foreach (var loop in best.GetEdgesAsCurveLoops())
            foreach (var curve in loop)
                if (curve is Line line && line.Length > longest)
                {
                    longest = line.Length;
                    direction = line.Direction;
                }
        // The direction is flattened to plan; the result is null when the face has no straight
        // edge.
        return direction is null ? null : new XYZ(direction.X, direction.Y, 0);
    }

    private static void CollectSolids(GeometryElement? geometry, List<Solid> solids)
    {
        if (geometry is null)
            return;
        foreach (var obj in geometry)
        {
            if (obj is Solid solid)
            {
                // Solids with zero volume or no faces are skipped.
                if (solid.Volume > 0 && solid.Faces.Size > 0)
                    solids.Add(solid);
            }
            else if (obj is GeometryInstance instance)
            {
                // Nested instances are expanded recursively, using their geometry placed in model
                // coordinates.
                CollectSolids(instance.GetInstanceGeometry(), solids);
            }
        }
    }
}
