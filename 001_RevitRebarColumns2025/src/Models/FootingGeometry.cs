using Autodesk.Revit.DB;

namespace RevitRebarColumns2025.Models
{
    /// <summary>
    /// Geometría extraída de un footing estructural para el armado de zapatas.
    /// </summary>
    public class FootingGeometry
    {
        /// <summary>Centro en planta, a la altura de la cara inferior, en coordenadas de proyecto.</summary>
        public XYZ Origin { get; set; }
        /// <summary>Eje X local de la zapata, unitario.</summary>
        public XYZ AxisLong { get; set; }
        /// <summary>Eje Y local de la zapata, unitario.</summary>
        public XYZ AxisShort { get; set; }
        /// <summary>Largo en AxisLong (pies internos).</summary>
        public double LengthLong { get; set; }
        /// <summary>Largo en AxisShort (pies internos).</summary>
        public double LengthShort { get; set; }
        /// <summary>Espesor de la zapata (pies internos).</summary>
        public double Height { get; set; }

        /// <summary>Punto en coordenadas locales: <c>along</c> sobre X local,
        /// <c>across</c> sobre Y local, <c>z</c> altura sobre la cara inferior.</summary>
        public XYZ Point(double along, double across, double z)
        {
            // Origin and z add together, so z is added to the origin's height rather than
            // replacing it; it is absolute only when the origin lies at zero height.
            return Origin + AxisLong * along + AxisShort * across + XYZ.BasisZ * z;
        }
    }
}
