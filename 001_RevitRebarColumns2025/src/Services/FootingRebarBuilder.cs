/*
 * Reinforces a box footing with a bottom mat and an optional top mat, each made of two
 * perpendicular layers. Build sets up each mat's bar type, spacings, legs and cover plane.
 * Validate checks that bars, spacings and legs fit before anything is created. CreateMat then
 * makes one rebar per layer, laid out as a set across the footing. Elevations run from the footing
 * underside at 0 up to Height, and legs turn straight bars into U-shapes.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;

namespace RevitRebarColumns2025.Services;

public class FootingRebarBuilder
{
    private const double MinBarClearMm = 25;
    /// <summary>
    /// Largest allowed vertical overlap between the bottom mat's legs and the top mat's legs.
    /// </summary>
    private const double MaxLegOverlapMm = 300;

    private readonly Document _doc;
    private readonly FootingRebarSettings _settings;

    public FootingRebarBuilder(Document doc, FootingRebarSettings settings)
    {
        _doc = doc;
        _settings = settings;
    }

    // True si la forma con patas no se pudo usar y la barra se creó por curvas.
    public bool ShapeFallbackUsed { get; private set; }

    private sealed class Mat
    {
        public string Name = "";
        public RebarBarType Type = null!;
        public double SpacingLong, SpacingShort;
        public int LegDirection;     // +1 gancho hacia arriba, -1 hacia abajo
        public double Leg;
        public int Face;             // +1 malla inferior (hacia arriba), -1 superior
        public double FaceZ;         // plano del recubrimiento (inferior o superior)
        public double D => Type.BarModelDiameter;
        /// <summary>
        /// Long-direction bars sit one diameter inward from the transverse bars. A bottom mat with
        /// 75 mm cover and 16 mm bars gives ZShort 83 mm and ZLong 99 mm; the top mat mirrors this
        /// downward.
        /// </summary>
        public double ZLong => FaceZ + Face * 1.5 * D;   // barras a lo largo
        public double ZShort => FaceZ + Face * D / 2;    // barras transversales
    }

    public void Build(Element footing, FootingGeometry g)
    {
        var bottom = new Mat
        {
            Name = "inferiores", Type = _settings.BottomBarType,
            SpacingLong = Mm(_settings.BottomSpacingLongMm),
            SpacingShort = Mm(_settings.BottomSpacingShortMm),
            LegDirection = _settings.BottomHooks ? 1 : 0,
            Leg = Mm(_settings.BottomLegMm), Face = 1,
            FaceZ = Mm(_settings.CoverBottomMm)
        };
        Mat? top = null;
        // The top mat's cover plane uses the side cover measured down from Height, and its legs
        // point down.
        if (_settings.TopEnabled)
            top = new Mat
            {
                Name = "superiores", Type = _settings.TopBarType,
                SpacingLong = Mm(_settings.TopSpacingLongMm),
                SpacingShort = Mm(_settings.TopSpacingShortMm),
                LegDirection = _settings.TopHooks ? -1 : 0,
                Leg = Mm(_settings.TopLegMm), Face = -1,
                FaceZ = g.Height - Mm(_settings.CoverSideMm)
            };

        // Everything is checked first, so when a check throws, no rebar from this call exists yet.
        Validate(g, bottom, top);

        CreateMat(footing, g, bottom);
        if (top is not null)
            CreateMat(footing, g, top);
    }

    private void Validate(FootingGeometry g, Mat bottom, Mat? top)
    {
        var cover = Mm(_settings.CoverSideMm);
        var minClear = Mm(MinBarClearMm);
        foreach (var mat in top is null ? new[] { bottom } : new[] { bottom, top })
        {
            var d = mat.D;
            // These plan checks match the largest run and spread used in CreateMat; the short
            // spread loses 1.5·d.
            if (g.LengthLong / 2 - cover - d / 2 <= 0 ||
                g.LengthShort / 2 - cover - 1.5 * d <= 0)
                throw new InvalidOperationException(
                    $"Las barras {mat.Name} no caben en la planta de la zapata.");
            foreach (var spacing in new[] { mat.SpacingLong, mat.SpacingShort })
                if (spacing - d < System.Math.Max(d, minClear))
                    throw new InvalidOperationException(
                        $"La separación de las barras {mat.Name} es menor que " +
                        "la libre mínima.");
            if (mat.LegDirection != 0)
            {
                var legEnd = mat.ZLong + mat.LegDirection * mat.Leg;
                var limit = mat.LegDirection > 0
                    ? g.Height - cover : Mm(_settings.CoverBottomMm);
                // Multiplying by the direction lets one test cover both cases: an up leg must stay
                // below Height minus cover, and a down leg must stay above the bottom cover.
                if ((limit - legEnd) * mat.LegDirection < 0)
                    throw new InvalidOperationException(
                        $"Las patas de las barras {mat.Name} no caben en la altura "
                        + "de la zapata.");
            }
        }
        if (top is not null)
        {
            // Compares the top of the bottom mat's legs with the bottom of the top mat's legs;
            // more than 300 mm of overlap fails.
            var bottomTop = bottom.ZLong + (bottom.LegDirection > 0 ? bottom.Leg : 0);
            var topBottom = top.ZLong - (top.LegDirection < 0 ? top.Leg : 0);
            if (bottomTop - topBottom > Mm(MaxLegOverlapMm))
                throw new InvalidOperationException(
                    $"Las mallas inferior y superior se solapan más de {MaxLegOverlapMm} mm: la " +
                    "altura es muy baja o las patas muy largas.");
        }
    }

    private void CreateMat(Element footing, FootingGeometry g, Mat mat)
    {
        var cover = Mm(_settings.CoverSideMm);
        var d = mat.D;

        // Barras a lo largo del eje corto.
        var runShort = g.LengthShort / 2 - cover - d / 2;
        var spreadLong = g.LengthLong / 2 - cover - d / 2;
        // Short-axis bars lie at ZShort and are repeated along the long axis.
        CreateLayer(footing, g, mat, false, runShort, mat.ZShort, spreadLong,
            mat.SpacingShort);

        // Barras a lo largo del eje largo.
        var runLong = g.LengthLong / 2 - cover - d / 2;
        var spreadShort = g.LengthShort / 2 - cover - 1.5 * d;
        // Long-axis bars lie at ZLong and are repeated across the short axis, kept 1.5·d inside
        // the cover.
        CreateLayer(footing, g, mat, true, runLong, mat.ZLong, spreadShort,
            mat.SpacingLong);
    }

    private void CreateLayer(
        Element footing, FootingGeometry g, Mat mat,
        bool alongLong, double run, double z, double spread, double maxSpacing)
    {
        // El espaciado real nunca rebasa el máximo de la especificación.
        var totalSpread = 2 * spread;
        // Intervals round up so the spacing never exceeds the maximum: a 1700 mm spread at 200 mm
        // gives 9 intervals, that is 10 bars at 188.9 mm.
        var count = (int)System.Math.Ceiling(totalSpread / maxSpacing - 1e-9) + 1;
        var spacing = count > 1 ? totalSpread / (count - 1) : 0;
        // The first bar sits at -spread and the layout carries the set to +spread; a single bar is
        // centered.
        var spreadStart = count > 1 ? -spread : 0;

        IList<Curve> curves = new List<Curve>();
        // Legs turn away from the bar's plane by Leg in LegDirection: up for the bottom mat, down
        // for the top mat.
        var legZ = z + mat.LegDirection * mat.Leg;
        if (mat.LegDirection == 0)
        {
            curves.Add(Line.CreateBound(
                Point(g, alongLong, -run, spreadStart, z),
                Point(g, alongLong, run, spreadStart, z)));
        }
        else
        {
            // Leg, main run, leg, drawn in sequence so the curves join end to end.
            curves.Add(Line.CreateBound(
                Point(g, alongLong, -run, spreadStart, legZ),
                Point(g, alongLong, -run, spreadStart, z)));
            curves.Add(Line.CreateBound(
                Point(g, alongLong, -run, spreadStart, z),
                Point(g, alongLong, run, spreadStart, z)));
            curves.Add(Line.CreateBound(
                Point(g, alongLong, run, spreadStart, z),
                Point(g, alongLong, run, spreadStart, legZ)));
        }

        // Barras a lo largo del eje corto se reparten a lo largo del largo.
        var normal = alongLong ? g.AxisShort : g.AxisLong;
        // Passing the spread axis as the normal makes the set repeat along it.
        var rebar = CreateBar(footing, mat, normal, curves);
        if (count > 1)
            rebar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(
                count, spacing, true, true, true);
    }

    private Rebar CreateBar(
        Element footing, Mat mat, XYZ normal, IList<Curve> curves)
    {
        try
        {
            Rebar? rebar = null;

            // A three-curve bar with a leg shape is tried shape-first. Any exception there falls
            // back to free curves and sets ShapeFallbackUsed, which then stays true for this
            // builder.
            if (curves.Count == 3 && _settings.LegShape is not null)
            {
                try
                {
                    rebar = Rebar.CreateFromCurvesAndShape(
                        _doc, _settings.LegShape, mat.Type, null, null, footing,
                        normal, curves, RebarHookOrientation.Right,
                        RebarHookOrientation.Right);
                }
                catch (Exception)
                {
                    ShapeFallbackUsed = true;
                }
            }

            rebar ??= Rebar.CreateFromCurves(
                _doc, RebarStyle.Standard, mat.Type, null, null, footing,
                normal, curves, RebarHookOrientation.Right,
                RebarHookOrientation.Right, true, true);

            if (rebar is null)
                throw new InvalidOperationException(
                    "Revit no devolvió la barra");
            return rebar;
        }
        catch (Exception ex)
        {
            // Every failure, including a null bar, is rethrown with the mat's name.
            throw new InvalidOperationException(
                $"No se pudo crear una barra {mat.Name} ({ex.Message})", ex);
        }
    }

    /// <summary>
    /// Swaps the two plan coordinates when the bar runs along the short axis.
    /// </summary>
    private static XYZ Point(
        FootingGeometry g, bool alongLong, double along, double across, double z) =>
        alongLong ? g.Point(along, across, z) : g.Point(across, along, z);

    private static double Mm(double mm) =>
        UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
}
