/*
 * Turns a bar diameter in millimetres into display text in one of four styles, and the option's
 * format picks the branch in FormatDiameter. The constructor is private, so the four instances in
 * All are the only ones, each with a key, a display name and its format.
 */
using System.Globalization;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>
    /// Forma de escribir el diámetro de una barra: nombre del tipo en Revit, milímetros,
    /// pulgadas fraccionarias o número de barra.
    /// </summary>
    public sealed class DiameterFormatOption
    {
        private DiameterFormatOption(string key, string name, DiameterFormat format)
        {
            Key = key;
            Name = name;
            Format = format;
        }

        public string Key { get; }
        public string Name { get; }
        public DiameterFormat Format { get; }

        public string FormatDiameter(double mm, string revitName)
        {
            // A Revit name is used as given when present. A null or blank name falls back to the
            // millimetre text, and so does any format value outside the three named cases.
            switch (Format)
            {
                case DiameterFormat.RevitName:
                    return string.IsNullOrWhiteSpace(revitName) ? FormatMillimeters(mm) : revitName;
                case DiameterFormat.FractionalInches:
                    return FormatFraction(mm);
                case DiameterFormat.BarNumber:
                    return FormatBarNumber(mm);
                default:
                    return FormatMillimeters(mm);
            }
        }

        public override string ToString() => Name;

        private static string FormatMillimeters(double mm) =>
            "Ø" + mm.ToString("0.#", CultureInfo.InvariantCulture) + " mm";

        /// <summary>Pulgadas redondeadas al dieciseisavo más cercano; "≈" si el redondeo es notable.</summary>
        private static string FormatFraction(double mm)
        {
            // Rounds to the nearest sixteenth of an inch and never goes below one sixteenth. For
            // 16 mm: 16 / 25.4 × 16 ≈ 10.08, so 10 sixteenths, which is 15.875 mm, an error of
            // 0.125 mm.
            int sixteenths = System.Math.Max(1, (int)System.Math.Round(mm / 25.4 * 16.0));
            double error = System.Math.Abs(sixteenths * 25.4 / 16.0 - mm);

            int whole = sixteenths / 16;
            int numerator = sixteenths % 16;
            int denominator = 16;
            // Halves both terms while the numerator stays even, so 10/16 becomes 5/8. A zero
            // remainder skips the loop and prints only the whole inches.
            while (numerator > 0 && numerator % 2 == 0)
            {
                numerator /= 2;
                denominator /= 2;
            }

            string text;
            if (numerator == 0)
                text = $"{whole}";
            else if (whole == 0)
                text = $"{numerator}/{denominator}";
            else
                text = $"{whole} {numerator}/{denominator}";

            // For 25 mm, 16 sixteenths prints as 1. The 0.4 mm error is above the 0.25 mm limit,
            // so the result is ≈1".
            return (error > 0.25 ? "≈" : string.Empty) + text + "\"";
        }

        /// <summary>Número de barra en octavos de pulgada; "≈" si el diámetro no coincide.</summary>
        private static string FormatBarNumber(double mm)
        {
            // The bar number counts eighths of an inch and is at least 1. For 12 mm: 12 / 3.175 ≈
            // 3.78, so #4 (12.7 mm), and the 0.7 mm gap is over 0.5 mm, giving ≈#4.
            int number = System.Math.Max(1, (int)System.Math.Round(mm / 25.4 * 8.0));
            bool approximate = System.Math.Abs(number * 25.4 / 8.0 - mm) > 0.5;
            return (approximate ? "≈" : string.Empty) + "#" + number.ToString();
        }

        public static System.Collections.Generic.IReadOnlyList<DiameterFormatOption> All { get; } =
            new[]
            {
                new DiameterFormatOption("revit", "Nombre en Revit", DiameterFormat.RevitName),
                new DiameterFormatOption("mm", "Milímetros (Ø16 mm)", DiameterFormat.Millimeters),
                new DiameterFormatOption("frac", "Pulgadas (5/8\")", DiameterFormat.FractionalInches),
                new DiameterFormatOption("num", "Número (#5)", DiameterFormat.BarNumber),
            };
    }
}
