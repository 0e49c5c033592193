/*
 * Tests the part 001 footing path, where FootingGeometryReader measures a footing's box and
 * FootingRebarBuilder puts a two-layer bottom mat into it from FootingRebarSettings. Project makes
 * the document and settings. Footing adds a footing turned 30° in plan, optionally with extra
 * solids. Local maps model points to mm in the footing's frame, so the expected values are plain
 * numbers. The tests cover positions and spacing, the choice of bar shape, refused footings, and a
 * wall footing whose long side runs along Y.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;
using RevitRebarColumns2025.Services;
using Xunit;
using static RevitRebar2025.Tests.Fixtures;

namespace RevitRebar2025.Tests;

/// <summary>Part 001 footings: FootingGeometryReader → FootingRebarBuilder, as ReinforceFootingsCommand joins them.</summary>
public class FootingTests
{
    /// <summary>
    /// At 30° Along is (0.866, 0.5, 0), and Across = Z × Along is (−0.5, 0.866, 0).
    /// </summary>
    private static readonly XYZ Along = new(Math.Cos(Math.PI / 6), Math.Sin(Math.PI / 6), 0);
    private static readonly XYZ Across = XYZ.BasisZ.CrossProduct(Along);

    /// <summary>
    /// The expected numbers below come from these values: at most 250 between bars across the
    /// footing, at most 200 between bars along it, and 300 mm legs.
    /// </summary>
    private static (Document doc, FootingRebarSettings settings) Project()
    {
        var doc = new Document();
        var settings = new FootingRebarSettings
        {
            BottomBarType = BarType(doc, "16M", 16),
            BottomSpacingLongMm = 200,
            BottomSpacingShortMm = 250,
            BottomLegMm = 300,
        };
        return (doc, settings);
    }

    /// <summary>An isolated footing 2000 × 1500 × 500, turned 30° in plan, its centre at (5000, 3000), its bottom at −1000.</summary>
    private static FamilyInstance Footing(Document doc, params Solid[] extra)
    {
        XYZ center = P(5000, 3000, -1000);
        // The box starts half the length and half the width back from the centre, so (5000, 3000)
        // sits in the middle of the bottom face. Extra solids join the same element.
        XYZ corner = center - Along * Ft(1000) - Across * Ft(750);
        var footing = new FamilyInstance { Transform = new Transform(center, Along, Across, XYZ.BasisZ) };
        return Structural(doc, footing, BuiltInCategory.OST_StructuralFoundation,
            new[] { Box(corner, Along, Across, Ft(2000), Ft(1500), Ft(500)) }.Concat(extra).ToArray());
    }

    private static XYZ Local(XYZ point) // mm from the centre of the bottom face, along and across
    {
        // Dot products with the unit axes give the offsets along and across; Z only loses the
        // −1000 base.
        XYZ d = point - P(5000, 3000, -1000);
        return new XYZ(Mm(d.DotProduct(Along)), Mm(d.DotProduct(Across)), Mm(d.Z));
    }

    [Fact]
    public void FootingGetsABottomMatOfTwoLayersWithLegsUp()
    {
        var (doc, settings) = Project();
        FamilyInstance footing = Footing(doc);

        Assert.True(FootingGeometryReader.TryRead(footing, out FootingGeometry g, out string error), error);
        // The reader recovers the box's own sizes despite the turn.
        Assert.Equal(2000, Mm(g.LengthLong), 6);
        Assert.Equal(1500, Mm(g.LengthShort), 6);
        Assert.Equal(500, Mm(g.Height), 6);

        new FootingRebarBuilder(doc, settings).Build(footing, g);

        List<Rebar> layers = Rebars(doc);
        Assert.Equal(2, layers.Count);
        // Each layer is one Rebar of three curves: leg, straight run, leg.
        Assert.All(layers, r => Assert.Equal(3, r.Curves.Count));

        // Bars across (along the short side): run ±(750 − 58), spread over ±(1000 − 58) = 1884 mm,
        // at most 250 apart → 9 bars at 235.5, resting half a diameter over the 75 mm cover.
        Rebar across = layers.Single(r => Math.Abs(r.Normal.DotProduct(Along)) > 0.99);
        Assert.Equal(9, across.GetShapeDrivenAccessor().Count);
        Assert.Equal(235.5, Mm(across.GetShapeDrivenAccessor().Spacing), 6);
        // In the across layer curve 0 is the start leg: end point 0 is its top, and end point 1 is
        // where it meets the straight run.
        XYZ legTop = Local(across.Curves[0].GetEndPoint(0)), start = Local(across.Curves[0].GetEndPoint(1));
        // The first bar sits at −942 along the footing, its run starts at −692 across, and it
        // rests at 83 = 75 + 16 / 2 over the bottom.
        Assert.Equal(new[] { -942.0, -692, 83 }, new[] { start.X, start.Y, start.Z }.Select(v => Math.Round(v, 6)));
        // The leg rises the full 300 mm of BottomLegMm above that height.
        Assert.Equal(83 + 300, legTop.Z, 6);

        // Bars along the long side sit on them: 1.5 d over the cover, spread over ±(750 − 50 − 24) = 1352
        // at most 200 apart → 8 bars at 193.1.
        Rebar along = layers.Single(r => Math.Abs(r.Normal.DotProduct(Across)) > 0.99);
        Assert.Equal(8, along.GetShapeDrivenAccessor().Count);
        // 1352 / 200 rounds up to 7 spaces, so the layer has 8 bars at the exact 1352 / 7 ≈
        // 193.14, not a rounded spacing.
        Assert.Equal(1352 / 7.0, Mm(along.GetShapeDrivenAccessor().Spacing), 6);
        // Curve 1 is this layer's straight run. It goes from −942 to 942, 1884 mm, at −676 across
        // and at 99 = 75 + 1.5 × 16 up.
        XYZ alongStart = Local(along.Curves[1].GetEndPoint(0)), alongEnd = Local(along.Curves[1].GetEndPoint(1));
        Assert.Equal(new[] { -942.0, -676, 99 }, new[] { alongStart.X, alongStart.Y, alongStart.Z }.Select(v => Math.Round(v, 6)));
        Assert.Equal(942, alongEnd.X, 6);
    }

    [Fact]
    public void LegShapeIsUsedWhenItFitsAndCurvesOtherwise()
    {
        var (doc, settings) = Project();
        FamilyInstance footing = Footing(doc);
        Assert.True(FootingGeometryReader.TryRead(footing, out FootingGeometry g, out _));

        // A three-segment shape matches the leg, run, leg curves, so the builder uses it without
        // falling back.
        settings.LegShape = doc.Add(new RebarShape { Name = "M_21", Definition = new RebarShapeDefinitionBySegments { NumberOfSegments = 3 } });
        var builder = new FootingRebarBuilder(doc, settings);
        builder.Build(footing, g);
        Assert.False(builder.ShapeFallbackUsed);
        Assert.All(Rebars(doc), r => Assert.Same(settings.LegShape, r.Shape));

        // A one-segment shape cannot take a leg, run, leg bar, so the builder sets
        // ShapeFallbackUsed and creates the layers with no shape.
        settings.LegShape = doc.Add(new RebarShape { Name = "M_00", Definition = new RebarShapeDefinitionBySegments { NumberOfSegments = 1 } });
        builder = new FootingRebarBuilder(doc, settings);
        builder.Build(footing, g);
        Assert.True(builder.ShapeFallbackUsed);
        // The first build's two bars stay in the document with M_21, so exactly two bars have a
        // null shape.
        Assert.Equal(2, Rebars(doc).Count(r => r.Shape is null));
    }

    [Fact]
    public void FootingsTheCodeCannotArmAreRefusedWithTheirReason()
    {
        var (doc, settings) = Project();

        // A pedestal on top leaves most of the envelope empty.
        FamilyInstance stepped = Footing(doc, Box(P(4800, 2800, -500), XYZ.BasisX, XYZ.BasisY, Ft(400), Ft(400), Ft(1500)));
        Assert.False(FootingGeometryReader.TryRead(stepped, out _, out string reason));
        Assert.StartsWith("La zapata no es una caja rectangular", reason);

        FamilyInstance footing = Footing(doc);
        Assert.True(FootingGeometryReader.TryRead(footing, out FootingGeometry g, out _));
        // 30 mm is below the minimum clear spacing, so Build throws.
        settings.BottomSpacingShortMm = 30;
        var ex = Assert.Throws<InvalidOperationException>(() => new FootingRebarBuilder(doc, settings).Build(footing, g));
        Assert.Equal("La separación de las barras inferiores es menor que la libre mínima.", ex.Message);
    }

    [Fact]
    public void WallFootingTakesItsAxisFromTheLongestBottomEdge()
    {
        var doc = new Document();
        // A wall footing 800 wide and 5000 long along Y: its own X (the short side) is not the long axis.
        WallFoundation footing = Structural(doc, new WallFoundation(), BuiltInCategory.OST_StructuralFoundation,
            Box(P(0, 0, 0), XYZ.BasisX, XYZ.BasisY, Ft(800), Ft(5000), Ft(400)));

        // The long axis comes from the longest bottom edge, so AxisLong lies on Y, either way
        // round.
        Assert.True(FootingGeometryReader.TryRead(footing, out FootingGeometry g, out string error), error);
        Assert.Equal(1, Math.Abs(g.AxisLong.Y), 6);
        Assert.Equal(5000, Mm(g.LengthLong), 6);
        Assert.Equal(800, Mm(g.LengthShort), 6);
        // Origin is the bottom-face centre: half of 800 in X, half of 5000 in Y, at the base z =
        // 0.
        Assert.Equal(new[] { 400.0, 2500, 0 }, new[] { Mm(g.Origin.X), Mm(g.Origin.Y), Mm(g.Origin.Z) }.Select(v => Math.Round(v, 6)));
    }
}
