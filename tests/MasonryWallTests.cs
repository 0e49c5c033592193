/*
 * Tests the part 002 masonry wall path. CanHost reads a wall into WallGeometry or gives the reason
 * it cannot take rebar. WallRebarViewModel turns the wall's sizes and openings into a plan, and
 * WallRebarPlacer.PlaceMany creates one Rebar per bar set, reporting counts, problems and Revit's
 * warnings. One test checks the bars around a window; the other checks that a wall that cannot
 * host is refused and that nothing is created.
 */
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;
using static RevitRebar2025.Tests.Fixtures;

namespace RevitRebar2025.Tests;

/// <summary>Part 002 masonry walls: WallRebarPlacer.CanHost → WallRebarViewModel → WallRebarPlacer.PlaceMany, as WallRebarCommand joins them.</summary>
public class MasonryWallTests
{
    /// <summary>The bar types as WallRebarCommand reads them for the view model.</summary>
    internal static List<RebarOption> BarOptions(Document doc) => new FilteredElementCollector(doc)
        .OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
        .Select(t => new RebarOption(t.Name, Mm(t.BarNominalDiameter), t.Id.Value, Mm(t.StirrupTieBendDiameter)))
        .ToList();

    [Fact]
    public void WallWithAWindowGetsVerticalsCutAtTheOpeningAndRowsAroundIt()
    {
        var doc = new Document();
        BarType(doc, "10M", 10);
        BarType(doc, "12M", 12);
        // The wall is 4000 long, 200 thick and 2800 high, with an opening from x 1500 to 2500 and
        // z 900 to 2100, as the assertions read back.
        Wall wall = Wall(doc, WallWithHole(4000, 200, 2800, 1500, 2500, 900, 2100), 4000, 200);

        Assert.True(WallRebarPlacer.CanHost(wall, out WallGeometry g, out string reason), reason);
        WallOpening window = Assert.Single(g.Openings);
        Assert.Equal((1500.0, 2500.0, 900.0, 2100.0), (Math.Round(window.X0, 6), Math.Round(window.X1, 6), Math.Round(window.Z0, 6), Math.Round(window.Z1, 6)));
        // The opening starts 900 above the base, so it is read as a window, not a door.
        Assert.False(window.IsDoor);

        var vm = new WallRebarViewModel(BarOptions(doc));
        vm.LoadWall("Muro", g.LengthMm, g.ThicknessMm, g.HeightMm, g.Openings);
        var job = new WallJob(wall, vm.BuildPlan(g.LengthMm, g.ThicknessMm, g.HeightMm, g.Openings), "Muro " + wall.Id.Value);
        // This warning must come back in result.RevitWarnings, not in Problems.
        doc.PostWarning("Una barra no está completamente dentro de su anfitrión.");
        PlacementResult result = WallRebarPlacer.PlaceMany(doc, new[] { job });

        Assert.Empty(result.Problems);
        // Revit's own warnings are collected for the report instead of being shown by Revit.
        Assert.Equal(new[] { "Una barra no está completamente dentro de su anfitrión." }, result.RevitWarnings);
        Assert.Equal((1, 0), (result.ColumnsReinforced, result.ColumnsSkipped));
        Assert.Equal(job.Plan.BarSets.Count, result.CreatedIds.Count);
        // LongitudinalBars counts only the vertical sets.
        Assert.Equal(job.Plan.BarSets.Count(s => s.IsVertical), result.LongitudinalBars);
        Assert.Contains(job.Plan.BarSets, s => s.Role == WallBarRole.Jamb);
        Assert.Contains(job.Plan.BarSets, s => s.Role == WallBarRole.Lintel);

        foreach (var (set, id) in job.Plan.BarSets.Zip(result.CreatedIds))
        {
            var bar = (Rebar)doc.GetElement(id);
            var layout = bar.GetShapeDrivenAccessor();
            Assert.Equal(set.Count, layout.Count);
            // A set with one bar reports spacing 0.
            Assert.Equal(set.Count > 1 ? set.SpacingMm : 0, Mm(layout.Spacing), 6);
            // With a start leg the straight part is curve 1; a one-curve bar, or a set with no
            // start leg, starts at curve 0.
            XYZ first = bar.Curves.Count == 1 || set.StartLegMm <= 0 ? bar.Curves[0].GetEndPoint(0) : bar.Curves[1].GetEndPoint(0);
            if (set.IsVertical)
            {
                // Up the wall at mid-thickness, repeated along it; no bar of the set crosses the window.
                Assert.Equal(new[] { set.FirstPositionMm, 100, set.StartMm }, new[] { Mm(first.X), Mm(first.Y), Mm(first.Z) }.Select(v => Math.Round(v, 6)));
                // Copies spread toward +X, so the flag must match the sign of the normal's X.
                Assert.True(layout.BarsOnNormalSide == bar.Normal.DotProduct(XYZ.BasisX) > 0);
                for (int i = 0; i < set.Count; i++)
                {
                    // For example, a bar at x = 2000 lies over the 1500–2500 window, so its set
                    // must end by the 900 sill or start from the 2100 head. Bars at exactly 1500
                    // or 2500 are not checked.
                    double x = set.FirstPositionMm + i * set.SpacingMm;
                    if (x > 1500 && x < 2500)
                        Assert.True(set.EndMm <= 900 || set.StartMm >= 2100, $"{set.Description} cruza el vano en x = {x}");
                }
            }
            else
            {
                // A horizontal row starts at StartMm along the wall, at FirstPosition across the
                // thickness and at its elevation. Its normal lies on Y, so copies repeat through
                // the thickness.
                Assert.Equal(new[] { set.StartMm, set.FirstPositionMm, set.ElevationMm }, new[] { Mm(first.X), Mm(first.Y), Mm(first.Z) }.Select(v => Math.Round(v, 6)));
                Assert.Equal(1, Math.Abs(bar.Normal.Y), 6);
            }
        }
    }

    [Fact]
    public void WallsThatCannotHostRebarAreSkippedWithTheirReason()
    {
        var doc = new Document();
        BarType(doc, "12M", 12);
        Wall wall = Wall(doc, Box(P(0, 0, 0), XYZ.BasisX, XYZ.BasisY, Ft(4000), Ft(200), Ft(2800)), 4000, 200);
        wall.CanHostRebar = false;

        Assert.False(WallRebarPlacer.CanHost(wall, out WallGeometry g, out string reason));
        Assert.Null(g);
        Assert.Equal("no puede alojar armadura (comprueba que sea estructural y que su material estructural sea hormigón); se omitió.", reason);

        // A job for a wall that cannot host is skipped inside the transaction; with nothing created the
        // whole placement is rolled back and reported.
        var vm = new WallRebarViewModel(MasonryWallTests.BarOptions(doc));
        // Null openings: a plain wall.
        vm.LoadWall("Muro", 4000, 200, 2800, null);
        var job = new WallJob(wall, vm.BuildPlan(4000, 200, 2800, null), "Muro");
        var ex = Assert.Throws<InvalidOperationException>(() => WallRebarPlacer.PlaceMany(doc, new[] { job }));
        Assert.Contains("Revit no pudo crear ninguna barra.", ex.Message);
        // The message carries CanHost's own reason besides the generic one.
        Assert.Contains(reason, ex.Message);
        Assert.Empty(Rebars(doc));
    }
}
