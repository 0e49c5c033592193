using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitRebarColumns2025.UI;

/// <summary>Vector ribbon icons, drawn live with WPF DrawingVisual and rendered
/// to a frozen bitmap of the requested size.</summary>
public static class RibbonIcons
{
    /// <summary>Horizontal-beam cross-section: a concrete rectangle with a stirrup,
    /// three bottom bars and two top bars.</summary>
    public static BitmapSource Beam(int size)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // All shapes are placed on a 32 × 32 unit grid; this scale maps it to the requested
            // size, e.g. size 16 gives 0.5 and a bar at x=16 lands on pixel 8.
            dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));

            var concrete = new SolidColorBrush(Color.FromRgb(217, 221, 226));     // #D9DDE2
            var concretePen = new Pen(new SolidColorBrush(Color.FromRgb(85, 91, 102)), 1.5); // #555B66
            var stirrup = new Pen(new SolidColorBrush(Color.FromRgb(31, 95, 181)), 2.0);     // #1F5FB5
            var bar = new SolidColorBrush(Color.FromRgb(200, 50, 43));            // #C8322B

            // Concrete section
            dc.DrawRectangle(concrete, concretePen, new Rect(3, 6, 26, 20));
            // Stirrup (closed rectangle)
            dc.DrawRoundedRectangle(null, stirrup, new Rect(7, 10, 18, 12), 1.5, 1.5);
            // Bottom rebar row (left + middle + right)
            foreach (var x in new[] { 10.5, 16, 21.5 }) dc.DrawEllipse(bar, null, new Point(x, 19.5), 2.2, 2.2);
            // Top rebar row (left + right only)
            foreach (var x in new[] { 10.5, 21.5 }) dc.DrawEllipse(bar, null, new Point(x, 12.5), 2.2, 2.2);

            // Pops the scale pushed above; every push must be matched before the context closes.
            dc.Pop();
        }
        return Render(dv, size);
    }

    /// <summary>Square-column cross-section: concrete square with a stirrup and
    /// eight rebar bars around the perimeter.</summary>
    public static BitmapSource Column(int size)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));

            var concrete = new SolidColorBrush(Color.FromRgb(217, 221, 226));
            var concretePen = new Pen(new SolidColorBrush(Color.FromRgb(85, 91, 102)), 1.5);
            var stirrup = new Pen(new SolidColorBrush(Color.FromRgb(31, 95, 181)), 2.0);
            var bar = new SolidColorBrush(Color.FromRgb(200, 50, 43));

            // Rectangles are drawn in order, so later shapes paint over earlier ones; the concrete
            // goes first and sits behind the stirrup and bars.
            dc.DrawRectangle(concrete, concretePen, new Rect(5, 5, 22, 22));
            dc.DrawRoundedRectangle(null, stirrup, new Rect(8.5, 8.5, 15, 15), 1.5, 1.5);
            // 3x3 grid of bars, skipping the center
            foreach (var x in new[] { 11.0, 16.0, 21.0 })
                foreach (var y in new[] { 11.0, 16.0, 21.0 })
                    if (!(Math.Abs(x - 16) < 0.01 && Math.Abs(y - 16) < 0.01))
                        dc.DrawEllipse(bar, null, new Point(x, y), 2.0, 2.0);

            dc.Pop();
        }
        return Render(dv, size);
    }

    /// <summary>Footing elevation: a square pedestal above a wide slab with a
    /// U-shaped bent rebar bar inside the slab and a ground line below.</summary>
    public static BitmapSource Footing(int size)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));

            var concrete = new SolidColorBrush(Color.FromRgb(217, 221, 226));
            var concretePen = new Pen(new SolidColorBrush(Color.FromRgb(85, 91, 102)), 1.5);
            var ground = new Pen(new SolidColorBrush(Color.FromRgb(139, 107, 67)), 2.0);
            var bent = new Pen(new SolidColorBrush(Color.FromRgb(200, 50, 43)), 2.2)
            { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

            // Concrete: square pedestal + wide slab
            dc.DrawRectangle(concrete, concretePen, new Rect(12, 3, 8, 11));   // square
            // The slab starts at y=14, exactly where the pedestal ends, so its outline is drawn
            // over the pedestal's bottom edge.
            dc.DrawRectangle(concrete, concretePen, new Rect(3, 14, 26, 11));  // slab
            // U-shaped rebar bar opening upward, from (6.5, 17.5) to (25.5, 17.5).
            var geom = new StreamGeometry();
            using (var ctx = geom.Open())
            {
                // Open and unfilled, so the U is stroked as three segments with no closing line
                // across the top and no fill.
                ctx.BeginFigure(new Point(6.5, 17.5), false, false);
                ctx.LineTo(new Point(6.5, 22.0), true, true);   // left leg down
                ctx.LineTo(new Point(25.5, 22.0), true, true);  // bottom run
                ctx.LineTo(new Point(25.5, 17.5), true, true);  // right leg up
            }
            // The geometry is frozen before drawing because it never changes after this point.
            geom.Freeze();
            // Drawn after the slab so the bar sits on top of the concrete fill.
            dc.DrawGeometry(null, bent, geom);
            // Ground line
            dc.DrawLine(ground, new Point(1, 28), new Point(31, 28));

            dc.Pop();
        }
        return Render(dv, size);
    }

    /// <summary>Block-wall face: four staggered masonry courses with a vertical
    /// line at x=16.</summary>
    public static BitmapSource BlockWall(int size)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));

            var block = new SolidColorBrush(Color.FromRgb(201, 205, 211));         // #C9CDD3
            var blockPen = new Pen(new SolidColorBrush(Color.FromRgb(85, 91, 102)), 1.2);
            var dim = new Pen(new SolidColorBrush(Color.FromRgb(200, 50, 43)), 2.4) // #C8322B
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

            const int rows = 4;
            for (int r = 0; r < rows; r++)
            {
                // Courses start at 4, 10, 16 and 22, so the fourth ends at 28 and the wall spans
                // 4–28.
                var y = 4 + r * 6;
                // Even rows are the full courses, so the bottom and top courses are offset from
                // their neighbours.
                if (r % 2 == 0) // full course: two blocks meeting at x=16
                {
                    dc.DrawRectangle(block, blockPen, new Rect(3, y, 13, 6));
                    dc.DrawRectangle(block, blockPen, new Rect(16, y, 13, 6));
                }
                else            // offset course: half, full, half
                {
                    // The half, full and half blocks (6.5 + 13 + 6.5 = 26) span the same 3–29
                    // width as the two full blocks, so both course types line up at the edges.
                    dc.DrawRectangle(block, blockPen, new Rect(3, y, 6.5, 6));
                    dc.DrawRectangle(block, blockPen, new Rect(9.5, y, 13, 6));
                    dc.DrawRectangle(block, blockPen, new Rect(22.5, y, 6.5, 6));
                }
            }
            // vertical line through the wall
            dc.DrawLine(dim, new Point(16, 1.5), new Point(16, 30.5));

            dc.Pop();
        }
        return Render(dv, size);
    }

    private static BitmapSource Render(DrawingVisual visual, int size)
    {
        // At 96 DPI one drawing unit maps to one pixel, so the 32-unit grid scaled by size/32
        // fills exactly size × size pixels. RenderTargetBitmap works in Pbgra32, so this format is
        // the one it takes.
        var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        // Freezing makes the bitmap immutable and usable from threads other than the one that
        // rendered it.
        rtb.Freeze();
        return rtb;
    }
}
