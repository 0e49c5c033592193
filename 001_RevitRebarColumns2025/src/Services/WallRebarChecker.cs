using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitRebarColumns2025.Models;
using WallRules = ArmadoEstructural2025.ViewModels.WallRebarViewModel;

namespace RevitRebarColumns2025.Services;

/// <summary>
/// Orientative TMS 402 check of a special reinforced masonry shear wall, with the ratios on the
/// gross area: ρv = As,v / (t·L) and ρh = As,h / (t·H) of at least 0.0007 each, 0.002 together,
/// and bars no more than 1200 mm apart.
/// </summary>
public static class WallRebarChecker
{
    /// <returns>A new list with one complaint per rule the wall misses; empty when it complies.</returns>
    public static List<string> Check(WallGeometry g, WallRebarSettings s, WallRebarResult r)
    {
        var complaints = new List<string>();
        double t = ToMm(g.Thickness);
        double rhoV = r.VerticalCount * BarArea(s.VerticalBarType) / (t * ToMm(g.Length));
        double rhoH = r.HorizontalCount * BarArea(s.HorizontalBarType) / (t * ToMm(g.Height));

        // The 1e-7 tolerance lets a ratio that reaches the minimum only after rounding still pass.
        if (rhoV + 1e-7 < WallRules.MinRatioPerDirection)
            complaints.Add($"Cuantía vertical ρv = {Ratio(rhoV)} menor que {Ratio(WallRules.MinRatioPerDirection)}.");
        if (rhoH + 1e-7 < WallRules.MinRatioPerDirection)
            complaints.Add($"Cuantía horizontal ρh = {Ratio(rhoH)} menor que {Ratio(WallRules.MinRatioPerDirection)}.");
        if (rhoV + rhoH + 1e-7 < WallRules.MinRatioSum)
            complaints.Add($"Suma de cuantías ρv + ρh = {Ratio(rhoV + rhoH)} menor que {Ratio(WallRules.MinRatioSum)}.");

        if (r.VerticalCount > 1 && r.VerticalSpacingMm > WallRules.MaxSpacingAbsolute + 0.5)
            complaints.Add($"Separación de bastones de {r.VerticalSpacingMm:0} mm, mayor que {WallRules.MaxSpacingAbsolute:0} mm.");
        if (r.HorizontalCount > 1 && r.HorizontalSpacingMm > WallRules.MaxSpacingAbsolute + 0.5)
            complaints.Add($"Separación de serpentinas de {r.HorizontalSpacingMm:0} mm, mayor que {WallRules.MaxSpacingAbsolute:0} mm.");
        return complaints;
    }

    /// <summary>Nominal bar area in mm²; no bar type counts as no area.</summary>
    private static double BarArea(RebarBarType type)
    {
        double d = type == null ? 0 : ToMm(type.BarNominalDiameter);
        return Math.PI * d * d / 4.0;
    }

    private static string Ratio(double r) => r.ToString("0.00000", CultureInfo.InvariantCulture);

    private static double ToMm(double feet) =>
        UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
}
