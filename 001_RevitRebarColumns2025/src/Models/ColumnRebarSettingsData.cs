namespace RevitRebarColumns2025.Models
{
    /// <summary>
    /// Configuración persistente (serializable) de los campos de armado de columnas.
    /// Guarda los NOMBRES de los tipos de barra y gancho (no ids).
    /// </summary>
    public class ColumnRebarSettingsData
    {
        /// <summary>
        /// Bar and hook types are stored by name, so loading this into another project depends on a
        /// type with the same name existing there.
        /// </summary>
        public string? LongitudinalBarTypeName { get; set; }
        public string? StirrupBarTypeName { get; set; }
        public string? StirrupHookTypeName { get; set; }

        // Geometría
        public double CoverMm { get; set; }
        public int BarsAlongWidth { get; set; }
        public int BarsAlongDepth { get; set; }
        public int BarsCircular { get; set; }
        /// <summary>
        /// Both spacings are in millimetres, like every field ending in Mm.
        /// </summary>
        public double StirrupSpacingConfinedMm { get; set; }
        public double StirrupSpacingMiddleMm { get; set; }

        // Confinamiento
        public bool? ConfinedAutomatic { get; set; }
        public double ConfinedLengthMm { get; set; }

        // Empalmes
        public bool SpliceEnabled { get; set; }
        public bool SpliceAutomatic { get; set; }
        public double FyMpa { get; set; }
        public double SpliceLengthMm { get; set; }
        public bool FlipHooks { get; set; }

        public string? LengthUnitName { get; set; }
        public int BarFormatIndex { get; set; }
    }
}
