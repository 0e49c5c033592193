namespace RevitRebarColumns2025.Services;

/// <summary>
/// Longitud de desarrollo en compresión de barras longitudinales en columnas
/// de mampostería, calculada según la norma vigente NTC-Mampostería 2023,
/// sección 4.4.4.3 (antes NTCM-2020, Art. 4.3.1).
/// </summary>
public static class MasonryDevelopmentLength
{
    private const double MmPerInch = 25.4;
    private const double PsiPerMpa = 145.038;
    /// <summary>
    /// The floor of 305 mm is applied before the 72·db cap, so for very thin bars the cap wins.
    /// </summary>
    private const double MinLengthMm = 305; // 12 in

    /// <summary>
    /// Longitud mínima de desarrollo (mm) para el refuerzo, redondeada hacia
    /// arriba al múltiplo de 10 mm superior.
    /// </summary>
    /// <param name="dbMm">Diámetro de la barra (db).</param>
    /// <param name="coverMm">Distancia al borde (s2 – recubrimiento libre).</param>
    /// <param name="clearSpacingMm">
    /// Separación libre con otras barras (s1); 0 si no se desea considerar.
    /// En NTC-M s1 es la separación libre entre barras: el conjunto se valúa
    /// con la barra de menor diámetro. El espaciamiento entre centros que edita
    /// el usuario se convierte en separación libre antes de llamar al helper.
    /// </param>
    /// <param name="fyMpa">Esfuerzo de fluencia del refuerzo (fy), MPa.</param>
    /// <param name="fmMpa">Resistencia especificada de la mampostería (f'm), MPa.</param>
    public static double Compute(
        double dbMm, double coverMm, double clearSpacingMm,
        double fyMpa, double fmMpa)
    {
        // min(recubrimiento, 9·db, separación libre); no menos que db.
        var spacing = System.Math.Min(coverMm, 9 * dbMm);
        // A zero or negative clear spacing leaves it out of the minimum.
        if (clearSpacingMm > 0)
            spacing = System.Math.Min(spacing, clearSpacingMm);
        spacing = System.Math.Max(spacing, dbMm);

        // The formula is evaluated in inches and psi, then the result is converted back to
        // millimetres.
        var db = dbMm / MmPerInch;
        var cc = spacing / MmPerInch;
        var fy = fyMpa * PsiPerMpa;
        var fmp = fmMpa * PsiPerMpa;

        var raw = 0.13 * db * db * fy * Gamma(dbMm) / (cc * System.Math.Sqrt(fmp))
                  * MmPerInch;
        var clamped = System.Math.Min(System.Math.Max(raw, MinLengthMm), 72 * dbMm);
        // Example: 343.2 mm rounds up to 350 mm.
        return System.Math.Ceiling(clamped / 10) * 10;
    }

    /// <summary>
    /// Factor by bar size: up to 16.5 mm gives 1.0, up to 23 mm gives 1.3, and larger bars give
    /// 1.5.
    /// </summary>
    private static double Gamma(double dbMm) =>
        dbMm <= 16.5 ? 1.0 : dbMm <= 23 ? 1.3 : 1.5;
}
