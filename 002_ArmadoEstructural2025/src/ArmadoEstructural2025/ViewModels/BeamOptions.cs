using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ArmadoEstructural2025.ViewModels;

/// <summary>
/// Opción comboable de longitud extra de anclaje y desarrollo (traslapos) de las barras longitudinales.
/// </summary>
public sealed class BarEndModeOption
{
    private BarEndModeOption(BarEndMode mode, string key, string name, string description)
    {
        Mode = mode;
        Key = key;
        Name = name;
        Description = description;
    }

    public BarEndMode Mode { get; }

    public string Key { get; }

    public string Name { get; }

    /// <summary>
    /// Referencia de la fórmula del ACI 318-19.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Only the four ACI modes count; None and Manual skip the formula inputs.
    /// </summary>
    public bool IsAci => Mode is not BarEndMode.None and not BarEndMode.Manual;

    public override string ToString() => Name;

    public static IReadOnlyList<BarEndModeOption> All { get; } = new[]
    {
        new BarEndModeOption(
            BarEndMode.None, "ninguna", "Sin longitud extra",
            "Las barras terminan dentro de la columna, al recubrimiento de su cara."),
        new BarEndModeOption(
            BarEndMode.AciTension, "ld", "ACI · Desarrollo en tracción ld",
            "ACI 318-19 §25.4.2.3: ld = fy·ψt·ψe·ψg / (C·λ·√f'c) · db ≥ 300 mm."),
        new BarEndModeOption(
            BarEndMode.AciCompression, "ldc", "ACI · Desarrollo en compresión ldc",
            "ACI 318-19 §25.4.9.2: ldc = máx(0,24·fy·ψr/(λ·√f'c), 0,043·fy·ψr) · db ≥ 200 mm."),
        new BarEndModeOption(
            BarEndMode.AciLapTension, "traslapo-b", "ACI · Empalme por traslapo clase B (1,3 ld)",
            "ACI 318-19 §25.5.2.1: empalme en tracción clase B = 1,3·ld ≥ 300 mm."),
        new BarEndModeOption(
            BarEndMode.AciLapCompression, "traslapo-c", "ACI · Empalme en compresión",
            "ACI 318-19 §25.5.5.1: fy ≤ 420 MPa → 0,071·fy·db; fy > 420 → (0,13·fy − 24)·db; ≥ 300 mm " +
            "(+1/3 si f'c < 21 MPa)."),
        new BarEndModeOption(
            BarEndMode.Manual, "manual", "Manual",
            "Longitud extra definida por el usuario."),
    };
}

/// <summary>
/// Opción comboable de unidad de los esfuerzos f'c y fy. Las fórmulas del ACI emplean MPa;
/// las demás unidades se convierten antes del cálculo.
/// </summary>
public sealed class StressUnitOption
{
    private StressUnitOption(string key, string name, string symbol, double toMpa, string format)
    {
        Key = key;
        Name = name;
        Symbol = symbol;
        ToMpa = toMpa;
        Format = format;
    }

    public string Key { get; }

    public string Name { get; }

    public string Symbol { get; }

    /// <summary>
    /// Factor de conversión a MPa (N/mm²).
    /// </summary>
    public double ToMpa { get; }

    private string Format { get; }

    public static readonly StressUnitOption Mpa = new("mpa", "MPa", "MPa", 1.0, "0.#");
    /// <summary>
    /// 1 kg/cm² = 0.0980665 MPa, so 250 kg/cm² is about 24.5 MPa.
    /// </summary>
    public static readonly StressUnitOption KgCm2 = new("kgcm2", "kg/cm²", "kg/cm²", 0.0980665, "0");
    public static readonly StressUnitOption Ksi = new("ksi", "ksi", "ksi", 6.894757, "0.##");

    public static IReadOnlyList<StressUnitOption> All { get; } = new[] { Mpa, KgCm2, Ksi };

