/*
 * Reads a Revit beam instance into a local frame and measures the box that holds its solid
 * geometry, rejecting beams the frame cannot describe. TryRead checks the element, takes its
 * straight location line as the axis, and builds a horizontal width direction and an upward depth
 * direction. CollectVertices gathers tessellated edge points from the beam's solids, and TryRead
 * projects them onto the three directions to find the extents. The origin sits at the start of the
 * solid along the axis and at the centre of the cross-section, which is where ToModel measures its
 * millimetre offsets from. Instances are immutable, and a failed read returns null with a Spanish
 * reason.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ArmadoEstructural2025.Placement;

/// <summary>
/// Revit model frame of a detailed beam.  The axis follows the beam
/// reference line, AxisX is the horizontal width direction and AxisY is
/// derived from the width and the axis, pointing upward through the depth.
/// </summary>
public sealed class BeamGeometry
{
    private BeamGeometry(
        XYZ origin,
        XYZ axis,
        XYZ axisX,
        XYZ axisY,
        double lengthFt,
        double widthFt,
        double depthFt)
    {
        Origin = origin;
        Axis = axis;
        AxisX = axisX;
        AxisY = axisY;
        LengthFt = lengthFt;
        WidthFt = widthFt;
        DepthFt = depthFt;
    }

    public XYZ Origin { get; }
    public XYZ Axis { get; }
    public XYZ AxisX { get; }
    public XYZ AxisY { get; }
    public double LengthFt { get; }
    public double WidthFt { get; }
    public double DepthFt { get; }
    public double LengthMm => ToMm(LengthFt);
    public double WidthMm => ToMm(WidthFt);
    public double DepthMm => ToMm(DepthFt);

    /// <summary>
    /// xMm runs along the width and yMm along the depth, both from the section centre, while
    /// alongMm runs from the start face; each is converted to feet before scaling. For example, (0,
    /// 0, LengthMm) gives the centre of the far end.
    /// </summary>
    public XYZ ToModel(double xMm, double yMm, double alongMm)
    {
        return Origin + Axis * Mm(alongMm) + AxisX * Mm(xMm) + AxisY * Mm(yMm);
    }

    public static BeamGeometry? TryRead(FamilyInstance beam, out string? reason)
    {
        reason = null;
        if (beam is null || !beam.IsValidObject)
        {
            reason = "la viga ya no existe en el modelo";
            return null;
        }

        if (beam.Location is not LocationCurve { Curve: { } curveObject })
        {
            reason = "la viga no tiene una línea de ubicación";
            return null;
        }

        if (curveObject is not Line line)
        {
            reason = "las vigas curvas todavía no están soportadas";
            return null;
        }

        XYZ axis = line.GetEndPoint(1) - line.GetEndPoint(0);
        if (axis.GetLength() < 1e-6)
        {
            reason = "la línea de la viga es demasiado corta";
            return null;
        }

        axis = axis.Normalize();
        // A near-vertical axis would make the cross product with BasisZ almost zero, so the width
        // could not be normalized. The 0.999 limit is about 2.6 degrees from vertical.
        if (Math.Abs(axis.Z) > 0.999)
        {
            reason = "la viga es vertical; ármala como columna";
            return null;
        }

        // Any nonzero section rotation is rejected because the frame built below assumes the width
        // stays horizontal.
        Parameter? rotation = beam.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
        if (rotation is not null
            && rotation.StorageType == StorageType.Double
            && Math.Abs(rotation.AsDouble()) > 1e-6)
        {
            reason = "las vigas con rotación de sección todavía no están soportadas";
            return null;
        }

        // The width is horizontal because it is perpendicular to BasisZ, and the depth is
        // perpendicular to both the axis and the width. For an axis along +X, the width is -Y and
        // the depth is +Z.
        XYZ width = axis.CrossProduct(XYZ.BasisZ).Normalize();
        XYZ depth = width.CrossProduct(axis).Normalize();
        if (depth.Z < 0.0)
        {
            // Keep depth pointing upward.
            depth = depth.Negate();
        }

        var vertices = new List<XYZ>();
        try
        {
            var options = new Options
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false,
            };
            // Revit geometry exceptions are treated as if there were no geometry, and the
            // vertex-count check below reports them.
            CollectVertices(beam.get_Geometry(options), vertices, 0);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            vertices.Clear();
        }

        // Fewer than four points cannot span a three-dimensional box.
        if (vertices.Count < 4)
        {
            reason = "no se pudo leer la geometría sólida de la viga";
            return null;
        }

        // Extents are measured from the line's start point, so minAlong is negative when the solid
        // begins before that point.
        XYZ reference = line.GetEndPoint(0);
        double minAlong = double.MaxValue;
        double maxAlong = double.MinValue;
        double minSide = double.MaxValue;
        double maxSide = double.MinValue;
        double minDepth = double.MaxValue;
        double maxDepth = double.MinValue;
        foreach (XYZ vertex in vertices)
        {
            XYZ delta = vertex - reference;
            double projectedAxis = delta.DotProduct(axis);
            double projectedWidth = delta.DotProduct(width);
            double projectedDepth = delta.DotProduct(depth);
            minAlong = Math.Min(minAlong, projectedAxis);
            maxAlong = Math.Max(maxAlong, projectedAxis);
            minSide = Math.Min(minSide, projectedWidth);
            maxSide = Math.Max(maxSide, projectedWidth);
            minDepth = Math.Min(minDepth, projectedDepth);
            maxDepth = Math.Max(maxDepth, projectedDepth);
        }

        double lengthFt = maxAlong - minAlong;
        double widthFt = maxSide - minSide;
        double depthFt = maxDepth - minDepth;
        // Each extent must be at least 10 mm.
        if (lengthFt < Mm(10.0) || widthFt < Mm(10.0) || depthFt < Mm(10.0))
        {
            reason = "la geometría de la viga es demasiado pequeña";
            return null;
        }

        // If minSide is -0.5 and maxSide is 0.5, the width offset is 0, so the origin stays
        // centred across the section.
        XYZ origin = reference
            + axis * minAlong
            + width * ((minSide + maxSide) / 2.0)
            + depth * ((minDepth + maxDepth) / 2.0);

        return new BeamGeometry(
            origin,
            axis,
            width,
            depth,
            lengthFt,
            widthFt,
            depthFt);
    }

    /// <summary>
    /// Solids with zero volume are skipped. Nested instances and elements are searched recursively,
    /// and any level deeper than 4 is ignored.
    /// </summary>
    private static void CollectVertices(
        GeometryElement? element,
        List<XYZ> vertices,
        int depth)
    {
        if (element is null || depth > 4)
        {
            return;
        }

        foreach (GeometryObject geometry in element)
        {
            if (geometry is Solid solid)
            {
                if (solid.Volume <= 1e-9)
                {
                    continue;
                }

                foreach (Edge? edge in solid.Edges)
                {
                    IList<XYZ>? points = edge?.Tessellate();
                    if (points is not null)
                    {
                        vertices.AddRange(points);
                    }
                }
            }
            else if (geometry is GeometryInstance instance)
            {
                CollectVertices(instance.GetInstanceGeometry(), vertices, depth + 1);
            }
            else if (geometry is GeometryElement child)
            {
                CollectVertices(child, vertices, depth + 1);
            }
        }
    }

    /// <summary>
    /// Revit stores lengths in feet internally, so Mm and ToMm convert between millimetres and
    /// those units.
    /// </summary>
    private static double Mm(double millimeters)
    {
        return UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);
    }

    private static double ToMm(double feet)
    {
        return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
    }
}
