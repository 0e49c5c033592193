/*
 * Creates Revit rebar inside a beam from a BeamGeometry, passing positions as a distance along the
 * beam, a width offset and a height offset. Build converts the millimetre settings to internal
 * units and checks that cover and stirrup fit. It then creates the bottom row, the top row, the
 * optional side bars and finally the stirrups, in that order. The first problem throws
 * InvalidOperationException, and bars created before it are not removed here. Longitudinal bars
 * are separate Rebar elements, while each stirrup set is one element with a number-with-spacing
 * layout.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;

namespace RevitRebarColumns2025.Services;

/// <summary>
/// Builds the reinforcement of a straight concrete beam:
/// • longitudinal bars in the bottom row, top row and lateral faces;
/// • vertical stirrups: a confined zone at both ends (closer spacing) and
///   a middle zone divided evenly into steps no longer than the middle
///   spacing.
/// </summary>
public class BeamRebarBuilder
{
    /// <summary>
    /// Minimum clear gap between bars; wherever it is used, the bar diameter governs instead when
    /// it is larger.
    /// </summary>
    private const double MinBarClearMm = 25.0;

    private readonly Document _doc;
    private readonly BeamRebarSettings _settings;

    public BeamRebarBuilder(Document doc, BeamRebarSettings settings)
    {
        _doc = doc;
        _settings = settings;
    }

    public void Build(FamilyInstance beam, BeamGeometry g)
    {
        // Cover also trims the stirrup range, which runs from cover to Length − cover along the
        // beam.
        double cover = Mm(_settings.CoverMm);
        double dStir = _settings.StirrupBarType.BarModelDiameter;
        double aStart = cover; // stirrup face at the beam's local start
        double aEnd = g.Length - cover;
        if (aEnd <= aStart)
        {
            throw new InvalidOperationException(
                "La viga es demasiado corta para el recubrimiento.");
        }

        // Half-dimensions of the stirrup centerline in the cross-section.
        double uMax = g.Width / 2.0 - cover - dStir / 2.0;
        double zHalf = g.Height / 2.0 - cover - dStir / 2.0;
        // Example: a 300 mm width with 40 mm cover and a 10 mm stirrup gives uMax = 150 − 40 − 5 =
        // 105 mm. A value of zero or less means the stirrup centerline would reach the section
        // centre.
        if (uMax <= 0 || zHalf <= 0)
        {
            throw new InvalidOperationException(
                "El recubrimiento y los diámetros no caben en la sección.");
        }

        // With extension on, a bar starts extension A before the beam start (negative a) or ends
        // extension B past Length. A zero extension falls back to the cover-trimmed end, not to
        // the beam end.
        double effAStart = _settings.ExtendMainBars && _settings.MainExtensionAMm > 0
            ? -Mm(_settings.MainExtensionAMm)
            : aStart;
        double effAEnd = _settings.ExtendMainBars && _settings.MainExtensionBMm > 0
            ? g.Length + Mm(_settings.MainExtensionBMm)
            : aEnd;

        // The side argument sets the row's height sign: −1 places the bottom row and +1 the top
        // row.
        CreateLongitudinalRow(beam, g, _settings.BottomBarType, _settings.BottomBars,
            -1, cover, dStir, effAStart, effAEnd, "inferiores");
        CreateLongitudinalRow(beam, g, _settings.TopBarType, _settings.TopBars,
            1, cover, dStir, effAStart, effAEnd, "superiores");

        // Intermediate lateral bars on each face, evenly spaced between the
        // bottom and top rows.
        if (_settings.SideBarsEnabled)
        {
            // Side bars have their own extension switches, independent of the main bars.
            double effSideAStart = _settings.ExtendSideBars && _settings.SideExtensionAMm > 0
                ? -Mm(_settings.SideExtensionAMm)
                : aStart;
            double effSideAEnd = _settings.ExtendSideBars && _settings.SideExtensionBMm > 0
                ? g.Length + Mm(_settings.SideExtensionBMm)
                : aEnd;
            CreateSideBars(beam, g, cover, dStir, effSideAStart, effSideAEnd);
        }

        // Stirrups always use the cover-trimmed range and never the extensions.
        CreateStirrups(beam, g, uMax, zHalf, aStart, aEnd);
    }

    /// <summary>
    /// Intermediate lateral bars: <see cref="BeamRebarSettings.SideBarsPerFace"/>
    /// bars on each face, evenly spaced between the bottom and top rows,
    /// keeping the minimum clear distance from the rows and between
    /// themselves.
    /// </summary>
    private void CreateSideBars(FamilyInstance beam, BeamGeometry g,
        double cover, double dStir, double aStart, double aEnd)
    {
        RebarBarType type = _settings.SideBarType;
        int perFace = _settings.SideBarsPerFace;

        double dSide = type.BarModelDiameter;
        double dBottom = _settings.BottomBarType.BarModelDiameter;
        double dTop = _settings.TopBarType.BarModelDiameter;

        // Inner face of the stirrup, measured from the section's center.
        double zHalf = g.Height / 2.0 - cover - dStir;

        // Side bars sit against the stirrup's vertical legs.
        double uMax = g.Width / 2.0 - cover - dStir - dSide / 2.0;

        // Heights of the bottom and top row centers; the side bars are
        // spaced evenly between them.
        double vBottom = -(zHalf - dBottom / 2.0);
        // vBottom and vTop equal the row-centre heights used by CreateLongitudinalRow, so side
        // bars are spaced between the actual row centres.
        double vTop = zHalf - dTop / 2.0;
        // Example: rows at −200 and +200 mm with 2 bars per face give a spacing of 400/3 ≈ 133 mm,
        // placing the bars at about −67 and +67 mm.
        double spacing = (vTop - vBottom) / (perFace + 1.0);
        if (uMax <= 0 || spacing <= 0)
        {
            throw new InvalidOperationException(
                "Las barras laterales no caben en la sección.");
        }
        double minClearance = System.Math.Max(dSide, Mm(MinBarClearMm));
        // Clear gap from the lowest side bar to a row bar: the centre spacing minus both radii,
        // using the larger row diameter.
        double limitedBySpacing = spacing - dSide / 2.0
            - System.Math.Max(dBottom, dTop) / 2.0;
        // Clear gap between neighbouring side bars; a single bar per face has no neighbour, so it
        // sets no limit.
        double limitedByLongitudinal = perFace > 1 ? spacing - dSide : double.MaxValue;
        if (System.Math.Min(limitedBySpacing, limitedByLongitudinal) < minClearance)
        {
            throw new InvalidOperationException(
                $"Las {perFace} barras laterales por cara no caben en la " +
                "altura con la separación mínima.");
        }

        // Each level yields two bars, one per face, so 2 × perFace elements are created.
        for (int k = 1; k <= perFace; k++)
        {
            double v = vBottom + k * spacing;
            CreateStraightBar(beam, g, type, -uMax, v, aStart, aEnd, "laterales");
            CreateStraightBar(beam, g, type, uMax, v, aStart, aEnd, "laterales");
        }
    }

    /// <summary>
    /// Places count bars across the width at height side × z, with the outer bars against the
    /// stirrup's inner face. A count of zero or less creates nothing.
    /// </summary>
    private void CreateLongitudinalRow(FamilyInstance beam, BeamGeometry g,
        RebarBarType type, int count, int side,
        double cover, double dStir, double aStart, double aEnd, string name)
    {
        double d = type.BarModelDiameter;
        double uMax = g.Width / 2.0 - cover - dStir - d / 2.0;
        double z = g.Height / 2.0 - cover - dStir - d / 2.0;
        if (uMax <= 0 || z <= 0)
        {
            throw new InvalidOperationException(
                $"Las barras {name} no caben en la sección.");
        }

        // The clear gap between neighbouring bars must be at least one bar
        // diameter and the minimum clearance.
        if (count > 1
            && 2 * uMax / (count - 1) - d < System.Math.Max(d, Mm(MinBarClearMm)))
        {
            throw new InvalidOperationException(
                $"Las {count} barras {name} no caben en el ancho con la " +
                "separación mínima.");
        }

        // Example: with uMax 85 mm and three 16 mm bars, the centre spacing is 85 mm and the clear
        // gap is 69 mm, at least max(16, 25), so the row fits.
        for (int k = 0; k < count; k++)
        {
            // A single bar sits on the centreline; otherwise the bars run evenly from −uMax to
            // +uMax, for example −85, 0 and +85 mm.
            double u = count == 1 ? 0 : -uMax + k * (2 * uMax) / (count - 1);
            CreateStraightBar(beam, g, type, u, side * z, aStart, aEnd, name);
        }
    }

    private void CreateStraightBar(FamilyInstance beam, BeamGeometry g,
        RebarBarType type, double u, double v,
        double aStart, double aEnd, string name)
    {
        Line curve = Line.CreateBound(g.Point(aStart, u, v), g.Point(aEnd, u, v));
        try
        {
            // The null hook types give a straight bar. AxisWidth is the normal, so the bar lies in
            // the vertical plane along the beam.
            Rebar rebar = Rebar.CreateFromCurves(_doc, RebarStyle.Standard, type,
                null, null, beam, g.AxisWidth,
                new List<Curve> { curve },
                RebarHookOrientation.Right, RebarHookOrientation.Right,
                true, true);
            if (rebar == null)
                throw new InvalidOperationException("Revit no devolvió la barra");
        }
        catch (Exception e)
        {
            // Any failure, including a null return, is rethrown with the bar group name, keeping
            // the inner exception.
            throw new InvalidOperationException(
                $"No se pudo crear una barra {name} ({e.Message})", e);
        }
    }

    private void CreateStirrups(FamilyInstance beam, BeamGeometry g,
        double stirU, double stirV, double aStart, double aEnd)
    {
        double sConf = Mm(_settings.StirrupSpacingConfinedMm);
        double sMid = Mm(_settings.StirrupSpacingMiddleMm);

        double totalLength = aEnd - aStart;
        // The automatic confined length is twice the beam height; for example, a 500 mm deep beam
        // gets 1000 mm at each end.
        double lConf = _settings.ConfinedAutomatic
            ? 2.0 * g.Height
            : Mm(_settings.ConfinedLengthMm);

        // A beam too short for two confined zones gets one set at confined spacing over its whole
        // stirrup range.
        if (totalLength <= 2.0 * lConf)
        {
            CreateStirrupSet(beam, g, stirU, stirV, aStart,
                CountFor(totalLength, sConf), sConf);
            return;
        }

        // Example: lConf 1000 mm with sConf 100 mm gives 11 stirrups. The last one sits 1000 mm
        // from aStart, which is where the middle zone begins.
        int mConf = CountFor(lConf, sConf);
        double zoneAStart = aStart + (mConf - 1) * sConf;
        double zoneAEnd = aEnd - (mConf - 1) * sConf;

        CreateStirrupSet(beam, g, stirU, stirV, aStart, mConf, sConf);
        // The end set starts at zoneAEnd, so its last stirrup lands exactly on aEnd.
        CreateStirrupSet(beam, g, stirU, stirV, zoneAEnd, mConf, sConf);

        double zoneLength = zoneAEnd - zoneAStart;
        // Rounding up keeps the spacing at or below sMid. The 1e-9 stops an exact multiple being
        // pushed up by rounding. For example, 3000 mm with sMid 200 gives 15 steps, and 2900 mm
        // gives 15 steps of about 193 mm.
        int steps = (int)System.Math.Ceiling(zoneLength / sMid - 1e-9);
        if (steps > 1)
        {
            // Both zone ends already hold confined stirrups, so the middle set starts one spacing
            // in and has steps − 1 bars.
            double spacing = zoneLength / steps;
            CreateStirrupSet(beam, g, stirU, stirV,
                zoneAStart + spacing, steps - 1, spacing);
        }
    }

    /// <summary>
    /// Draws one rectangular stirrup in the cross-section at distance a, using g.Axis as the plane
    /// normal, and optionally repeats it along the beam.
    /// </summary>
    private void CreateStirrupSet(FamilyInstance beam, BeamGeometry g,
        double stirU, double stirV, double a, int count, double spacing)
    {
        // Closed contour around the section; FlipHooks swaps the hook
        // orientation.
        XYZ p1 = g.Point(a, stirU, stirV);
        XYZ p2 = g.Point(a, -stirU, stirV);
        XYZ p3 = g.Point(a, -stirU, -stirV);
        XYZ p4 = g.Point(a, stirU, -stirV);
        IList<Curve> contour = new List<Curve>
        {
            Line.CreateBound(p1, p2),
            Line.CreateBound(p2, p3),
            Line.CreateBound(p3, p4),
            Line.CreateBound(p4, p1),
        };

        RebarHookOrientation orientation = _settings.FlipHooks
            ? RebarHookOrientation.Right
            : RebarHookOrientation.Left;
        Rebar rebar = Rebar.CreateFromCurves(_doc, RebarStyle.StirrupTie,
            _settings.StirrupBarType, _settings.StirrupHookType,
            _settings.StirrupHookType, beam, g.Axis, contour,
            orientation, orientation, true, true);
        if (rebar == null)
            throw new InvalidOperationException("Revit no pudo crear un estribo.");

        // A single stirrup keeps the plain shape. Larger counts are laid out on the side g.Axis
        // points to, with the first and last bars included.
        if (count > 1)
        {
            rebar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(
                count, spacing, true, true, true);
        }
    }

    /// <summary>
    /// Number of stirrups that fit in a zone, counting both ends.
    /// Always ≥ 1.
    /// </summary>
    private static int CountFor(double zoneLength, double spacing)
    {
        // Examples: 1000/100 gives 11 and 950/100 gives 10. The epsilon stops 1000/100 landing at
        // 9.999… and losing a stirrup, and a zero-length zone gives 1.
        return (int)System.Math.Floor(zoneLength / spacing + 1e-9) + 1;
    }

    private static double Mm(double mm)
    {
        // Converts millimetres to Revit's internal length unit (feet).
        return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
    }
}
