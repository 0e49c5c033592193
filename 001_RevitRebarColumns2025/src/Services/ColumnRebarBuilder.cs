/*
 * Places concrete column reinforcement from a precomputed section: vertical bars around the
 * perimeter or on a circle, and ties grouped into closely spaced end zones and a wider middle
 * zone. Build converts the millimetre settings to internal units, derives bar and tie centerline
 * offsets from cover and diameters, and rejects sections or heights that leave no room. Each tie
 * group is one rebar given a number-with-spacing layout. The circular tie shape is looked up once
 * at construction and is needed only when a circular column is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;

namespace RevitRebarColumns2025.Services;

public class ColumnRebarBuilder
{
    private const double MinConfinedLengthMm = 450;

    private readonly Document _doc;
    private readonly ColumnRebarSettings _settings;
    /// <summary>
    /// Null when the project has no lapped-circle shape; only CreateCircularTie throws on that.
    /// </summary>
    private readonly RebarShape _circularTieShape;

    public ColumnRebarBuilder(Document doc, ColumnRebarSettings settings)
    {
        _doc = doc;
        _settings = settings;
        _circularTieShape = FindCircularTieShape(doc);
    }

    public void Build(FamilyInstance column, ColumnGeometry g)
    {
        var cover = Mm(_settings.CoverMm);
        var dl = _settings.LongitudinalBarType.BarModelDiameter;
        var ds = _settings.StirrupBarType.BarModelDiameter;

        // Bar centers sit inside both the cover and the tie. For a 400 mm width, 40 mm cover, 10
        // mm tie and 16 mm bar, the offset is 200-40-10-8 = 142 mm.
        var longU = g.Width / 2 - cover - ds - dl / 2;       // long bar centerline
        var longV = g.Depth / 2 - cover - ds - dl / 2;
        // Tie offsets always exceed bar offsets, so only the bar offsets need the fit check.
        var stirU = g.Width / 2 - cover - ds / 2;            // stirrup centerline
        var stirV = g.Depth / 2 - cover - ds / 2;
        if (longU <= 0 || longV <= 0)
            throw new InvalidOperationException(
                "El recubrimiento y los diámetros no caben en la sección.");

        var zStart = g.BaseCenter.Z + cover;
        var zEnd = g.BaseCenter.Z + g.Height - cover;
        if (zEnd <= zStart)
            throw new InvalidOperationException(
                "La columna es demasiado corta para el recubrimiento.");

        // With splicing on, bars extend past the top cover by the splice length, while ties still
        // stop at zEnd.
        var zBarEnd = zEnd + (_settings.SpliceEnabled ? SpliceLength(dl) : 0);
        CreateLongitudinalBars(column, g, longU, longV, zStart, zBarEnd);
        CreateStirrups(column, g, stirU, stirV, zStart, zEnd);
    }

    private double SpliceLength(double barDiameter)
    {
        if (!_settings.SpliceAutomatic)
            return Mm(_settings.SpliceLengthMm);
        // Longitud de desarrollo de una barra corrida, no menos de 30 cm.
        var fyMpa = _settings.FyMpa;
        // Development length in millimetres: fy 420 MPa with a 16 mm bar gives 0.071·420·16 =
        // 477.1 mm, which is rounded below to 480 mm. Above 420 MPa the factor is 0.13·fy-24.
        var developmentMm = (fyMpa <= 420 ? 0.071 * fyMpa : 0.13 * fyMpa - 24)
            * UnitUtils.ConvertFromInternalUnits(barDiameter, UnitTypeId.Millimeters);
        // At least 300 mm, rounded up to the next 10 mm.
        return Mm(System.Math.Ceiling(
            System.Math.Max(developmentMm, 300) / 10) * 10);
    }

    private void CreateLongitudinalBars(
        FamilyInstance column, ColumnGeometry g,
        double halfU, double halfV, double zStart, double zEnd)
    {
        foreach (var position in LongitudinalPositions(g, halfU, halfV))
        {
            var (u, v) = position;
            var start = Point(g, u, v, zStart);
            var end = Point(g, u, v, zEnd);
            var curve = Line.CreateBound(start, end);
            // Any failure, including a null bar, is rethrown with the original exception attached.
            try
            {
                if (Rebar.CreateFromCurves(
                        _doc, RebarStyle.Standard, _settings.LongitudinalBarType,
                        null, null, column, g.AxisWidth,
                        new List<Curve> { curve },
                        RebarHookOrientation.Right, RebarHookOrientation.Right,
                        true, true) is null)
                    throw new InvalidOperationException("Revit no devolvió la barra");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"No se pudo crear una barra longitudinal ({ex.Message})", ex);
            }
        }
    }

    private IEnumerable<(double u, double v)> LongitudinalPositions(
        ColumnGeometry g, double halfU, double halfV)
    {
        // Circular sections use halfU as the radius and place at least four bars at equal angles,
        // starting on the width axis.
        if (g.IsCircular)
        {
            var count = System.Math.Max(4, _settings.BarsCircular);
            for (var i = 0; i < count; i++)
            {
                var a = System.Math.PI * 2 * i / count;
                yield return (halfU * System.Math.Cos(a), halfU * System.Math.Sin(a));
            }
            yield break;
        }

        // The first loop puts nU bars, corners included, on both faces at ±halfV. The second adds
        // nV-2 interior bars on both sides at ±halfU, so nU 3 and nV 4 give 10 bars.
        var nU = System.Math.Max(2, _settings.BarsAlongWidth);
        var nV = System.Math.Max(2, _settings.BarsAlongDepth);
        for (var i = 0; i < nU; i++)
        {
            var u = -halfU + i * (2 * halfU) / (nU - 1);
            yield return (u, -halfV);
            yield return (u, halfV);
        }
        for (var i = 1; i < nV - 1; i++)
        {
            var v = -halfV + i * (2 * halfV) / (nV - 1);
            yield return (-halfU, v);
            yield return (halfU, v);
        }
    }

    private void CreateStirrups(
        FamilyInstance column, ColumnGeometry g,
        double stirU, double stirV, double zStart, double zEnd)
    {
        var zoneSpacing = Mm(_settings.StirrupSpacingConfinedMm);
        var middleSpacing = Mm(_settings.StirrupSpacingMiddleMm);
        var length = zEnd - zStart;
        // The automatic zone is the largest of the greater section side, a sixth of the height and
        // 450 mm: a 400×500 mm column 3000 mm high gives 500 mm.
        var confined = _settings.ConfinedAutomatic
            ? System.Math.Max(System.Math.Max(g.Width, g.Depth),
                System.Math.Max(g.Height / 6, Mm(MinConfinedLengthMm)))
            : Mm(_settings.ConfinedLengthMm);

        // When the end zones would meet, they merge into one set at the confined spacing over the
        // whole clear length.
        if (length <= 2 * confined)
        {
            CreateStirrupSet(column, g, stirU, stirV, zStart,
                CountFor(length, zoneSpacing), zoneSpacing);
            return;
        }

        // Each end zone gets floor(confined/spacing)+1 ties. The middle runs from the last bottom
        // tie to the first top tie, so no position is doubled.
        var confinedBars = CountFor(confined, zoneSpacing);
        var middleStart = zStart + (confinedBars - 1) * zoneSpacing;
        var middleEnd = zEnd - (confinedBars - 1) * zoneSpacing;
        CreateStirrupSet(column, g, stirU, stirV, zStart, confinedBars, zoneSpacing);
        // The top set starts at middleEnd and runs upward, so it ends on zEnd.
        CreateStirrupSet(column, g, stirU, stirV, middleEnd, confinedBars, zoneSpacing);

        // El espaciamiento real nunca rebasa el máximo de la especificación.
        var middleLength = middleEnd - middleStart;
        // Intervals round up so the spacing never exceeds the maximum: 1750 mm at 200 mm gives 9
        // intervals of 194.4 mm. The epsilon stops exact multiples from gaining an interval.
        var middleIntervals = (int)System.Math.Ceiling(
            middleLength / middleSpacing - 1e-9);
        if (middleIntervals > 1)
        {
            var actualSpacing = middleLength / middleIntervals;
            // Only the intervals-1 interior ties are added, since both ends of the middle already
            // hold zone ties.
            CreateStirrupSet(column, g, stirU, stirV,
                middleStart + actualSpacing, middleIntervals - 1, actualSpacing);
        }
    }

    private void CreateStirrupSet(
        FamilyInstance column, ColumnGeometry g,
        double stirU, double stirV, double z, int count, double spacing)
    {
        var rebar = g.IsCircular
            ? CreateCircularTie(column, g, stirU, z)
            : CreateRectangularTie(column, g, stirU, stirV, z);
        if (count <= 1)
            return;
        // The layout runs from the first tie along its normal side with both ends included, so
        // callers pass the lowest tie's elevation.
        rebar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(
            count, spacing, true,
            true, true);
    }

    private Rebar CreateRectangularTie(
        FamilyInstance column, ColumnGeometry g,
        double stirU, double stirV, double z)
    {
        var p1 = Point(g, -stirU, -stirV, z);
        var p2 = Point(g, stirU, -stirV, z);
        var p3 = Point(g, stirU, stirV, z);
        var p4 = Point(g, -stirU, stirV, z);
        IList<Curve> curves = new List<Curve>
        {
            Line.CreateBound(p1, p2), Line.CreateBound(p2, p3),
            Line.CreateBound(p3, p4), Line.CreateBound(p4, p1)
        };
        var orientation = _settings.FlipHooks
            ? RebarHookOrientation.Right : RebarHookOrientation.Left;
        var rebar = Rebar.CreateFromCurves(
            _doc, RebarStyle.StirrupTie, _settings.StirrupBarType,
            _settings.StirrupHookType, _settings.StirrupHookType, column,
            XYZ.BasisZ, curves, orientation, orientation, true, true);
        if (rebar is null)
            throw new InvalidOperationException("Revit no pudo crear un estribo.");
        return rebar;
    }

    private Rebar CreateCircularTie(
        FamilyInstance column, ColumnGeometry g, double radius, double z)
    {
        if (_circularTieShape is null)
            throw new InvalidOperationException(
                "El proyecto no tiene una forma de aro circular (como M_T3). " +
                "Cárgala desde la biblioteca de formas de refuerzo.");

        // The shape is placed at the corner of a square of side 2·radius around the axis and
        // scaled into it, which matches the tie centerline circle.
        var placement = Point(g, -radius, -radius, z);
        var diameterU = g.AxisWidth * (2 * radius);
        var diameterV = g.AxisDepth * (2 * radius);
        var rebar = Rebar.CreateFromRebarShape(
            _doc, _circularTieShape, _settings.StirrupBarType, column,
            placement, g.AxisWidth, g.AxisDepth);
        if (rebar is null)
            throw new InvalidOperationException(
                $"Revit no pudo crear el aro circular con la forma " +
                $"{_circularTieShape.Name}.");

        rebar.GetShapeDrivenAccessor().ScaleToBox(placement, diameterU, diameterV);
        var orientation = _settings.FlipHooks
            ? RebarHookOrientation.Left : RebarHookOrientation.Right;
        // Hook type and orientation are set on both ends after creation, because shape-based
        // creation takes no hook arguments. FlipHooks maps here the opposite way from rectangular
        // ties.
        for (var end = 0; end < 2; end++)
        {
            rebar.SetHookTypeId(end, _settings.StirrupHookType.Id);
            rebar.SetHookOrientation(end, orientation);
        }
        return rebar;
    }

    public static bool HasCircularTieShape(Document doc) =>
        FindCircularTieShape(doc) is not null;

    // Formas de círculo traslapado, primero las de estilo estribo; se
    // prefiere M_T3 si está cargada.
    private static RebarShape FindCircularTieShape(Document doc)
    {
        // The stable ordering puts stirrup-tie-style shapes first. M_T3 is chosen wherever it
        // appears; otherwise the first candidate is used.
        var candidates = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarShape))
            .Cast<RebarShape>()
            .Where(IsLappedCircle)
            .OrderBy(s => s.RebarStyle != RebarStyle.StirrupTie ? 1 : 0)
            .ToList();
        return candidates.FirstOrDefault(s => s.Name == "M_T3")
               ?? candidates.FirstOrDefault();
    }

    private static bool IsLappedCircle(RebarShape shape)
    {
        if (shape.GetRebarShapeDefinition() is not RebarShapeDefinitionByArc arc)
            return false;
        return arc.Type == RebarShapeDefinitionByArcType.LappedCircle;
    }

    /// <summary>
    /// The epsilon keeps 600/100, evaluated just under 6, from losing a tie; that case gives 7
    /// ties.
    /// </summary>
    private static int CountFor(double zoneLength, double spacing) =>
        (int)System.Math.Floor(zoneLength / spacing + 1e-9) + 1;

    private static XYZ Point(ColumnGeometry g, double u, double v, double z)
    {
        // Offsets lie in the section plane, and the base center's elevation is replaced by the
        // absolute z.
        var p = g.BaseCenter + g.AxisWidth * u + g.AxisDepth * v;
        return new XYZ(p.X, p.Y, z);
    }

    private static double Mm(double mm) =>
        UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
}
