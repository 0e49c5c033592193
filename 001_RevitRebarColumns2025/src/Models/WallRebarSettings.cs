using Autodesk.Revit.DB.Structure;

namespace RevitRebarColumns2025.Models
{
    /// <summary>
    /// Configuración del armado de muros, en milímetros.
    /// </summary>
    public class WallRebarSettings
    {
        /// <summary>
        /// All Mm values must be converted to internal feet before they reach the geometry.
        /// </summary>
        public double CoverMm { get; set; } = 50.0;

        public bool VerticalEnabled { get; set; } = true;
        /// <summary>
        /// Live project elements; valid only in the document they came from.
        /// </summary>
        public RebarBarType VerticalBarType { get; set; }
        public double VerticalSpacingMm { get; set; } = 600.0;
        /// <summary>Tipo de gancho y ganchos en cada extremo, independientes entre sí.</summary>
        public RebarHookType VerticalHookType { get; set; }
        public bool VerticalHookBottom { get; set; }
        public bool VerticalHookTop { get; set; }
        /// <summary>
        /// The end flags and the automatic or manual choice below only matter when this is true.
        /// </summary>
        public bool VerticalExtendEnabled { get; set; }
        /// <summary>Extensión de las barras verticales en el extremo inferior y
        /// superior, independientes entre sí.</summary>
        public bool VerticalExtendBottom { get; set; } = true;
        public bool VerticalExtendTop { get; set; } = true;
        /// <summary>Extensión automática o manual.</summary>
        public bool VerticalExtendAutomatic { get; set; } = true;
        /// <summary>
        /// Only used when VerticalExtendAutomatic is false.
        /// </summary>
        public double VerticalExtendLengthMm { get; set; } = 600.0;

        public bool HorizontalEnabled { get; set; } = true;
        public RebarBarType HorizontalBarType { get; set; }
        public double HorizontalSpacingMm { get; set; } = 400.0;
        public RebarHookType HorizontalHookType { get; set; }
        /// <summary>Ganchos en cada extremo, independientes entre sí.</summary>
        public bool HorizontalHookStart { get; set; }
        public bool HorizontalHookEnd { get; set; }
        public bool HorizontalExtendEnabled { get; set; }
        /// <summary>Extensión de las barras horizontales en su extremo inicial y
        /// final, independientes entre sí.</summary>
        public bool HorizontalExtendStart { get; set; } = true;
        public bool HorizontalExtendEnd { get; set; } = true;
        /// <summary>Extensión automática o manual.</summary>
        public bool HorizontalExtendAutomatic { get; set; } = true;
        /// <summary>
        /// Only used when HorizontalExtendAutomatic is false.
        /// </summary>
        public double HorizontalExtendLengthMm { get; set; } = 600.0;
        /// <summary>Flip side en los extremos de gancho.</summary>
        public bool FlipHooks { get; set; }
        /// <summary>Fy del acero.</summary>
        public double FyMpa { get; set; } = 420.0;
        /// <summary>f'm de la mampostería.</summary>
        public double FmMpa { get; set; } = 10.0;
    }
}
