using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ArmadoEstructural2025.ViewModels;

/// <summary>
/// Opción comboable de la longitud extra de las barras longitudinales de la viga más allá de la cara
/// de la columna.
/// </summary>
public sealed class BeamBarEndModeOption
{
    private BeamBarEndModeOption(BeamBarEndMode mode, string key, string name, string description)
    {
        Mode = mode;
        Key = key;
        Name = name;
        Description = description;
    }

    public BeamBarEndMode Mode { get; }

    public string Key { get; }

    public string Name { get; }

    public string Description { get; }

    /// <summary>The two modes computed with ACI 318-19, which need f'c and fy.</summary>
    public bool IsAci => Mode is BeamBarEndMode.AciStraight or BeamBarEndMode.AciHook90;

    /// <summary>The two modes whose length the user types.</summary>
    public bool IsManual => Mode is BeamBarEndMode.Manual or BeamBarEndMode.ManualHook90;

    public override string ToString() => Name;

    /// <summary>
    /// The first option, no extra length, is the default.
    /// </summary>
    public static IReadOnlyList<BeamBarEndModeOption> All { get; } = new[]
    {
        new BeamBarEndModeOption(
            BeamBarEndMode.None, "ninguna", "Sin longitud extra",
            "Las barras terminan al recubrimiento de la cara de la viga."),
        new BeamBarEndModeOption(
            BeamBarEndMode.AciStraight, "ld", "ACI · Desarrollo recto ld",
            "ACI 318-19 §25.4.2.3: ld = fy·ψt·ψe·ψg / (C·λ·√f'c) · db ≥ 300 mm, con ψt = 1,3 en las barras superiores."),
        new BeamBarEndModeOption(
            BeamBarEndMode.AciHook90, "ldh", "ACI · Gancho a 90° ldh",
            "ACI 318-19 §25.4.3.1: ldh = fy·ψe·ψr·ψo·ψc / (23·λ·√f'c) · db^1,5 ≥ máx(8db, 150 mm), más la cola de 12db."),
        new BeamBarEndModeOption(
            BeamBarEndMode.Manual, "manual", "Manual",
            "Longitud extra recta definida por el usuario."),
        new BeamBarEndModeOption(
            BeamBarEndMode.ManualHook90, "manual-gancho", "Manual con gancho a 90°",
            "Longitud extra definida por el usuario, terminada en gancho estándar a 90° con cola de 12db."),
    };
}

/// <summary>
/// Longitud extra de las barras en un extremo de la viga, con su gancho y el detalle del cálculo.
/// </summary>
public sealed class BeamBarEndResult
{
    public BeamBarEndResult(double extension, double hookTail, string explanation)
    {
        Extension = extension;
        HookTail = hookTail;
        Explanation = explanation;
    }

    /// <summary>Longitud recta más allá de la cara (mm).</summary>
    public double Extension { get; }

    /// <summary>Cola del gancho a 90° (mm); 0 para barras rectas.</summary>
    public double HookTail { get; }

    public string Explanation { get; }
}

