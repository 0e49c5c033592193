/*
 * Renders the account icon as a square bitmap of the requested pixel size. The shapes are drawn on
 * a 32-unit grid that a scale transform maps onto the output.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Licenciamiento
{
    // Icono de la cuenta (usuario con licencia), dibujado a mano para no depender de ningún fichero del plugin:
    // silueta de la cabeza y los hombros en azul y una llave en ámbar, sobre una caja cuadrada transparente.
    internal static class IconoCuenta
    {
        public static BitmapSource Crear(int tamano)
        {
            Brush azul = new SolidColorBrush(Color.FromRgb(37, 99, 235));
            Brush ambar = new SolidColorBrush(Color.FromRgb(217, 142, 4));
            DrawingVisual dibujo = new DrawingVisual();
            using (DrawingContext contexto = dibujo.RenderOpen())
            {
                // For tamano 16 the factor is 0.5, so the head centre (11.5, 9.5) lands at pixel
                // (5.75, 4.75).
                contexto.PushTransform(new ScaleTransform(tamano / 32.0, tamano / 32.0));
                contexto.DrawEllipse(azul, null, new Point(11.5, 9.5), 5.5, 5.5);
                PathGeometry hombros = new PathGeometry();
                PathFigure figura = new PathFigure { StartPoint = new Point(1.0, 29.0), IsClosed = true, IsFilled = true };
                // Arc from (1, 29) to (22, 29); closing the figure adds the flat base of the
                // shoulders.
                figura.Segments.Add(new ArcSegment(new Point(22.0, 29.0), new Size(10.5, 11.0), 0.0, false, SweepDirection.Clockwise, true));
                hombros.Figures.Add(figura);
                hombros.Freeze();
                contexto.DrawGeometry(azul, null, hombros);
                Pen trazo = new Pen(ambar, 2.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                contexto.DrawEllipse(null, trazo, new Point(26.5, 15.5), 3.6, 3.6);
                // The shaft starts at 19.3, just below the ring, whose bottom is at 15.5 + 3.6 =
                // 19.1.
                contexto.DrawLine(trazo, new Point(26.5, 19.3), new Point(26.5, 30));
                contexto.DrawLine(trazo, new Point(26.5, 26.5), new Point(30, 26.5));
                contexto.DrawLine(trazo, new Point(26.5, 29.5), new Point(29.5, 29.5));
                contexto.Pop();
            }
            // At 96 DPI one unit is one pixel, so the bitmap is exactly tamano pixels wide.
            RenderTargetBitmap mapa = new RenderTargetBitmap(tamano, tamano, 96, 96, PixelFormats.Pbgra32);
            mapa.Render(dibujo);
            mapa.Freeze();
            return mapa;
        }
    }
}
