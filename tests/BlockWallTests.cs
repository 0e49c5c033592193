/*
 * Runs the block-wall path end to end on one 4000 × 200 × 2800 mm wall box. WallGeometryReader
 * turns the wall into a WallGeometry, WallRebarBuilder places bastones and serpentinas from it and
 * returns counts and spacings, and WallRebarChecker judges that result against the same settings.
 * Each test calls Project for a fresh document and settings object, so changes to the settings in
 * one test do not reach another. The fixtures work in Revit feet, and Mm and Ft convert at the
 * edges.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;
using RevitRebarColumns2025.Services;
using Xunit;
using static RevitRebar2025.Tests.Fixtures;

namespace RevitRebar2025.Tests;

/// <summary>Part 001 block walls: WallGeometryReader → WallRebarBuilder → WallRebarChecker, as ReinforceBlockWallsCommand joins them.</summary>
public class BlockWallTests
{
    /// <summary>
    /// Both directions share one 12 mm bar type. The vertical bars get a 90° standard hook at the
    /// bottom only, and only their bottom end is extended.
    /// </summary>
    private static (Document doc, WallRebarSettings settings) Project()
    {
        var doc = new Document();
        RebarBarType bar = BarType(doc, "12M", 12);
        var settings = new WallRebarSettings
        {
            VerticalBarType = bar,
            HorizontalBarType = bar,
            VerticalHookType = doc.Add(new RebarHookType { Name = "Estándar 90", Style = RebarStyle.Standard, HookAngle = Math.PI / 2 }),
            VerticalHookBottom = true,
            VerticalExtendEnabled = true,
            VerticalExtendTop = false,
        };
        return (doc, settings);
    }

    [Fact]
    public void BlockWallGetsBastonesWithAnchoredBaseAndSerpentinasThatComply()
    {
        var (doc, settings) = Project();
        Wall wall = Wall(doc, Box(P(0, 0, 0), XYZ.BasisX, XYZ.BasisY, Ft(4000), Ft(200), Ft(2800)), 4000, 200);

        // The refusal reason is the assert message, so a failed read shows why.
        Assert.True(WallGeometryReader.TryRead(wall, out WallGeometry g, out string reason), reason);
        // Rounding to 6 places absorbs the error left by converting through 304.8.
        Assert.Equal((4000.0, 200.0, 2800.0), (Math.Round(Mm(g.Length), 6), Math.Round(Mm(g.Thickness), 6), Math.Round(Mm(g.Height), 6)));
        Assert.False(g.HasOpeningsOrIrregularProfile);

        WallRebarResult result = new WallRebarBuilder(doc, settings).Build(wall, g);

        // 3900 mm between the end covers at most 600 apart: 8 bastones at 557.1. The base is extended by
        // the masonry development length of a 12 mm bar with 50 mm cover: 598.8 → 600 mm.
        Assert.Equal((8, Math.Round(3900 / 7.0, 6), 600.0), (result.VerticalCount, Math.Round(result.VerticalSpacingMm, 6), result.VerticalExtensionMm));
        // 2700 mm between base and top covers at most 400 apart: 8 serpentinas at 385.7, not extended.
        Assert.Equal((8, Math.Round(2700 / 7.0, 6), 0.0), (result.HorizontalCount, Math.Round(result.HorizontalSpacingMm, 6), result.HorizontalExtensionMm));

        // Vertical bars lie in the wall plane, whose normal is the wall direction X. Single also
        // proves there is exactly one vertical set.
        Rebar vertical = Rebars(doc).Single(r => r.Normal.DotProduct(XYZ.BasisX) > 0.99);
        var (bottom, top) = EndsMm(vertical);
        // The first bar is 50 mm in from the wall end and at y = 100, mid-thickness. Its bottom is
        // 600 mm below the base by the anchorage extension. The top at 2750 is the height less the
        // 50 mm cover, with no top extension.
        Assert.Equal(new[] { 50.0, 100, -600 }, new[] { bottom.X, bottom.Y, bottom.Z }.Select(v => Math.Round(v, 6)));
        Assert.Equal(2750, top.Z, 6);
        // VerticalHookBottom puts the hook on end 0 only, so end 1 has no hook type.
        Assert.Equal(settings.VerticalHookType.Id, vertical.GetHookTypeId(0));
        Assert.Equal(ElementId.InvalidElementId, vertical.GetHookTypeId(1));
        Assert.Equal(RebarHookOrientation.Left, vertical.GetHookOrientation(0));
        Assert.Equal((8, Math.Round(3900 / 7.0, 6)), (vertical.GetShapeDrivenAccessor().Count, Math.Round(Mm(vertical.GetShapeDrivenAccessor().Spacing), 6)));

        // Horizontal bars have normal Z.
        Rebar horizontal = Rebars(doc).Single(r => r.Normal.DotProduct(XYZ.BasisZ) > 0.99);
        var (start, end) = EndsMm(horizontal);
        // The start is at the end cover, mid-thickness and the base cover. The end at 3950 is 4000
        // − 50.
        Assert.Equal(new[] { 50.0, 100, 50 }, new[] { start.X, start.Y, start.Z }.Select(v => Math.Round(v, 6)));
        Assert.Equal(3950, end.X, 6);
        Assert.Equal(ElementId.InvalidElementId, horizontal.GetHookTypeId(0));

        // ρv = 8·113.1 / (200·4000) = 0.00113, ρh = 8·113.1 / (200·2800) = 0.00162: both above 0.0007, 0.0028 together.
        Assert.Empty(WallRebarChecker.Check(g, settings, result));
    }

    [Fact]
    public void CheckerFlagsARatioAndASpacingPastTheirLimits()
    {
        var (doc, settings) = Project();
        Wall wall = Wall(doc, Box(P(0, 0, 0), XYZ.BasisX, XYZ.BasisY, Ft(4000), Ft(200), Ft(2800)), 4000, 200);
        Assert.True(WallGeometryReader.TryRead(wall, out WallGeometry g, out _));
        // With bastones at most 1500 apart, the 3900 mm run needs 3 intervals, because 2 would
        // give 1950. That means 4 bars at 1300 mm, past the 1200 limit.
        settings.VerticalSpacingMm = 1500;
        // With the extension off, VerticalExtensionMm must come back 0.
        settings.VerticalExtendEnabled = false;

        WallRebarResult result = new WallRebarBuilder(doc, settings).Build(wall, g);
        List<string> complaints = WallRebarChecker.Check(g, settings, result);

        // 4 bastones 1300 mm apart: ρv = 4·113.1 / (200·4000) = 0.00057; the sum still reaches 0.002.
        Assert.Equal((4, 0.0), (result.VerticalCount, result.VerticalExtensionMm));
        // Assert.Equal compares in order, so the ratio complaint must come before the spacing one.
        Assert.Equal(new[]
        {
            "Cuantía vertical ρv = 0.00057 menor que 0.00070.",
            "Separación de bastones de 1300 mm, mayor que 1200 mm.",
        }, complaints);
    }

    [Fact]
    public void WallsTheReaderCannotTakeAreRefusedAndOpeningsAreFlagged()
    {
        var (doc, _) = Project();

        Wall curved = Wall(doc, Box(P(0, 0, 0), XYZ.BasisX, XYZ.BasisY, Ft(4000), Ft(200), Ft(2800)), 4000, 200);
        // The solid is still the straight box, so only the arc location curve makes the reader
        // refuse.
        curved.Location = new LocationCurve(new Arc(P(0, 0, 0), Ft(4000), 0, 1, XYZ.BasisX, XYZ.BasisY));
        Assert.False(WallGeometryReader.TryRead(curved, out _, out string reason));
        Assert.Equal("es un muro curvo; solo se admiten muros rectos", reason);

        // The hole runs from x 1500 to 2500 and z 900 to 2100. The wall is still read, and its
        // length stays 4000.
        Wall window = Wall(doc, WallWithHole(4000, 200, 2800, 1500, 2500, 900, 2100), 4000, 200);
        Assert.True(WallGeometryReader.TryRead(window, out WallGeometry g, out reason), reason);
        Assert.True(g.HasOpeningsOrIrregularProfile);
        Assert.Equal(4000, Mm(g.Length), 6);
    }
}
