namespace RevitRebarColumns2025.Models
{
    /// <summary>
    /// Lo que quedó en un muro: cuántas barras, a qué separación real y cuánto se prolongaron
    /// (0 cuando no se prolongan).
    /// </summary>
    public class WallRebarResult
    {
        public int VerticalCount { get; set; }
        public double VerticalSpacingMm { get; set; }
        public double VerticalExtensionMm { get; set; }
        public int HorizontalCount { get; set; }
        public double HorizontalSpacingMm { get; set; }
        public double HorizontalExtensionMm { get; set; }
    }
}
