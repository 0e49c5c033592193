using ArmadoEstructural2025.Commands;
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;
using static RevitRebar2025.Tests.Fixtures;

namespace RevitRebar2025.Tests;

/// <summary>
/// Part 002 columns: the view model, plan and placer use WPF types, so these test the rules the column
/// job rests on: the levels a column crosses, the confinement zones and the hoop shape (the bar ends are those of the
/// concrete walls).
/// </summary>
public class ColumnRulesTests
{
    [Fact]
    public void ColumnStoriesRunBetweenTheLevelsItCrosses()
    {
        var doc = new Document();
        // Levels shown 1000 mm above their project elevation.
        Level Level(string name, double mm) => doc.Add(new Level { Name = name, ProjectElevation = Ft(mm), Elevation = Ft(mm + 1000) });
        Level n0 = Level("N0", 0), n1 = Level("N1", 3000), n2 = Level("N2", 6000);
        Level("N3", 9000);
        var column = Structural(doc, new FamilyInstance(), BuiltInCategory.OST_StructuralColumns,
            Box(P(0, 0, 0), XYZ.BasisX, XYZ.BasisY, Ft(400), Ft(400), Ft(6000)));
        column.Parameters[BuiltInParameter.STRUCTURAL_BASE_LEVEL_PARAM] = new Parameter(n0.Id);
        column.Parameters[BuiltInParameter.STRUCTURAL_TOP_LEVEL_PARAM] = new Parameter(n2.Id);

        List<LevelMark> marks = ConcreteWallRebarCommand.ReadLevels(doc, column, 0, Ft(6000));

        Assert.Equal(new[] { ("N0", 1000.0, 0.0), ("N1", 4000.0, 3000.0), ("N2", 7000.0, 6000.0) },
            marks.Select(m => (m.Name, Math.Round(m.Elevation, 6), Math.Round(m.ModelElevation, 6))));
    }

    [Fact]
    public void ConfinementZonesFollowTheFrameCriterion()
    {
        // 400 × 600 column, 2700 mm clear, 20 mm bars, 10 mm ties, hx = 200.
        ZoneParameters special = StirrupLayoutCalculator.Aci(ConfinementCriterion.AciSpecial, 400, 600, 2700, 20, 10, 200, 50, false);
        // lo = max(h, ln/6, 450) = 600; so = min(b/4 = 100, 6db = 120, sx = 150); outside s = min(6db, 150) = 120.
        Assert.Equal((600.0, 100.0, 120.0, 50.0), (special.ConfinedLength, special.ConfinedSpacing, special.CentralSpacing, special.FirstOffset));
        Assert.DoesNotContain("supera 350", special.Explanation);
        Assert.Contains("supera 350", StirrupLayoutCalculator.Aci(ConfinementCriterion.AciSpecial, 400, 600, 2700, 20, 10, 400, 50, false).Explanation);

        // Intermediate: so = min(8db = 160, 24dbe = 240, b/2 = 200, 300); s = min(16db = 320, 48dbe = 480, b = 400).
        ZoneParameters intermediate = StirrupLayoutCalculator.Aci(ConfinementCriterion.AciIntermediate, 400, 600, 2700, 20, 10, 200, 50, false);
        Assert.Equal((160.0, 320.0), (intermediate.ConfinedSpacing, intermediate.CentralSpacing));
    }

    [Fact]
    public void HoopShapeIsALappedCircleTheStirrupStyleFirstAndM_T3Preferred()
    {
        var doc = new Document();
        RebarShape Shape(string name, RebarStyle style, RebarShapeDefinition definition) =>
            doc.Add(new RebarShape { Name = name, RebarStyle = style, Definition = definition });
        var lapped = new RebarShapeDefinitionByArc { Type = RebarShapeDefinitionByArcType.LappedCircle };

        Assert.Null(CircularHoopShape.Find(doc));
        // A shape whose definition cannot be read, an open arc and a straight shape never qualify.
        Shape("Ilegible", RebarStyle.StirrupTie, null);
        Shape("Arco", RebarStyle.StirrupTie, new RebarShapeDefinitionByArc { Type = RebarShapeDefinitionByArcType.Arc });
        Shape("Recta", RebarStyle.StirrupTie, new RebarShapeDefinitionBySegments { NumberOfSegments = 1 });
        Assert.Null(CircularHoopShape.Find(doc));

        Shape("Círculo", RebarStyle.Standard, lapped);
        RebarShape hoop = Shape("Aro", RebarStyle.StirrupTie, lapped);
        Assert.Same(hoop, CircularHoopShape.Find(doc));

        RebarShape preferred = Shape("M_T3", RebarStyle.Standard, lapped);
        Assert.Same(preferred, CircularHoopShape.Find(doc));
    }
}
