/*
 * Draws each ribbon icon as vector shapes and turns it into a square bitmap, 32 pixels for large
 * icons and 16 for small. Each public method hands a drawing lambda to Render, which runs it on a
 * DrawingVisual and rasterizes the result at 96 DPI, so one drawing unit is one pixel. The lambdas
 * share the Rect, Line, Polyline and Dot helpers and five frozen static brushes. Later shapes
 * paint over earlier ones, so each icon draws its grey fills first and its bars and stirrups on
 * top.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ArmadoEstructural2025.UI
{
    internal static class RibbonIcons
    {
        /// <summary>
        /// Rectangle coordinates end in .5 so that a 1-pixel outline is centred on pixel centres
        /// and fills whole pixels instead of blurring across two. The 2-pixel bars use whole-number
        /// coordinates for the same reason: a bar at x = 12 covers pixels 11 and 12 exactly.
        /// </summary>
        public static BitmapSource ColumnLarge() => Render(32, dc =>
        {
            Rect(dc, Support, Outline, 2.5, 25.5, 27.0, 5.0);
            Rect(dc, Concrete, Outline, 9.5, 3.5, 13.0, 22.0);
            // The bars run from y 0 to 29, past the column body, which spans 3.5 to 25.5, so they
            // stick out above it and reach into the base plate.
            foreach (double x in new[] { 12.0, 20.0 })
            {
                Line(dc, Bar, 2.0, x, 0.0, x, 29.0);
            }
            // The stirrups are closer together near both ends of the column than in the middle: 2
            // units apart at each end, 5 units apart in the centre.
            foreach (double y in new[] { 5.5, 7.5, 9.5, 14.5, 19.5, 21.5, 23.5 })
            {
                Line(dc, Stirrup, 1.0, 10.0, y, 22.0, y);
            }
        });

        public static BitmapSource ColumnSmall() => Render(16, dc =>
        {
            Rect(dc, Support, Outline, 0.5, 12.5, 15.0, 3.0);
            Rect(dc, Concrete, Outline, 4.5, 1.5, 7.0, 11.0);
            foreach (double x in new[] { 6.5, 9.5 })
            {
                Line(dc, Bar, 1.0, x, 0.0, x, 15.0);
            }
            foreach (double y in new[] { 3.5, 5.5, 8.5, 10.5 })
            {
                Line(dc, Stirrup, 1.0, 5.0, y, 11.0, y);
            }
        });

        public static BitmapSource BeamLarge() => Render(32, dc =>
        {
            Rect(dc, Support, Outline, 0.5, 3.5, 4.0, 25.0);
            Rect(dc, Support, Outline, 27.5, 3.5, 4.0, 25.0);
            Rect(dc, Concrete, Outline, 4.5, 9.5, 23.0, 13.0);
            // The upper bar ends turn down and the lower bar ends turn up. Each bar ends over a
            // support block at x 2 and 30.
            Polyline(dc, Bar, 2.0, new Point(2.0, 15.0), new Point(2.0, 12.0), new Point(30.0, 12.0), new Point(30.0, 15.0));
            Polyline(dc, Bar, 2.0, new Point(2.0, 17.0), new Point(2.0, 20.0), new Point(30.0, 20.0), new Point(30.0, 17.0));
            foreach (double x in new[] { 6.5, 8.5, 10.5, 14.5, 17.5, 21.5, 23.5, 25.5 })
            {
                Line(dc, Stirrup, 1.0, x, 10.5, x, 21.5);
            }
        });

        public static BitmapSource BeamSmall() => Render(16, dc =>
        {
            Rect(dc, Support, Outline, 0.5, 2.5, 2.0, 11.0);
            Rect(dc, Support, Outline, 13.5, 2.5, 2.0, 11.0);
            Rect(dc, Concrete, Outline, 2.5, 4.5, 11.0, 7.0);
            foreach (double x in new[] { 4.5, 6.5, 8.5, 10.5, 12.5 })
            {
                Line(dc, Stirrup, 1.0, x, 5.0, x, 11.0);
            }
            Line(dc, Bar, 1.0, 1.5, 6.5, 14.5, 6.5);
            Line(dc, Bar, 1.0, 1.5, 9.5, 14.5, 9.5);
        });

        public static BitmapSource FootingLarge() => Render(32, dc =>
        {
            Rect(dc, Support, Outline, 11.5, 2.5, 9.0, 16.0);
            Rect(dc, Concrete, Outline, 1.5, 17.5, 29.0, 12.0);
            // The U-shaped bar is drawn before the dots, so the dots sit over it. Each dot's x is
            // its left edge, not its centre.
            Polyline(dc, Bar, 2.0, new Point(5.0, 20.0), new Point(5.0, 26.0), new Point(27.0, 26.0), new Point(27.0, 20.0));
            foreach (double x in new[] { 7.0, 11.0, 15.0, 19.0, 23.0 })
            {
                Dot(dc, Bar, x, 21.0, 3.0);
            }
        });

        public static BitmapSource FootingSmall() => Render(16, dc =>
        {
            Rect(dc, Support, Outline, 5.5, 1.5, 5.0, 7.0);
            Rect(dc, Concrete, Outline, 0.5, 8.5, 15.0, 7.0);
            Polyline(dc, Bar, 1.0, new Point(2.5, 10.0), new Point(2.5, 13.5), new Point(13.5, 13.5), new Point(13.5, 10.0));
            foreach (double x in new[] { 4.0, 7.0, 10.0 })
            {
                Dot(dc, Bar, x, 10.0, 2.0);
            }
        });

        public static BitmapSource SlabLarge() => Render(32, dc =>
        {
            // Each x is the left edge of a 4-unit-wide support block placed on top of the slab.
            foreach (double x in new[] { 3.5, 13.5, 23.5 })
            {
                Rect(dc, Support, Outline, x, 4.5, 4.0, 9.0);
            }
            Rect(dc, Concrete, Outline, 0.5, 13.5, 30.0, 16.0);
            Polyline(dc, Bar, 2.0, new Point(3.0, 22.0), new Point(3.0, 16.0), new Point(28.0, 16.0), new Point(28.0, 22.0));
            Polyline(dc, Bar, 2.0, new Point(6.0, 22.0), new Point(6.0, 27.0), new Point(25.0, 27.0), new Point(25.0, 22.0));
            foreach (double x in new[] { 5.0, 11.0, 17.0, 23.0 })
            {
                Dot(dc, Bar, x, 17.0, 3.0);
            }
            foreach (double x in new[] { 8.0, 14.0, 20.0 })
            {
                Dot(dc, Bar, x, 23.0, 3.0);
            }
        });

        public static BitmapSource SlabSmall() => Render(16, dc =>
        {
            Rect(dc, Support, Outline, 2.5, 1.5, 3.0, 4.0);
            Rect(dc, Support, Outline, 10.5, 1.5, 3.0, 4.0);
            Rect(dc, Concrete, Outline, 0.5, 5.5, 15.0, 10.0);
            Polyline(dc, Bar, 1.0, new Point(1.5, 11.0), new Point(1.5, 7.5), new Point(14.5, 7.5), new Point(14.5, 11.0));
            Polyline(dc, Bar, 1.0, new Point(3.5, 11.0), new Point(3.5, 13.5), new Point(12.5, 13.5), new Point(12.5, 11.0));
            foreach (double x in new[] { 4.0, 7.0, 10.0 })
            {
                Dot(dc, Bar, x, 8.0, 2.0);
            }
            foreach (double x in new[] { 5.0, 9.0 })
            {
                Dot(dc, Bar, x, 11.0, 2.0);
            }
        });

        public static BitmapSource MasonryWallLarge() => Render(32, dc =>
        {
            Rect(dc, Concrete, Outline, 1.5, 3.5, 29.0, 25.0);
            // Rows are 5 units tall, starting at y 3.5, 8.5, 13.5, 18.5 and 23.5. Row 0 gets no
            // horizontal joint because the rectangle outline already draws that edge.
            for (int row = 0; row < 5; row++)
            {
                double y = 3.5 + (row * 5.0);
                if (row > 0)
                {
                    Line(dc, Support, 1.0, 2.0, y, 30.0, y);
                }
                // Vertical joints shift by 4 units on alternate rows to stagger the bricks. For
                // example, row 0 puts them at 9.5, 17.5 and 25.5, and row 1 puts them at 5.5, 13.5
                // and 21.5.
                double[] x2 = row % 2 == 0 ? new[] { 9.5, 17.5, 25.5 } : new[] { 5.5, 13.5, 21.5 };
                foreach (double x in x2)
                {
                    Line(dc, Support, 1.0, x, y, x, y + 5.0);
                }
            }
            // The blue lines are drawn after the mortar joints so they sit over them. The orange
            // vertical bars come last and cross everything.
            Polyline(dc, Stirrup, 2.0, new Point(4.0, 10.0), new Point(4.0, 6.0), new Point(28.0, 6.0), new Point(28.0, 10.0));
            Line(dc, Stirrup, 2.0, 4.0, 18.0, 28.0, 18.0);
            foreach (double x in new[] { 7.0, 16.0, 25.0 })
            {
                Line(dc, Bar, 2.0, x, 1.0, x, 31.0);
            }
        });

        /// <summary>
        /// Draws the same pattern as the large version with its joints written out one by one: two
        /// horizontal joints and one or two vertical joints per row, offset from row to row.
        /// </summary>
        public static BitmapSource MasonryWallSmall() => Render(16, dc =>
        {
            Rect(dc, Concrete, Outline, 0.5, 2.5, 15.0, 12.0);
            Line(dc, Support, 1.0, 1.0, 6.5, 15.0, 6.5);
            Line(dc, Support, 1.0, 1.0, 10.5, 15.0, 10.5);
            Line(dc, Support, 1.0, 8.5, 3.0, 8.5, 6.5);
            Line(dc, Support, 1.0, 4.5, 6.5, 4.5, 10.5);
            Line(dc, Support, 1.0, 12.5, 6.5, 12.5, 10.5);
            Line(dc, Support, 1.0, 8.5, 10.5, 8.5, 14.0);
            Line(dc, Stirrup, 1.0, 1.5, 4.5, 14.5, 4.5);
            Line(dc, Stirrup, 1.0, 1.5, 8.5, 14.5, 8.5);
            foreach (double x in new[] { 2.5, 13.5 })
            {
                Line(dc, Bar, 1.0, x, 1.0, x, 16.0);
            }
        });

        public static BitmapSource ConcreteWallLarge() => Render(32, dc =>
        {
            Rect(dc, Concrete, Outline, 1.5, 3.5, 29.0, 25.0);
            foreach (double x in new[] { 4.0, 7.0, 25.0, 28.0 })
            {
                Line(dc, Bar, 2.0, x, 1.0, x, 31.0);
            }
            foreach (double y in new[] { 12.0, 16.0, 20.0 })
            {
                // These are vertical lines at x 12, 16 and 20, running from y 4 to 28.
                Line(dc, Bar, 2.0, y, 4.0, y, 28.0);
            }
            // The loop variable takes the values 6.5, 9.5 and so on up to 26.5, which is 7
            // iterations. These values are exact in binary floating point, so the <= test includes
            // the last one. Each pass draws one tie across the left pair of bars and one across
            // the right pair.
            for (double y = 6.5; y <= 26.5; y += 3.0)
            {
                Line(dc, Stirrup, 1.0, 2.0, y, 9.0, y);
                Line(dc, Stirrup, 1.0, 23.0, y, 30.0, y);
            }
            foreach (double y in new[] { 9.5, 15.5, 21.5 })
            {
                Line(dc, Stirrup, 1.0, 9.0, y, 23.0, y);
            }
        });

        public static BitmapSource ConcreteWallSmall() => Render(16, dc =>
        {
            Rect(dc, Concrete, Outline, 0.5, 1.5, 15.0, 13.0);
            foreach (double x in new[] { 2.5, 4.5, 11.5, 13.5 })
            {
                Line(dc, Bar, 1.0, x, 0.0, x, 16.0);
            }
            // A 2-unit line at whole-number x = 8 fills pixels 7 and 8, which makes the centre bar
            // stand out from the 1-unit bars at .5 positions.
            Line(dc, Bar, 2.0, 8.0, 2.0, 8.0, 14.0);
            // The variable takes the values 3.5, 5.5 and so on up to 13.5, which is 6 iterations.
            // Each one draws ties across the left and right bar pairs.
            for (double y = 3.5; y <= 13.5; y += 2.0)
            {
                Line(dc, Stirrup, 1.0, 1.0, y, 6.0, y);
                Line(dc, Stirrup, 1.0, 10.0, y, 15.0, y);
            }
            foreach (double y in new[] { 5.5, 10.5 })
            {
                Line(dc, Stirrup, 1.0, 6.0, y, 10.0, y);
            }
        });

        public static BitmapSource OneWaySlabLarge() => Render(32, dc =>
        {
            Rect(dc, Support, Outline, 1.5, 3.5, 5.0, 25.0);
            Rect(dc, Support, Outline, 25.5, 3.5, 5.0, 25.0);
            // The concrete is drawn after the supports, so its outline sits over their shared
            // edges. The bars drawn later span all three rectangles.
            Rect(dc, Concrete, Outline, 6.5, 3.5, 19.0, 25.0);
            foreach (double x in new[] { 11.5, 16.5, 21.5 })
            {
                Line(dc, Stirrup, 1.0, x, 4.0, x, 28.0);
            }
            foreach (double y in new[] { 8.0, 13.0, 18.0, 23.0 })
            {
                Line(dc, Bar, 2.0, 3.0, y, 29.0, y);
            }
        });

        public static BitmapSource OneWaySlabSmall() => Render(16, dc =>
        {
            Rect(dc, Support, Outline, 0.5, 1.5, 3.0, 13.0);
            Rect(dc, Support, Outline, 12.5, 1.5, 3.0, 13.0);
            Rect(dc, Concrete, Outline, 3.5, 1.5, 9.0, 13.0);
            Line(dc, Stirrup, 1.0, 8.5, 2.0, 8.5, 14.0);
            foreach (double y in new[] { 4.5, 8.5, 12.5 })
            {
                Line(dc, Bar, 1.0, 1.0, y, 15.0, y);
            }
        });

        public static BitmapSource TwoWaySlabLarge() => Render(32, dc =>
        {
            Rect(dc, Support, Outline, 1.5, 1.5, 29.0, 29.0);
            Rect(dc, Concrete, Outline, 6.5, 6.5, 19.0, 19.0);
            // Each value is used once as a horizontal line's y and once as a vertical line's x,
            // which gives a square grid.
            foreach (double value in new[] { 10.0, 16.0, 22.0 })
            {
                Line(dc, Bar, 2.0, 3.0, value, 29.0, value);
                Line(dc, Bar, 2.0, value, 3.0, value, 29.0);
            }
        });

        public static BitmapSource TwoWaySlabSmall() => Render(16, dc =>
        {
            Rect(dc, Support, Outline, 0.5, 0.5, 15.0, 15.0);
            Rect(dc, Concrete, Outline, 3.5, 3.5, 9.0, 9.0);
            foreach (double value in new[] { 5.5, 10.5 })
            {
                Line(dc, Bar, 1.0, 1.0, value, 15.0, value);
                Line(dc, Bar, 1.0, value, 1.0, value, 15.0);
            }
        });

        /// <summary>
        /// Draws a filled square with no outline. Its top-left corner is (x, y), so a dot at x = 7
        /// with size 3 covers 7 to 10.
        /// </summary>
        private static void Dot(DrawingContext dc,  Brush fill, double x, double y, double size) => dc.DrawRectangle(fill, null, new Rect(x, y, size, size));

        private static BitmapSource Render(int size, Action<DrawingContext> draw)
        {
            var visual = new DrawingVisual();
            // Closing the context commits the drawing to the visual. The visual must not be
            // rendered before this, or its content would still be empty.
            using (var dc = visual.RenderOpen()) draw(dc);
            // Pbgra32 keeps an alpha channel, so pixels the drawing does not touch stay
            // transparent.
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing makes the bitmap read-only, so it can be shared and used from threads other
            // than the one that created it.
            bitmap.Freeze();
            return bitmap;
        }

        private static void Rect(DrawingContext dc, Brush fill, Brush stroke, double x, double y, double w, double h)
            => dc.DrawRectangle(fill, Pen(stroke, 1.0), new Rect(x, y, w, h));

        private static void Line(DrawingContext dc, Brush brush, double thickness, double x1, double y1, double x2, double y2)
            => dc.DrawLine(Pen(brush, thickness), new Point(x1, y1), new Point(x2, y2));

        private static void Polyline(DrawingContext dc, Brush brush, double thickness, params Point[] points)
        {
            // Needs at least one point, because points[0] is read without a check and an empty
            // array throws. A single point gives a figure with no segments.
            var geometry = new StreamGeometry();
            using (var sgc = geometry.Open())
            {
                // The figure is neither filled nor closed, so it draws only the stroked path
                // through the points, without a line back to the start.
                sgc.BeginFigure(points[0], false, false);
                for (int i = 1; i < points.Length; i++)
                {
                    sgc.LineTo(points[i], isStroked: true, isSmoothJoin: false);
                }
            }
            geometry.Freeze();
            var pen = Pen(brush, thickness);
            // Rounded joins stop the corners of U-shaped bars from coming out as sharp mitred
            // spikes.
            pen.LineJoin = PenLineJoin.Round;
            dc.DrawGeometry(null, pen, geometry);
        }

        /// <summary>
        /// Flat caps end each stroke exactly at its endpoints, so lines do not reach past the
        /// coordinates they are given. Each call creates a new pen.
        /// </summary>
        private static Pen Pen(Brush brush, double thickness)
            => new Pen(brush, thickness)
            {
                StartLineCap = PenLineCap.Flat,
                EndLineCap = PenLineCap.Flat
            };

        /// <summary>
        /// Freezes the brush in place and returns the same instance, so a field initializer can
        /// build and freeze it in one expression.
        /// </summary>
        private static Brush Frozen(Brush brush)
        {
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Static initializers run in order before the class is first used, so the brushes exist
        /// before any icon method reads them, even though they are declared last.
        /// </summary>
        private static readonly Brush Concrete = Frozen(new SolidColorBrush(Color.FromRgb(229, 231, 235)));
        private static readonly Brush Support = Frozen(new SolidColorBrush(Color.FromRgb(156, 163, 175)));
        private static readonly Brush Outline = Frozen(new SolidColorBrush(Color.FromRgb(75, 85, 99)));
        private static readonly Brush Bar = Frozen(new SolidColorBrush(Color.FromRgb(232, 115, 12)));
        private static readonly Brush Stirrup = Frozen(new SolidColorBrush(Color.FromRgb(37, 99, 235)));
    }
}