/// <summary>
/// Longitudes de desarrollo del ACI 318-19 de las barras longitudinales de una viga. Un solo resultado
/// vale para las barras superiores y las inferiores, así que manda el mayor requisito.
/// </summary>
public static class BeamDevelopmentCalculator
{
    /// <param name="topDb">Diámetro de las barras superiores (mm).</param>
    /// <param name="bottomDb">Diámetro de las barras inferiores (mm).</param>
    /// <param name="fc">f'c (MPa).</param>
    /// <param name="fy">fy (MPa).</param>
    /// <param name="clearCover">Recubrimiento libre hasta las barras (mm).</param>
    /// <param name="clearSpacing">Separación libre entre barras (mm).</param>
    /// <param name="d">Peralte hasta la cara interior de la barra superior (mm); más de 300 mm de hormigón
    /// bajo las barras superiores las hace «barras superiores» (ψt = 1,3).</param>
    public static BeamBarEndResult Compute(
        BeamBarEndMode mode,
        double topDb,
        double bottomDb,
        double fc,
        double fy,
        double clearCover,
        double clearSpacing,
        double d,
        double manualLength,
        bool inches)
    {
        double db = System.Math.Max(topDb, bottomDb);
        switch (mode)
        {
            case BeamBarEndMode.None:
                return new BeamBarEndResult(0.0, 0.0, "Sin longitud extra.");
            case BeamBarEndMode.Manual:
                return new BeamBarEndResult(System.Math.Max(0.0, manualLength), 0.0, "Longitud definida manualmente.");
            case BeamBarEndMode.ManualHook90:
                return new BeamBarEndResult(System.Math.Max(0.0, manualLength), 12.0 * db,
                    $"Longitud definida manualmente; gancho estándar a 90° con cola de 12·db = {F(12.0 * db)} mm (db = {F(db)} mm).");
        }

        if (db <= 0.0 || fc <= 0.0 || fy <= 0.0)
        {
            return new BeamBarEndResult(0.0, 0.0, "Faltan f'c, fy o el diámetro de la barra.");
        }

        var why = new StringBuilder();
        // §25.4.1.4: el efecto de √f'c se limita a 8,3 MPa.
        double sqrtFc = System.Math.Min(System.Math.Sqrt(fc), 8.3);
        if (System.Math.Sqrt(fc) > 8.3)
        {
            why.AppendLine("√f'c limitado a 8,3 MPa (§25.4.1.4).");
        }

        double raw;
        double tail = 0.0;
        if (mode == BeamBarEndMode.AciStraight)
        {
            // §25.4.2.4: ψt = 1,3 con más de 300 mm de hormigón fresco bajo la barra.
            double psiTop = d > 300.0 ? 1.3 : 1.0;
            double top = Straight(topDb, fy, sqrtFc, psiTop, clearCover, clearSpacing);
            double bottom = Straight(bottomDb, fy, sqrtFc, 1.0, clearCover, clearSpacing);
            raw = System.Math.Max(System.Math.Max(top, bottom), 300.0);
            why.AppendLine($"ld superior = fy·ψt·ψg / (C·√f'c) · db = {F(top)} mm (ψt = {F(psiTop)})");
            why.AppendLine($"ld inferior = {F(bottom)} mm (ψt = 1)");
            why.AppendLine(clearSpacing >= db && clearCover >= db
                ? $"C = {(db <= 20.0 ? "2,1" : "1,7")}: recubrimiento y separación libres ≥ db."
                : $"C = {(db <= 20.0 ? "1,4" : "1,1")}: recubrimiento libre {F(clearCover)} o separación libre {F(clearSpacing)} < db.");
            why.AppendLine($"ld = máx(superior, inferior, 300) = {F(raw)} mm");
        }
        else
        {
            // §25.4.3.1–2: ψe = 1,0; ψr = 1,6 sin estribos que encierren el gancho; ψo = 1,0 dentro del
            // núcleo de la columna; ψc = f'c/105 + 0,6 por debajo de 42 MPa.
            double psiC = fc < 42.0 ? fc / 105.0 + 0.6 : 1.0;
            double Hooked(double bar) => System.Math.Max(System.Math.Max(
                fy * 1.6 * psiC / (23.0 * sqrtFc) * System.Math.Pow(bar, 1.5), 8.0 * bar), 150.0);
            raw = System.Math.Max(Hooked(topDb), Hooked(bottomDb));
            tail = 12.0 * db;
            why.AppendLine($"ldh = máx(fy·ψr·ψc / (23·√f'c) · db^1,5, 8db, 150) = {F(raw)} mm (ψr = 1,6 · ψc = {F(psiC)} · ψe = ψo = λ = 1)");
            why.AppendLine($"Gancho estándar a 90°: cola de 12·db = {F(tail)} mm");
        }

        double step = inches ? 2.0 * 25.4 : 50.0;
        double rounded = System.Math.Ceiling((raw / step) - 1e-6) * step;
        why.Append($"Valor adoptado (redondeado hacia arriba): {F(rounded)} mm");
        return new BeamBarEndResult(rounded, tail, why.ToString());
    }

    /// <summary>
    /// §25.4.2.3 (tabla 25.4.2.3): ld = fy·ψt·ψg / (C·√f'c) · db, C = 2,1 (db ≤ 20 mm) o 1,7 con
    /// recubrimiento y separación libres ≥ db; si no, 1,4 o 1,1.
    /// </summary>
    private static double Straight(double db, double fy, double sqrtFc, double psiT, double clearCover, double clearSpacing)
    {
        double psiG = fy <= 420.0 ? 1.0 : (fy <= 550.0 ? 1.15 : 1.3);
        bool uncongested = clearSpacing >= db && clearCover >= db;
        double divisor = uncongested ? (db <= 20.0 ? 2.1 : 1.7) : (db <= 20.0 ? 1.4 : 1.1);
        return fy * psiT * psiG / (divisor * sqrtFc) * db;
    }

    private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
