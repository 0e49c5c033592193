using Autodesk.Revit.DB;

namespace RevitRebarColumns2025.Models
{
    /// <summary>
    /// Geometría extraída de una columna vertical de concreto, en pies internos.
    /// </summary>
    public class ColumnGeometry
    {
        /// <summary>Sección circular: Width y Depth son el diámetro.</summary>
        public bool IsCircular { get; set; }
        /// <summary>Eje X del ejemplar llevado a planta, unitario.</summary>
        public XYZ AxisWidth { get; set; }
        /// <summary>Z × AxisWidth, unitario, en planta.</summary>
        public XYZ AxisDepth { get; set; }
        public double Width { get; set; }
        public double Depth { get; set; }
        public double Height { get; set; }
        /// <summary>Centro de la sección en la base de la columna, en coordenadas de proyecto.</summary>
        public XYZ BaseCenter { get; set; }
    }
}
