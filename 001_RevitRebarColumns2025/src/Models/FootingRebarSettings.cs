using Autodesk.Revit.DB.Structure;

namespace RevitRebarColumns2025.Models
{
    /// <summary>
    /// Configuración del armado de zapatas (footing estructural), en milímetros.
    /// </summary>
    public class FootingRebarSettings
    {
        // Recubrimientos
        public double CoverBottomMm { get; set; } = 75.0;
        /// <summary>
        /// Defaults are in millimetres and must be converted to internal feet before they are used
        /// as geometry.
        /// </summary>
        public double CoverSideMm { get; set; } = 50.0;

        // Refuerzo inferior
        public RebarBarType BottomBarType { get; set; }
        public double BottomSpacingLongMm { get; set; } = 200.0;
        public double BottomSpacingShortMm { get; set; } = 200.0;
        public bool BottomHooks { get; set; } = true;
        public double BottomLegMm { get; set; } = 300.0;

        // Refuerzo superior (opcional)
        public bool TopEnabled { get; set; }
        public RebarBarType TopBarType { get; set; }
        public double TopSpacingLongMm { get; set; } = 200.0;
        public double TopSpacingShortMm { get; set; } = 200.0;
        public bool TopHooks { get; set; } = true;
        /// <summary>Tramo que baja desde el borde superior.</summary>
        public double TopLegMm { get; set; } = 300.0;

        /// <summary>Forma de toda la geometría de gancho de la fundación.</summary>
        public RebarShape LegShape { get; set; }
    }
}
