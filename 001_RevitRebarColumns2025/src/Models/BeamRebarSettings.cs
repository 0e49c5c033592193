using Autodesk.Revit.DB.Structure;

namespace RevitRebarColumns2025.Models
{
    /// <summary>
    /// Configuración del armado de vigas tal como la acepta el diálogo, en milímetros.
    /// </summary>
    public class BeamRebarSettings
    {
        public RebarBarType BottomBarType { get; set; }
        public RebarBarType TopBarType { get; set; }
        public RebarBarType StirrupBarType { get; set; }
        public RebarBarType SideBarType { get; set; }
        public RebarHookType StirrupHookType { get; set; }

        public double CoverMm { get; set; }
        public int BottomBars { get; set; }
        public int TopBars { get; set; }
        public double StirrupSpacingConfinedMm { get; set; }
        public double StirrupSpacingMiddleMm { get; set; }
        public bool ConfinedAutomatic { get; set; }
        public double ConfinedLengthMm { get; set; }

        // Extensiones de las barras principales más allá de las caras A (inicio) y B (fin).
        public bool ExtendMainBars { get; set; }
        public double MainExtensionAMm { get; set; }
        public double MainExtensionBMm { get; set; }

        public bool SideBarsEnabled { get; set; }
        public int SideBarsPerFace { get; set; }
        public bool ExtendSideBars { get; set; }
        public double SideExtensionAMm { get; set; }
        public double SideExtensionBMm { get; set; }

        public bool FlipHooks { get; set; }
    }
}
