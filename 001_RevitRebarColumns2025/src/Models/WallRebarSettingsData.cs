/*
 * Serializable counterpart of WallRebarSettings that holds bar and hook types by name and lengths
 * in millimetres, plus length-unit and bar-format choices. Unlike WallRebarSettings, it declares
 * no defaults, so a new instance has zero spacings, zero strengths and false flags.
 */
namespace RevitRebarColumns2025.Models
{
    public class WallRebarSettingsData
    {
        public double CoverMm { get; set; }

        public bool VerticalEnabled { get; set; }
        public string VerticalBarTypeName { get; set; }
        public double VerticalSpacingMm { get; set; }
        public string VerticalHookTypeName { get; set; }
        public bool VerticalHookBottom { get; set; }
        public bool VerticalHookTop { get; set; }
        public bool VerticalExtendEnabled { get; set; }
        /// <summary>
        /// These extension flags and the automatic flag are nullable, unlike the other booleans, so
        /// a missing value can be told apart from an explicit false. WallRebarSettings defaults all
        /// of them to true.
        /// </summary>
        public bool? VerticalExtendBottom { get; set; }
        public bool? VerticalExtendTop { get; set; }
        public bool? VerticalExtendAutomatic { get; set; }
        public double VerticalExtendLengthMm { get; set; }

        public bool HorizontalEnabled { get; set; }
        public string HorizontalBarTypeName { get; set; }
        public double HorizontalSpacingMm { get; set; }
        public string HorizontalHookTypeName { get; set; }
        public bool HorizontalHookStart { get; set; }
        public bool HorizontalHookEnd { get; set; }
        public bool HorizontalExtendEnabled { get; set; }
        /// <summary>
        /// The horizontal extension flags follow the same nullable pattern as the vertical ones.
        /// </summary>
        public bool? HorizontalExtendStart { get; set; }
        public bool? HorizontalExtendEnd { get; set; }
        public bool? HorizontalExtendAutomatic { get; set; }
        public double HorizontalExtendLengthMm { get; set; }

        /// <summary>
        /// Steel Fy and masonry f'm, both in MPa, matching the fields of WallRebarSettings.
        /// </summary>
        public double FyMpa { get; set; }
        public double FmMpa { get; set; }
        /// <summary>Flip side de los ganchos (un solo campo, no se desdoblan).</summary>
        public bool FlipHooks { get; set; }

        public string LengthUnitName { get; set; }
        public int BarFormatIndex { get; set; }
    }
}
