/*
 * Tests the part 002 footing path on an isolated footing turned 60°. Arm reads the footing, gives
 * its rounded sizes to FootingRebarViewModel, builds a FootingJob from the plan and places it with
 * FootingRebarPlacer.PlaceMany. One test checks each created Rebar against its bar set. The other
 * changes the footing after the job is built, so the placer's own reading refuses it.
 */
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;
using RevitRebarColumns2025.Services;
using Xunit;
using static RevitRebar2025.Tests.Fixtures;

namespace RevitRebar2025.Tests;

/// <summary>Part 002 footings: FootingGeometryReader → FootingRebarViewModel → FootingRebarPlacer, as FootingRebarCommand joins them.</summary>
public class FootingJobTests
{
    /// <summary>
    /// At 60° Along is (0.5, 0.866, 0), and Across = Z × Along is (−0.866, 0.5, 0), which keeps
    /// Along, Across, Z right-handed.
    /// </summary>
    private static readonly XYZ Along = new(Math.Cos(Math.PI / 3), Math.Sin(Math.PI / 3), 0);
    private static readonly XYZ Across = XYZ.BasisZ.CrossProduct(Along);

    /// <summary>A 2400 × 1600 × 600 isolated footing turned 60°, its bottom at −1500.</summary>
    private static FamilyInstance Footing(Document doc)
    {
        XYZ corner = P(3000, 1000, -1500);
        // The transform's origin is the min corner itself, the point every plan position below is
        // measured from.
        var footing = new FamilyInstance { Transform = new Transform(corner, Along, Across, XYZ.BasisZ) };
        return Structural(doc, footing, BuiltInCategory.OST_StructuralFoundation, Box(corner, Along, Across, Ft(2400), Ft(1600), Ft(600)));
    }

    private static (FootingJob job, PlacementResult result) Arm(Document doc, Element footing)
    {
        Assert.True(FootingGeometryReader.TryRead(footing, out FootingGeometry g, out string reason), reason);
        var vm = new FootingRebarViewModel(MasonryWallTests.BarOptions(doc));
        // Each length is converted to mm and rounded to 0.1 mm, and LoadFooting and BuildPlan get
        // the same three values.
        vm.LoadFooting(FootingKind.Isolated, "Zapata", Math.Round(Mm(g.LengthLong), 1), Math.Round(Mm(g.LengthShort), 1), Math.Round(Mm(g.Height), 1));
        var job = new FootingJob(footing, vm.BuildPlan(Math.Round(Mm(g.LengthLong), 1), Math.Round(Mm(g.LengthShort), 1), Math.Round(Mm(g.Height), 1)), "Zapata " + footing.Id.Value);
        return (job, FootingRebarPlacer.PlaceMany(doc, new[] { job }));
    }

    [Fact]
    public void IsolatedFootingGetsItsMatWithLegsFromTheMinCorner()
    {
        var doc = new Document();
        BarType(doc, "12M", 12);
        BarType(doc, "16M", 16);
        FamilyInstance footing = Footing(doc);

        var (job, result) = Arm(doc, footing);

        Assert.Empty(result.Problems);
        Assert.Equal((1, job.Plan.BarSets.Count), (result.ColumnsReinforced, result.LongitudinalBars));
        Assert.Contains(job.Plan.BarSets, s => s.Direction == FootingBarDirection.AlongX);
        Assert.Contains(job.Plan.BarSets, s => s.Direction == FootingBarDirection.AlongY);
        XYZ corner = P(3000, 1000, -1500);
        foreach (var (set, id) in job.Plan.BarSets.Zip(result.CreatedIds))
        {
            var bar = (Rebar)doc.GetElement(id);
            bool alongX = set.Direction == FootingBarDirection.AlongX;
            XYZ along = alongX ? Along : Across, across = alongX ? Across : Along;
            // The straight part from BarStart to BarEnd at its elevation, the first bar at FirstPosition.
            Curve straight = bar.Curves[set.StartLegMm > 0 ? 1 : 0];
            // Plan values are mm from the min corner: BarStart along the bar, FirstPosition across
            // it, Elevation up.
            XYZ expected = corner + along * Ft(set.BarStartMm) + across * Ft(set.FirstPositionMm) + XYZ.BasisZ * Ft(set.ElevationMm);
            Assert.True(expected.DistanceTo(straight.GetEndPoint(0)) < 1e-9, set.Description);
            Assert.Equal(set.BarEndMm - set.BarStartMm, Mm(straight.Length), 6);
            if (set.StartLegMm > 0)
                Assert.Equal(set.Mat == FootingMat.Bottom ? set.StartLegMm : -set.StartLegMm, Mm(bar.Curves[0].GetEndPoint(0).Z - straight.GetEndPoint(0).Z), 6);
            // This is exactly 1, not its absolute value, so every set's copies repeat along
            // +across, away from the min corner.
            Assert.Equal(1, bar.Normal.DotProduct(across), 9);
            Assert.Equal((set.Count, Math.Round(set.SpacingMm, 6)), (bar.GetShapeDrivenAccessor().Count, Math.Round(Mm(bar.GetShapeDrivenAccessor().Spacing), 6)));
        }
        // The bottom mat bars lie within the footing, over the bottom cover.
        Assert.All(job.Plan.BarSets.Where(s => s.Mat == FootingMat.Bottom), s => Assert.InRange(s.ElevationMm, 1, 600));
    }

    [Fact]
    public void AFootingThatIsNotConcreteIsSkippedWithItsReason()
    {
        var doc = new Document();
        BarType(doc, "12M", 12);
        FamilyInstance concrete = Footing(doc);
        var (job, _) = Arm(doc, concrete);
        // The footing changes after the dialog: the placer reads it again and skips it.
        concrete.StructuralMaterialType = StructuralMaterialType.Steel;

        // The skipped footing is the only job, so PlaceMany throws, and the message carries the
        // skip reason.
        var ex = Assert.Throws<InvalidOperationException>(() => FootingRebarPlacer.PlaceMany(doc, new[] { job }));
        Assert.Contains("La zapata no es de concreto; se omitió.", ex.Message);
    }
}
