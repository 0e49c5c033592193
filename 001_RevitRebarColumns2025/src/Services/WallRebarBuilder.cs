using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;

namespace RevitRebarColumns2025.Services;

/// <summary>
/// Places vertical bars (bastones) and horizontal bars (serpentinas) in a straight block wall, each
/// direction as one bar set spread evenly between the covers; all lengths are Revit internal units,
/// with millimetre settings converted through Mm.
/// </summary>
public class WallRebarBuilder
{
    private readonly Document _doc;
    private readonly WallRebarSettings _settings;

    public WallRebarBuilder(Document doc, WallRebarSettings settings)
    {
        _doc = doc;
        _settings = settings;
    }

    public WallRebarResult Build(Wall wall, WallGeometry g)
    {
        var result = new WallRebarResult();
        double cover = Mm(_settings.CoverMm);

        if (_settings.VerticalEnabled)
        {
            // Spread along the wall between the end covers, running from the base cover to the top cover.
            var set = Layout(g.UMin + cover, g.UMax - cover, _settings.VerticalSpacingMm, "bastones");
            double extension = Extension(_settings.VerticalBarType, set.spacing, _settings.VerticalExtendEnabled,
                _settings.VerticalExtendBottom, _settings.VerticalExtendTop, _settings.VerticalExtendAutomatic,
                _settings.VerticalExtendLengthMm);
            var (zStart, zEnd) = Ends(g.ZMin, g.ZMax, cover, _settings.VerticalExtendEnabled && _settings.VerticalExtendBottom,
                _settings.VerticalExtendEnabled && _settings.VerticalExtendTop, extension);
            if (zEnd <= zStart)
                throw new InvalidOperationException("El muro es demasiado bajo para el recubrimiento.");

            CreateSet(wall, _settings.VerticalBarType, _settings.VerticalHookType,
                _settings.VerticalHookBottom, _settings.VerticalHookTop,
                g.Point(set.first, g.VCenter, zStart), g.Point(set.first, g.VCenter, zEnd),
                g.Direction, set.count, set.spacing, "bastones");

            result.VerticalCount = set.count;
            result.VerticalSpacingMm = ToMm(set.spacing);
            result.VerticalExtensionMm = extension;
        }

        if (_settings.HorizontalEnabled)
        {
            // Spread up the wall between the base and top covers, running between the end covers.
            var set = Layout(g.ZMin + cover, g.ZMax - cover, _settings.HorizontalSpacingMm, "serpentinas");
            double extension = Extension(_settings.HorizontalBarType, set.spacing, _settings.HorizontalExtendEnabled,
                _settings.HorizontalExtendStart, _settings.HorizontalExtendEnd, _settings.HorizontalExtendAutomatic,
                _settings.HorizontalExtendLengthMm);
            var (uStart, uEnd) = Ends(g.UMin, g.UMax, cover, _settings.HorizontalExtendEnabled && _settings.HorizontalExtendStart,
                _settings.HorizontalExtendEnabled && _settings.HorizontalExtendEnd, extension);
            if (uEnd <= uStart)
                throw new InvalidOperationException("El muro es demasiado corto para el recubrimiento.");

            CreateSet(wall, _settings.HorizontalBarType, _settings.HorizontalHookType,
                _settings.HorizontalHookStart, _settings.HorizontalHookEnd,
                g.Point(uStart, g.VCenter, set.first), g.Point(uEnd, g.VCenter, set.first),
                XYZ.BasisZ, set.count, set.spacing, "serpentinas");

            result.HorizontalCount = set.count;
            result.HorizontalSpacingMm = ToMm(set.spacing);
            result.HorizontalExtensionMm = extension;
        }

        return result;
    }

    /// <summary>
    /// Bars from <paramref name="from"/> to <paramref name="to"/>, the count rounded up so the real
    /// spacing never passes the maximum; 1000 at 300 gives 5 bars at 250.
    /// </summary>
    private static (double first, int count, double spacing) Layout(double from, double to, double maxSpacingMm, string name)
    {
        double span = to - from;
        if (span <= 0)
            throw new InvalidOperationException($"Los {name} no caben en el muro con el recubrimiento.");
        int count = (int)Math.Ceiling(span / Mm(maxSpacingMm) - 1e-9) + 1;
        return (from, count, span / (count - 1));
    }

    /// <summary>
    /// Where the bars start and end: an extended end runs past the wall face by the extension, the
    /// other stops one cover inside.
    /// </summary>
    private static (double start, double end) Ends(double min, double max, double cover, bool extendStart,
        bool extendEnd, double extensionMm) =>
        (extendStart ? min - Mm(extensionMm) : min + cover, extendEnd ? max + Mm(extensionMm) : max - cover);

    /// <summary>
    /// The length added past an extended end (mm), 0 with no end extended: the typed one, or the
    /// masonry development length of the bar with its clear spacing.
    /// </summary>
    private double Extension(RebarBarType type, double spacing, bool enabled, bool first, bool second,
        bool automatic, double lengthMm)
    {
        if (!enabled || !(first || second))
            return 0;
        if (!automatic)
            return lengthMm;
        double dbMm = ToMm(type.BarModelDiameter);
        return MasonryDevelopmentLength.Compute(dbMm, _settings.CoverMm, ToMm(spacing) - dbMm,
            _settings.FyMpa, _settings.FmMpa);
    }

    private void CreateSet(Wall wall, RebarBarType type, RebarHookType hookType, bool hookAtStart, bool hookAtEnd,
        XYZ start, XYZ end, XYZ normal, int count, double spacing, string name)
    {
        // FlipHooks swaps the side the hooks turn to, as in the column and beam ties.
        RebarHookOrientation orientation = _settings.FlipHooks
            ? RebarHookOrientation.Right : RebarHookOrientation.Left;
        Rebar rebar;
        try
        {
            rebar = Rebar.CreateFromCurves(_doc, RebarStyle.Standard, type,
                hookAtStart ? hookType : null, hookAtEnd ? hookType : null, wall, normal,
                new List<Curve> { Line.CreateBound(start, end) },
                orientation, orientation, true, true);
            if (rebar == null)
                throw new InvalidOperationException("Revit no devolvió la barra");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"No se pudieron crear los {name} ({ex.Message})", ex);
        }

        // The set runs along the normal from the first bar: from the wall start, or from the bottom.
        if (count > 1)
            rebar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(count, spacing, true, true, true);
    }

    private static double Mm(double mm) =>
        UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);

    private static double ToMm(double feet) =>
        UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
}
