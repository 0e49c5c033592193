/*
 * Holds the column reinforcement choices as plain properties: the chosen Revit bar and hook types,
 * counts, spacings, lengths and switches. It has no logic, checks no ranges and converts no units,
 * so lengths stay in millimetres as typed.
 */
using Autodesk.Revit.DB.Structure;

namespace RevitRebarColumns2025.Models
{
    /// <summary>
    /// Configuración del armado de columnas tal como la acepta el diálogo, en milímetros.
    /// </summary>
    public class ColumnRebarSettings
    {
        public RebarBarType LongitudinalBarType { get; set; }
        public RebarBarType StirrupBarType { get; set; }
        public RebarHookType StirrupHookType { get; set; }

        public double CoverMm { get; set; }
        public int BarsAlongWidth { get; set; }
        public int BarsAlongDepth { get; set; }
        public int BarsCircular { get; set; }
        public double StirrupSpacingConfinedMm { get; set; }
        public double StirrupSpacingMiddleMm { get; set; }

        /// <summary>
        /// ConfinedAutomatic and ConfinedLengthMm are independent properties here; nothing in the
        /// class keeps them consistent, and the same holds for the splice switches and
        /// SpliceLengthMm.
        /// </summary>
        public bool ConfinedAutomatic { get; set; }
        public double ConfinedLengthMm { get; set; }

        public bool SpliceEnabled { get; set; }
        public bool SpliceAutomatic { get; set; }
        public double FyMpa { get; set; }
        public double SpliceLengthMm { get; set; }
        public bool FlipHooks { get; set; }
    }
}
