/*
 * Tests the part 002 foundation slab path and SlabGeometry's reader. A box slab is read into a
 * local frame, and its SlabOutline goes into SlabRebarViewModel. The plan becomes a SlabJob, and
 * SlabRebarPlacer.PlaceMany creates one Rebar per bar set, each checked against its set through
 * g.ToModel. A second test reads a turned slab with a hole, an element with no solid and a floor,
 * checking the frame, the openings and the refusals.
 */
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;
using static RevitRebar2025.Tests.Fixtures;

namespace RevitRebar2025.Tests;

/// <summary>Part 002 foundation slab: SlabGeometry → SlabRebarViewModel → SlabRebarPlacer, as SlabRebarCommand joins them.</summary>
public class FoundationSlabTests
{
    /// <summary>
    /// Internal so the elevated-slab tests build slabs through it too; the category is what
    /// separates a foundation slab from a floor.
    /// </summary>
    internal static Floor Slab(Document doc, BuiltInCategory category, Solid solid) =>
        Structural(doc, new Floor(), category, solid);

    [Fact]
    public void FoundationSlabGetsBothMatsInBothDirections()
    {
        var doc = new Document();
        BarType(doc, "12M", 12);
        BarType(doc, "16M", 16);
        // 8000 × 6000 × 600 with its top at z = 0, so 48 m² in plan.
        Floor slab = Slab(doc, BuiltInCategory.OST_StructuralFoundation, Box(P(1000, 2000, -600), XYZ.BasisX, XYZ.BasisY, Ft(8000), Ft(6000), Ft(600)));

        Assert.True(SlabGeometry.IsFoundationSlab(slab));
        SlabGeometry g = SlabGeometry.TryRead(slab, out string reason);
        Assert.NotNull(g);
        SlabOutline outline = g.Outline;
        Assert.Equal((8000.0, 6000.0, 600.0, 48.0), (Math.Round(outline.LengthMm, 6), Math.Round(outline.WidthMm, 6), Math.Round(outline.ThicknessMm, 6), Math.Round(outline.AreaM2, 6)));
        Assert.True(outline.IsRectangular);

        var vm = new SlabRebarViewModel(MasonryWallTests.BarOptions(doc));
        vm.LoadSlab("Losa", outline);
        var job = new SlabJob(slab, vm.BuildPlan(outline), "Losa " + slab.Id.Value);
        PlacementResult result = SlabRebarPlacer.PlaceMany(doc, new[] { job }, "losa de cimentación", "losas de cimentación");
        Assert.Empty(result.Problems);
        Assert.Equal(1, result.ColumnsReinforced);
        // A bottom and a top mat, each with bars along X and along Y.
        Assert.Equal(new[] { (FootingMat.Bottom, FootingBarDirection.AlongX), (FootingMat.Bottom, FootingBarDirection.AlongY),
            (FootingMat.Top, FootingBarDirection.AlongX), (FootingMat.Top, FootingBarDirection.AlongY) },
            job.Plan.BarSets.Select(s => (s.Mat, s.Direction)).OrderBy(k => k));
        Assert.Equal(job.Plan.BarSets.Count, result.LongitudinalBars);

        foreach (var (set, id) in job.Plan.BarSets.Zip(result.CreatedIds))
        {
            var bar = (Rebar)doc.GetElement(id);
            bool alongX = set.Direction == FootingBarDirection.AlongX;
            // The first bar where the plan puts it: its straight part between the legs, at its elevation.
            XYZ start = alongX ? g.ToModel(set.BarStartMm, set.FirstPositionMm, set.ElevationMm) : g.ToModel(set.FirstPositionMm, set.BarStartMm, set.ElevationMm);
            // Curve 1 is the straight part, between the start leg (curve 0) and the end leg.
            Assert.Equal(3, bar.Curves.Count);
            Assert.True(start.DistanceTo(bar.Curves[1].GetEndPoint(0)) < 1e-9, set.Description);
            Assert.Equal(set.BarEndMm - set.BarStartMm, Mm(bar.Curves[1].Length), 6);
            // Bottom mat legs stand up from it, top mat legs hang down.
            double leg = Mm(bar.Curves[0].GetEndPoint(0).Z - bar.Curves[0].GetEndPoint(1).Z);
            Assert.Equal(set.Mat == FootingMat.Bottom ? set.StartLegMm : -set.StartLegMm, leg, 6);
            // The set repeats across its direction, toward the positive axis.
            XYZ across = alongX ? g.AxisY : g.AxisX;
            // The normal may point either way along the across axis. BarsOnNormalSide must be true
            // exactly when it points to +axis, so the copies always spread toward the positive
            // axis.
            Assert.Equal(1, Math.Abs(bar.Normal.DotProduct(across)), 9);
            Assert.Equal(bar.Normal.DotProduct(across) > 0, bar.GetShapeDrivenAccessor().BarsOnNormalSide);
            Assert.Equal((set.Count, Math.Round(set.SpacingMm, 6)), (bar.GetShapeDrivenAccessor().Count, Math.Round(Mm(bar.GetShapeDrivenAccessor().Spacing), 6)));
        }
    }

    [Fact]
    public void SlabReaderKeepsOpeningsInTheLocalFrameAndRefusesWhatItCannotRead()
    {
        var doc = new Document();
        // Turned 90°: the long side runs along the model Y, so that is the slab's X.
        Floor slab = Slab(doc, BuiltInCategory.OST_StructuralFoundation, SlabWithHole(4000, 9000, 500, 1000, 2000, 3000, 5000));

        SlabGeometry g = SlabGeometry.TryRead(slab, out string reason);
        Assert.NotNull(g);
        Assert.Equal(1, Math.Abs(g.AxisX.Y), 9);
        Assert.Equal((9000.0, 4000.0, 500.0), (Math.Round(g.Outline.LengthMm, 6), Math.Round(g.Outline.WidthMm, 6), Math.Round(g.Outline.ThicknessMm, 6)));
        // 4 × 9 = 36 m², less the 1 × 2 m hole.
        Assert.Equal(36 - 2, g.Outline.AreaM2, 6);
        List<SlabPoint> hole = Assert.Single(g.Outline.Openings);
        // Openings are kept as local points. Mapping them back with z = 0 must land on the model
        // rectangle, at Z −500, where local z = 0 lies for this slab.
        var model = hole.Select(p => g.ToModel(p.X, p.Y, 0)).ToList();
        Assert.Equal((1000.0, 2000.0, 3000.0, 5000.0, -500.0), (Math.Round(model.Min(p => Mm(p.X)), 6), Math.Round(model.Max(p => Mm(p.X)), 6),
            Math.Round(model.Min(p => Mm(p.Y)), 6), Math.Round(model.Max(p => Mm(p.Y)), 6), Math.Round(Mm(model[0].Z), 6)));

        // A Floor with a category but no solid makes TryRead return null with a reason.
        Floor empty = doc.Add(new Floor { Category = new Category(BuiltInCategory.OST_StructuralFoundation) });
        Assert.Null(SlabGeometry.TryRead(empty, out reason));
        Assert.Equal("no se pudo leer la geometría sólida de la losa", reason);

        // A floor is an elevated slab, not a foundation slab.
        Floor floor = Slab(doc, BuiltInCategory.OST_Floors, Box(P(0, 0, 0), XYZ.BasisX, XYZ.BasisY, Ft(1000), Ft(1000), Ft(200)));
        Assert.False(SlabGeometry.IsFoundationSlab(floor));
        Assert.True(SlabGeometry.IsElevatedSlab(floor));
    }
}
