namespace RevitRebarColumns2025.Models
{
    /// <summary>
    /// Serializable copy of BeamRebarSettings, with types stored by name.
    /// </summary>
    public class BeamRebarSettingsData
    {
        public string BottomBarTypeName { get; set; }
        public string TopBarTypeName { get; set; }
        public string StirrupBarTypeName { get; set; }
        public string StirrupHookTypeName { get; set; }
        public string SideBarTypeName { get; set; }

        public double CoverMm { get; set; }
        public int BottomBars { get; set; }
        public int TopBars { get; set; }
        public double StirrupSpacingConfinedMm { get; set; }
        public double StirrupSpacingMiddleMm { get; set; }
        public bool ConfinedAutomatic { get; set; }
        public double ConfinedLengthMm { get; set; }

        public bool ExtendMainBars { get; set; }
        public double MainExtensionAMm { get; set; }
        public double MainExtensionBMm { get; set; }
        public bool SideBarsEnabled { get; set; }
        public int SideBarsPerFace { get; set; }
        public bool ExtendSideBars { get; set; }
        public double SideExtensionAMm { get; set; }
        public double SideExtensionBMm { get; set; }
        /// <summary>
        /// Older single extension for every end; only read, as the fallback of the four ends above.
        /// </summary>
        public double ExtensionMm { get; set; }
        public bool FlipHooks { get; set; }

        public string LengthUnitName { get; set; }
        public int BarFormatIndex { get; set; }
    }
}
