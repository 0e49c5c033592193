/*
 * Serializable counterpart of FootingRebarSettings that stores bar types and the leg shape as
 * names instead of Revit elements. It adds length-unit and bar-format choices. It declares no
 * defaults, so a new instance holds zeros, nulls and false.
 */
namespace RevitRebarColumns2025.Models
{
    public class FootingRebarSettingsData
    {
        public double CoverBottomMm { get; set; }
        public double CoverSideMm { get; set; }

        public string BottomBarTypeName { get; set; }
        public double BottomSpacingLongMm { get; set; }
        public double BottomSpacingShortMm { get; set; }
        public bool BottomHooks { get; set; }
        public double BottomLegMm { get; set; }

        public bool TopEnabled { get; set; }
        public string TopBarTypeName { get; set; }
        public double TopSpacingLongMm { get; set; }
        public double TopSpacingShortMm { get; set; }
        public bool TopHooks { get; set; }
        public double TopLegMm { get; set; }

        /// <summary>
        /// Name of the RebarShape that FootingRebarSettings.LegShape uses for every hook leg.
        /// </summary>
        public string LegShapeName { get; set; }
        public string LengthUnitName { get; set; }
        public int BarFormatIndex { get; set; }
    }
}
