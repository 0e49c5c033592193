using Autodesk.Revit.DB;

namespace RevitRebarColumns2025.Models
{
    /// <summary>
    /// Geometría extraída de un muro estructural recto, para armar su refuerzo.
    /// Todos los valores están en coordenadas de proyecto, en pies internos.
    /// </summary>
    public class WallGeometry
    {
        /// <summary>Esquina (extremo inicial, cara exterior) del muro.</summary>
        public XYZ Origin { get; set; }
        /// <summary>Eje longitudinal del muro, unitario, en planta.</summary>
        public XYZ Direction { get; set; }
        /// <summary>Eje del grosor del muro, unitario, en planta; apunta al interior.</summary>
        public XYZ Normal { get; set; }
        /// <summary>Extremo inicial a lo largo del eje (pies).</summary>
        public double UMin { get; set; }
        /// <summary>Extremo final a lo largo del eje (pies).</summary>
        public double UMax { get; set; }
        /// <summary>Desplazamiento desde la cara exterior al eje de las barras.</summary>
        public double VCenter { get; set; }
        /// <summary>Grosor del muro (pies internos).</summary>
        public double Thickness { get; set; }
        /// <summary>Cota absoluta inferior (pies internos).</summary>
        public double ZMin { get; set; }
        /// <summary>Cota absoluta superior (pies internos).</summary>
        public double ZMax { get; set; }

        /// <summary>Verdadero si el muro tiene una abertura (hueco) o un canto que no es
        /// recto.</summary>
        public bool HasOpeningsOrIrregularProfile { get; set; }

        /// <summary>Largo del muro (pies internos).</summary>
        public double Length => UMax - UMin;
        /// <summary>Altura entre ZMin y ZMax (pies internos).</summary>
        public double Height => ZMax - ZMin;

        /// <summary>Devuelve un punto de la cara exterior:
        /// <c>u</c> a lo largo del eje, <c>v</c> desplazamiento hacia el interior, <c>z</c> altura.</summary>
        public XYZ Point(double u, double v, double z)
        {
            // The height of the origin, axis and normal is dropped, so z is always absolute. A
            // non-horizontal Direction or Normal would still shift X and Y.
            XYZ p = Origin + Direction * u + Normal * v;
            // Example: with Origin (0,0,5), Direction (1,0,0), Normal (0,1,0), Point(2, 0.5, 10)
            // returns (2, 0.5, 10).
            return new XYZ(p.X, p.Y, z);
        }
    }
}
