/*
 * Converts between millimetres, the stored unit, and the displayed unit by dividing or multiplying
 * by MmPerUnit. Lengths and diameters are formatted with separate per-unit patterns, and typed
 * text is read back into millimetres. The private constructor limits the options to the four
 * static instances.
 */
using System.Globalization;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>
    /// Unidad de longitud con la que se muestran y se leen los campos numéricos.
    /// Internamente todo se guarda en milímetros.
    /// </summary>
    public sealed class LengthUnitOption
    {
        private LengthUnitOption(string key, string name, string symbol, double mmPerUnit,
            string lengthFormat, string diameterFormat)
        {
            Key = key;
            Name = name;
            Symbol = symbol;
            MmPerUnit = mmPerUnit;
            LengthFormat = lengthFormat;
            DiameterFormat = diameterFormat;
        }

        public string Key { get; }
        public string Name { get; }
        public string Symbol { get; }
        public double MmPerUnit { get; }
        public string LengthFormat { get; }
        public string DiameterFormat { get; }

        /// <summary>
        /// In centimetres, 250 mm shows as 25. In inches, 16 mm is 0.6299…, which prints as 0.63
        /// with "0.###".
        /// </summary>
        public double FromMm(double mm) => mm / MmPerUnit;

        public double ToMm(double value) => value * MmPerUnit;

        public string FormatLength(double mm) =>
            FromMm(mm).ToString(LengthFormat, CultureInfo.InvariantCulture);

        /// <summary>
        /// Diameters have their own pattern because small bars need more decimal places in large
        /// units: 12.5 mm in metres is 0.0125, and "0.####" keeps all four places.
        /// </summary>
        public string FormatDiameter(double mm) =>
            FromMm(mm).ToString(DiameterFormat, CultureInfo.InvariantCulture);

        /// <summary>Lee un valor en esta unidad (acepta coma o punto decimal) y lo pasa a mm.</summary>
        public bool TryParseToMm(string text, out double mm)
        {
            mm = 0.0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Replacing the comma with a point makes "1,5" and "1.5" both read as 1.5, so 1.5 in
            // centimetres gives 15 mm; the invariant culture then treats the point as the decimal
            // separator. Empty or unparseable text returns false and leaves mm at 0.
            var normalized = text.Trim().Replace(',', '.');
            if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return false;

            mm = ToMm(value);
            return true;
        }

        public override string ToString() => Name;

        public static readonly LengthUnitOption Millimeters =
            new LengthUnitOption("mm", "Milímetros (mm)", "mm", 1.0, "0.#", "0.#");

        public static readonly LengthUnitOption Centimeters =
            new LengthUnitOption("cm", "Centímetros (cm)", "cm", 10.0, "0.##", "0.##");

        public static readonly LengthUnitOption Meters =
            new LengthUnitOption("m", "Metros (m)", "m", 1000.0, "0.###", "0.####");

        public static readonly LengthUnitOption Inches =
            new LengthUnitOption("in", "Pulgadas (pulg.)", "pulg", 25.4, "0.###", "0.###");

        public static System.Collections.Generic.IReadOnlyList<LengthUnitOption> All { get; } =
            new[] { Millimeters, Centimeters, Meters, Inches };
    }
}
