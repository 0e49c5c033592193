/*
 * Runs the column path: ColumnGeometryReader turns a structural column instance into a
 * ColumnGeometry, and ColumnRebarBuilder writes longitudinal bars and ties into the document. Each
 * test then collects the bars with Rebars and measures them in millimetres. One column is turned
 * 90° in plan, so the test shows that width and depth are taken in the family's axes. A circular
 * column shows that hoops come from a lapped-circle shape found in the document. The last test
 * covers columns the reader or the builder refuses, and the messages they give.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;
using RevitRebarColumns2025.Services;
using Xunit;
using static RevitRebar2025.Tests.Fixtures;

namespace RevitRebar2025.Tests;

/// <summary>Part 001 columns: ColumnGeometryReader → ColumnRebarBuilder, as ReinforceColumnsCommand joins them.</summary>
public class ColumnTests
{
    /// <summary>
    /// The bar counts are per face, and each corner bar is shared by two faces. The automatic
    /// splice takes its lap from FyMpa and the 16 mm bar diameter.
    /// </summary>
    private static (Document doc, ColumnRebarSettings settings) Project()
    {
        var doc = new Document();
        var settings = new ColumnRebarSettings
        {
            LongitudinalBarType = BarType(doc, "16M", 16),
            StirrupBarType = BarType(doc, "10M", 10),
            StirrupHookType = HookType(doc, "Estribo 135", 135),
            CoverMm = 40,
            BarsAlongWidth = 3,
            BarsAlongDepth = 4,
            BarsCircular = 6,
            StirrupSpacingConfinedMm = 100,
            StirrupSpacingMiddleMm = 200,
            ConfinedAutomatic = true,
            SpliceEnabled = true,
            SpliceAutomatic = true,
            FyMpa = 420,
        };
        return (doc, settings);
    }

    /// <summary>A 400 × 600 column, 3000 mm high, standing at z = 1000 mm, turned 90° in plan.</summary>
    private static FamilyInstance RectangularColumn(Document doc)
    {
        // The transform's basis X is model Y and its basis Y is model −X. Its origin (2000, 1000)
        // is the plan centre of the box, which spans x 1700–2300 and y 800–1200.
        var column = new FamilyInstance { Transform = new Transform(P(2000, 1000, 1000), XYZ.BasisY, -XYZ.BasisX, XYZ.BasisZ) };
        // Width (400) runs along the family X, which is the model Y here; depth (600) along model −X.
        return Structural(doc, column, BuiltInCategory.OST_StructuralColumns,
            Box(P(1700, 800, 1000), XYZ.BasisX, XYZ.BasisY, Ft(600), Ft(400), Ft(3000)));
    }

    [Fact]
    public void RectangularColumnGetsBarsOnEveryFaceAndTiesInThreeZones()
    {
        var (doc, settings) = Project();
        FamilyInstance column = RectangularColumn(doc);

        // The error string is the assert message.
        Assert.True(ColumnGeometryReader.TryRead(column, out ColumnGeometry g, out string error), error);
        Assert.False(g.IsCircular);
        Assert.Equal(400, Mm(g.Width), 6);
        Assert.Equal(600, Mm(g.Depth), 6);
        Assert.Equal(3000, Mm(g.Height), 6);

        new ColumnRebarBuilder(doc, settings).Build(column, g);

        // Longitudinal bars are told apart from ties by style: Standard versus StirrupTie.
        List<Rebar> bars = Rebars(doc).Where(r => r.Style == RebarStyle.Standard).ToList();
        // 3 bars on each 400 face and 2 more on each 600 face.
        Assert.Equal(10, bars.Count);
        Assert.All(bars, b => Assert.Same(settings.LongitudinalBarType, b.BarType));
        // Bars start one cover above the base and pass the top cover by the lap: 0.071·420·16 = 477 → 480 mm.
        Assert.All(bars, b => Assert.Equal(1040, EndsMm(b).start.Z, 6));
        Assert.All(bars, b => Assert.Equal(4000 - 40 + 480, EndsMm(b).end.Z, 6));
        // Bar axes: 400/2 − 40 − 10 − 8 = 142 along the width (model Y) and 600/2 − 58 = 242 along the
        // depth (model −X); the two inner bars of each 600 face split 484 mm in three.
        var plan = bars.Select(b => (Math.Round(EndsMm(b).start.X - 2000, 3), Math.Round(EndsMm(b).start.Y - 1000, 3))).OrderBy(p => p).ToList();
        // The inner bars sit at −242 + 484/3 ≈ −80.667 and at its mirror, +80.667.
        double third = Math.Round(484 / 3.0 - 242, 3);
        var expected = new[] { (-242.0, -142.0), (-242, 0), (-242, 142), (242, -142), (242, 0), (242, 142),
            (third, -142), (third, 142), (-third, -142), (-third, 142) }.OrderBy(p => p).ToList();
        Assert.Equal(expected, plan);

        List<Rebar> ties = Rebars(doc).Where(r => r.Style == RebarStyle.StirrupTie).ToList();
        // There is one tie set per zone, and each tie is a closed rectangle of four curves.
        Assert.Equal(3, ties.Count);
        Assert.All(ties, t => Assert.Equal(4, t.Curves.Count));
        Assert.All(ties, t => Assert.Same(settings.StirrupHookType, doc.GetElement(t.GetHookTypeId(0))));
        // Confined zone = max(600, 3000/6, 450) = 600: 7 ties at 100 at each end; the 1720 mm between
        // them takes 9 intervals of 191.1, so 8 ties in the middle.
        var sets = ties.Select(t => (z: Math.Round(Mm(t.Curves[0].GetEndPoint(0).Z), 6), n: t.GetShapeDrivenAccessor().Count,
            s: Math.Round(Mm(t.GetShapeDrivenAccessor().Spacing), 6))).OrderBy(t => t.z).ToList();
        // The bottom zone starts at 1040, the base at 1000 plus 40 mm cover, and runs 600 mm to
        // 1640.
        Assert.Equal((1040.0, 7, 100.0), sets[0]);
        // 1720 = 3360 − 1640. The middle set begins one interval above 1640, so neither end
        // duplicates a confined tie.
        Assert.Equal((Math.Round(1640 + 1720 / 9.0, 6), 8, Math.Round(1720 / 9.0, 6)), sets[1]);
        // The top zone runs from 3360 to 3960, which is 4000 less the cover.
        Assert.Equal((3360.0, 7, 100.0), sets[2]);
    }

    /// <summary>
    /// The column has no transform, so the cylinder of radius 250 is centred on the model origin.
    /// </summary>
    private static FamilyInstance CircularColumn(Document doc) =>
        Structural(doc, new FamilyInstance(), BuiltInCategory.OST_StructuralColumns, Cylinder(P(0, 0, 0), Ft(250), Ft(2800)));

    [Fact]
    public void CircularColumnTakesItsHoopsFromTheLappedCircleShape()
    {
        var (doc, settings) = Project();
        // An open-arc StirrupTie shape is added first, so the lookup must pass over it and pick
        // the lapped circle.
        doc.Add(new RebarShape { Name = "Otra", RebarStyle = RebarStyle.StirrupTie, Definition = new RebarShapeDefinitionByArc { Type = RebarShapeDefinitionByArcType.Arc } });
        RebarShape hoop = doc.Add(new RebarShape { Name = "M_T3", RebarStyle = RebarStyle.StirrupTie, Definition = new RebarShapeDefinitionByArc { Type = RebarShapeDefinitionByArcType.LappedCircle } });
        FamilyInstance column = CircularColumn(doc);

        Assert.True(ColumnGeometryReader.TryRead(column, out ColumnGeometry g, out string error), error);
        Assert.True(g.IsCircular);
        // For a circular section, Width holds the diameter.
        Assert.Equal(500, Mm(g.Width), 6);
        Assert.True(ColumnRebarBuilder.HasCircularTieShape(doc));

        // Without the splice, bars stop at the top cover. FlipHooks is expected to turn end 1 of
        // the hoop to Left.
        settings.SpliceEnabled = false;
        settings.FlipHooks = true;
        new ColumnRebarBuilder(doc, settings).Build(column, g);

        // Straight bars carry no shape, and hoops carry the lapped-circle shape, which tells the
        // two apart.
        List<Rebar> bars = Rebars(doc).Where(r => r.Shape is null).ToList();
        Assert.Equal(6, bars.Count);
        // Bars on a circle of 250 − 40 − 10 − 8 = 192 mm.
        Assert.All(bars, b => Assert.Equal(192, Math.Sqrt(Math.Pow(EndsMm(b).start.X, 2) + Math.Pow(EndsMm(b).start.Y, 2)), 6));
        List<Rebar> hoops = Rebars(doc).Where(r => r.Shape is not null).ToList();
        Assert.All(hoops, h => Assert.Same(hoop, h.Shape));
        // The hoop centreline box is 2 · (250 − 40 − 5) = 410 mm wide, placed on its lower-left corner.
        Rebar first = hoops.OrderBy(h => h.Origin.Z).First();
        var box = first.GetShapeDrivenAccessor().Box.Value;
        // The box is 2 × 205 mm wide, with its corner at −205 in X and 40 mm up, the cover above a
        // base at z = 0.
        Assert.Equal(410, Mm(box.xVec.GetLength()), 6);
        Assert.Equal(-205, Mm(box.origin.X), 6);
        Assert.Equal(40, Mm(box.origin.Z), 6);
        Assert.Equal(RebarHookOrientation.Left, first.GetHookOrientation(1));
        Assert.Same(settings.StirrupHookType, doc.GetElement(first.GetHookTypeId(0)));
    }

    [Fact]
    public void ColumnsTheCodeCannotArmAreRefusedWithTheirReason()
    {
        var (doc, settings) = Project();

        FamilyInstance steel = RectangularColumn(doc);
        // Changing only the material makes the reader refuse before geometry matters.
        steel.StructuralMaterialType = StructuralMaterialType.Steel;
        Assert.False(ColumnGeometryReader.TryRead(steel, out _, out string reason));
        Assert.Equal("La columna no es de concreto.", reason);

        FamilyInstance slanted = RectangularColumn(doc);
        // The family Z axis becomes (0, 0.6, 0.8), which is not vertical, so the column is
        // refused.
        slanted.Transform = new Transform(XYZ.Zero, XYZ.BasisX, new XYZ(0, 0.8, -0.6), new XYZ(0, 0.6, 0.8));
        Assert.False(ColumnGeometryReader.TryRead(slanted, out _, out reason));
        Assert.Equal("Solo se soportan columnas verticales.", reason);

        // Without a lapped-circle shape the command is warned before the dialog, and the builder refuses.
        FamilyInstance circular = CircularColumn(doc);
        Assert.True(ColumnGeometryReader.TryRead(circular, out ColumnGeometry g, out _));
        // No lapped-circle shape exists in this document, so HasCircularTieShape is false and
        // Build throws a message that names M_T3.
        Assert.False(ColumnRebarBuilder.HasCircularTieShape(doc));
        var ex = Assert.Throws<InvalidOperationException>(() => new ColumnRebarBuilder(doc, settings).Build(circular, g));
        Assert.Contains("M_T3", ex.Message);

        // A cover too large for the section.
        FamilyInstance column = RectangularColumn(doc);
        Assert.True(ColumnGeometryReader.TryRead(column, out g, out _));
        // With 190 mm cover, 400/2 − 190 − 10 − 8 = −8 mm, so the bar axis falls outside the
        // section and Build throws.
        settings.CoverMm = 190;
        ex = Assert.Throws<InvalidOperationException>(() => new ColumnRebarBuilder(doc, settings).Build(column, g));
        Assert.Equal("El recubrimiento y los diámetros no caben en la sección.", ex.Message);
    }
}