    /// <summary>
    /// The value is stored in MPa and shown in the chosen unit with that unit's number format.
    /// </summary>
    public string FormatStress(double mpa) => (mpa / ToMpa).ToString(Format, CultureInfo.CurrentCulture);

    public bool TryParseToMpa(string? text, out double mpa)
    {
        mpa = 0.0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // A comma becomes a decimal point, so "24,5" and "24.5" both parse as 24.5.
        var normalized = text.Trim().Replace(',', '.');
        // Zero and negative stresses are rejected, because they would later divide by zero or take
        // the root of a negative.
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value <= 0.0)
        {
            return false;
        }

        mpa = value * ToMpa;
        return true;
    }

    public override string ToString() => Name;
}

/// <summary>
/// Longitud extra calculada con el detalle de su fórmula, para mostrar el desarrollo.
/// </summary>
public sealed class BarEndResult
{
    public BarEndResult(double length, string explanation)
    {
        Length = length;
        Explanation = explanation;
    }

    /// <summary>
    /// Longitud extra (mm); en los modos ACI, redondeada hacia arriba a 50 mm o 2 in.
    /// </summary>
    public double Length { get; }

    /// <summary>
    /// Detalle paso a paso de la ecuación usada.
    /// </summary>
    public string Explanation { get; }
}

/// <summary>
/// Cálculo de las longitudes de desarrollo del ACI 318-19 para extender las barras
/// longitudinales de la viga más allá de la cara de columna.
/// </summary>
public static class DevelopmentLengthCalculator
{
    /// <summary>
    /// Longitud extra de una barra longitudinal de la viga más allá de su cara de columna, con
    /// el detalle de la fórmula aplicada.
    /// </summary>
    public static BarEndResult Compute(
        BarEndMode mode,
        double db,
        double fc,
        double fy,
        double clearCover,
        double clearSpacing,
        double manualLength,
        bool inches)
    {
        if (mode == BarEndMode.None)
        {
            return new BarEndResult(0.0, "Sin longitud extra.");
        }

        if (mode == BarEndMode.Manual)
        {
            return new BarEndResult(System.Math.Max(0.0, manualLength), "Longitud definida manualmente.");
        }

        // This check runs after None and Manual, which need no material data.
        if (db <= 0.0 || fc <= 0.0 || fy <= 0.0)
        {
            return new BarEndResult(0.0, "Faltan f'c, fy o el diámetro de la barra.");
        }

        var why = new StringBuilder();

        // §25.4.1.4: el efecto de √f'c se limita a 100 psi ≈ 8,3 MPa.
        var sqrtFc = System.Math.Min(System.Math.Sqrt(fc), 8.3);
        if (System.Math.Sqrt(fc) > 8.3)
        {
            why.AppendLine("√f'c limitado a 8,3 MPa (§25.4.1.4).");
        }

        double raw;
        switch (mode)
        {
            case BarEndMode.AciTension:
                raw = Tension(db, fy, sqrtFc, clearCover, clearSpacing, why);
                break;

            case BarEndMode.AciLapTension:
                var ld = Tension(db, fy, sqrtFc, clearCover, clearSpacing, why);
                // For example, ld = 500 gives max(650, 300) = 650.
                raw = System.Math.Max(1.3 * ld, 300.0);
                why.AppendLine($"Empalme clase B = máx(1,3·ld = {F(1.3 * ld)}, 300) = {F(raw)} mm");
                break;

            case BarEndMode.AciCompression:
                // ψr and λ appear as explicit 1.0 factors. For example, fy = 420, √f'c = 5 and db
                // = 20 give 403.2 against 0.043·420·20 = 361.2, so ldc = 403.2.
                var intermediate = (0.24 * fy * 1.0 / sqrtFc) * db;
                var minimum = 0.043 * fy * 1.0 * db;
                raw = System.Math.Max(System.Math.Max(intermediate, minimum), 200.0);
                why.AppendLine($"ldc = máx(0,24·fy/√f'c·db = {F(intermediate)}, 0,043·fy·db = {F(minimum)}, 200) = {F(raw)} mm");
                why.AppendLine("ψr = 1,0 · λ = 1,0 (hormigón de peso normal)");
                break;

            case BarEndMode.AciLapCompression:
                // §25.5.5.1(a): fy ≤ 420 MPa → (0,071·fy)·db; (b): fy mayor → (0,13·fy − 24)·db.
                var rebarTerm = fy <= 420.0 ? 0.071 * fy * db : ((0.13 * fy) - 24.0) * db;
                why.AppendLine(fy <= 420.0
                    ? "0,071·fy·db = " + F(rebarTerm) + " mm"
                    : "(0,13·fy − 24)·db = " + F(rebarTerm) + " mm");
                raw = System.Math.Max(rebarTerm, 300.0);

                // §25.5.5.2: si f'c < 21 MPa se aumenta 1/3.
                if (fc < 21.0)
                {
                    // The increase is applied after the 300 mm floor, so the effective minimum
                    // becomes 400.
                    raw *= 4.0 / 3.0;
                    why.AppendLine("f'c < 21 MPa: se aumenta 1/3 (§25.5.5.2).");
                }

                why.AppendLine($"Empalme en compresión = {F(raw)} mm (mín. 300 mm)");
                break;

            default:
                // Any mode without a formula returns zero length and an empty explanation.
                return new BarEndResult(0.0, string.Empty);
        }

        var step = inches ? 2.0 * 25.4 : 50.0;
        // Rounding up with a 50 mm step turns 596.4 into 600, and an exact 600 stays 600.
        var rounded = System.Math.Ceiling((raw / step) - 1e-6) * step;
        why.Append($"Valor adoptado (redondeado hacia arriba): {F(rounded)} mm");

        return new BarEndResult(rounded, why.ToString());
    }

