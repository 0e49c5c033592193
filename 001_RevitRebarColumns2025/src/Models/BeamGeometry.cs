using Autodesk.Revit.DB;

namespace RevitRebarColumns2025.Models
{
    /// <summary>
    /// Geometría extraída de una viga recta y horizontal de concreto, en pies internos.
    /// </summary>
    public class BeamGeometry
    {
        /// <summary>Eje longitudinal, unitario y horizontal.</summary>
        public XYZ Axis { get; set; }
        /// <summary>Z × Axis, unitario, en planta.</summary>
        public XYZ AxisWidth { get; set; }
        public double Length { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>Centro de la sección, a media altura, en la cara inicial.</summary>
        public XYZ Start { get; set; }

        /// <summary>Punto a <c>along</c> de la cara inicial, <c>across</c> del eje hacia AxisWidth y
        /// <c>up</c> sobre la media altura.</summary>
        public XYZ Point(double along, double across, double up)
        {
            return Start + Axis * along + AxisWidth * across + XYZ.BasisZ * up;
        }
    }
}