    /// <summary>
    /// Desarrollo a tracción §25.4.2.3 con los ψt·ψe·ψg aplicables a una barra longitudinal vertical.
    /// </summary>
    private static double Tension(
        double db,
        double fy,
        double sqrtFc,
        double clearCover,
        double clearSpacing,
        StringBuilder why)
    {
        // §25.4.2.4: ψg = 1,0 hasta 420 MPa; 1,15 hasta 550 MPa; 1,3 por encima.
        var psiG = fy <= 420.0 ? 1.0 : (fy <= 550.0 ? 1.15 : 1.3);

        // §25.4.2.3: con recubrimiento y separación libres ≥ db, C = 2,1 (db ≤ 20 mm) o 1,7;
        // en otro caso, C = 1,4 (db ≤ 20 mm) o 1,1.
        var smallBar = db <= 20.0;
        var uncongested = clearSpacing >= db && clearCover >= db;
        // For example, fy = 420 (ψg = 1), √f'c = 5, db = 16 with enough cover and spacing give
        // 420/(2.1·5)·16 = 640.
        var divisor = uncongested ? (smallBar ? 2.1 : 1.7) : (smallBar ? 1.4 : 1.1);

        var raw = (fy * psiG) / (divisor * sqrtFc) * db;
        // Even a short computed length is never under 300 mm.
        var final = System.Math.Max(raw, 300.0);
        why.AppendLine($"ld = fy·ψg / ({F(divisor)}·√f'c) · db = {F(raw)} mm → mín. 300 → {F(final)} mm");
        why.AppendLine($"ψt = 1,0 (barra vertical) · ψe = 1,0 · ψg = {F(psiG)} · λ = 1,0");
        why.AppendLine(uncongested
            ? $"Recubrimiento libre {F(clearCover)} ≥ db y separación libre {F(clearSpacing)} ≥ db, con estribos."
            : $"Recubrimiento libre {F(clearCover)} o separación libre {F(clearSpacing)} < db: caso desfavorable.");
        return final;
    }

    private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
