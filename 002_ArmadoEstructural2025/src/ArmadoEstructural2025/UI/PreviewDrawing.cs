/*
 * Builds the shapes of a preview on a WPF Canvas. GeometryBatch gathers many lines, polylines and
 * dots into one frozen StreamGeometry, which AddPath then wraps in a single Path. The other
 * helpers each add one shape or text element, always with hit testing turned off so mouse input
 * passes through. OffsetRing computes a mitred copy of a ring a set distance away, and the
 * dimension helpers combine lines and text into measured annotations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.UI
{
    internal static class PreviewDrawing
    {
        /// <summary>
        /// Collects figures through one open context. Add every figure first, then call Finish,
        /// which closes the context.
        /// </summary>
        internal sealed class GeometryBatch
        {
            private readonly StreamGeometry _geometry;
            private readonly StreamGeometryContext _context;

            /// <summary>
            /// Stays true until a figure is added, so Finish can return null for an empty batch.
            /// </summary>
            public bool IsEmpty { get; private set; } = true;

            public GeometryBatch(FillRule fillRule = FillRule.Nonzero)
            {
                _geometry = new StreamGeometry { FillRule = fillRule };
                _context = _geometry.Open();
            }

            public void Line(Point a, Point b)
            {
                // The figure is unfilled and open, so a segment adds stroke only.
                _context.BeginFigure(a, false, false);
                _context.LineTo(b, true, false);
                IsEmpty = false;
            }

            public void Polyline(IList<Point> points, bool closed, bool filled)
            {
                // One point cannot form a segment, so lists of 0 or 1 points add nothing and leave
                // IsEmpty unchanged.
                if (points.Count < 2) return;
                _context.BeginFigure(points[0], filled, closed);
                // Skip(1) is needed because the first point is already the figure's start.
                _context.PolyLineTo(points.Skip(1).ToList(), true, true);
                IsEmpty = false;
            }

            public void Dot(Point center, double diameter)
            {
                // Two clockwise half-circle arcs, from the left edge to the right edge and back,
                // make a filled circle. For diameter 4 at (10,10) the figure runs from (8,10) to
                // (12,10) and back.
                double radius = diameter / 2.0;
                _context.BeginFigure(new Point(center.X - radius, center.Y), true, true);
                _context.ArcTo(new Point(center.X + radius, center.Y), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
                _context.ArcTo(new Point(center.X - radius, center.Y), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
                IsEmpty = false;
            }

            public Geometry Finish()
            {
                // The context must be closed before the geometry holds its figures. Freezing
                // afterwards makes it read-only so it can be shared. An empty batch returns null,
                // which AddPath skips.
                _context.Close();
                if (IsEmpty) return null;
                _geometry.Freeze();
                return _geometry;
            }
        }

        /// <summary>
        /// Returns one offset vertex per vertex of the cleaned ring. The result is empty when fewer
        /// than 3 points remain or the distance is not positive.
        /// </summary>
        internal static List<SlabPoint> OffsetRing(IList<SlabPoint> ring, double distance, bool isOpening)
        {
            List<SlabPoint> pts = SlabScan.CleanRing(ring);
            var result = new List<SlabPoint>();
            int n = pts.Count;
            if (n < 3 || distance <= 0) return result;

            // The sign of the area tells which side of each edge the left normal points to.
            // Multiplying by sign offsets every ring to the same side whatever its winding, and
            // offsets openings to the opposite side.
            double baseSign = SlabScan.SignedArea(pts) > 0 ? 1.0 : -1.0;
            double sign = baseSign * (isOpening ? -1.0 : 1.0);

            for (int i = 0; i < n; i++)
            {
                SlabPoint prev = pts[(i - 1 + n) % n];
                SlabPoint cur = pts[i];
                SlabPoint next = pts[(i + 1) % n];

                // A zero-length edge gives a zero normal, so the vertex moves by the other edge's
                // normal alone (dot = 1).
                LeftNormal(prev, cur, out double n1x, out double n1y);
                LeftNormal(cur, next, out double n2x, out double n2y);
                n1x *= sign; n1y *= sign; n2x *= sign; n2y *= sign;

                // Miter offset along the bisector of the two edge normals.
                double dot = 1.0 + (n1x * n2x + n1y * n2y);
                // dot is 1 + cos of the angle between the normals. Dividing the summed normals by
                // it makes the projection on each normal equal distance. On a straight run n1 =
                // n2, dot = 2 and the offset is n·distance. At a right angle dot = 1 and the
                // offset is √2·distance along the diagonal.
                double bx = n1x + n2x, by = n1y + n2y;
                double ox, oy;
                // Below 0.25 the normals are more than about 139° apart, and the true miter length
                // grows without bound.
                if (dot < 0.25)
                {
                    // Near-reversal: clamp the miter length so spikes stay local.
                    double len = Math.Sqrt(bx * bx + by * by);
                    // Exactly opposite normals sum to zero and give no bisector, so the first
                    // edge's normal is used instead.
                    if (len < 1e-9) { bx = n1x; by = n1y; len = 1.0; }
                    ox = bx / len * 2.0 * distance;
                    oy = by / len * 2.0 * distance;
                }
                else
                {
                    ox = bx / dot * distance;
                    oy = by / dot * distance;
                }

                result.Add(new SlabPoint(cur.X + ox, cur.Y + oy));
            }
            return result;
        }

        internal static void LeftNormal(SlabPoint a, SlabPoint b, out double nx, out double ny)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Coincident points give a zero normal instead of a division by zero.
            if (len < 1e-9) { nx = ny = 0; return; }
            // (-dy, dx) turns the edge direction a quarter turn. For example, an edge along +X
            // gives (0, 1).
            nx = -dy / len;
            ny = dx / len;
        }

        internal static void AddPath(Canvas canvas, Geometry geometry, Brush fill, Brush stroke, double thickness, bool dashed = false, DoubleCollection dashArray = null)
        {
            if (geometry == null) return;
            var path = new Path { Data = geometry, Fill = fill, Stroke = stroke, StrokeThickness = thickness,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false };
            // An explicit dash array takes precedence over the dashed flag, which uses a 5-on
            // 3-off pattern.
            if (dashArray != null) path.StrokeDashArray = dashArray;
            else if (dashed) path.StrokeDashArray = new DoubleCollection { 5, 3 };
            canvas.Children.Add(path);
        }

        internal static void DrawHorizontalDimension(Canvas canvas, double xa, double xb, double y, string text, Brush brush)
        {
            // A span under one unit, or with reversed ends, draws nothing. Otherwise the line gets
            // 10-unit end ticks and centred text just below it.
            if (xb - xa < 1) return;
            AddLine(canvas, new Point(xa, y), new Point(xb, y), brush, 1);
            AddLine(canvas, new Point(xa, y - 5), new Point(xa, y + 5), brush, 1);
            AddLine(canvas, new Point(xb, y - 5), new Point(xb, y + 5), brush, 1);
            DrawText(canvas, text, (xa + xb) / 2, y + 2, brush, 11, centerX: true);
        }

        internal static void DrawVerticalDimension(Canvas canvas, double x, double ya, double yb, string text, Brush brush)
        {
            if (yb - ya < 1) return;
            AddLine(canvas, new Point(x, ya), new Point(x, yb), brush, 1);
            AddLine(canvas, new Point(x - 5, ya), new Point(x + 5, ya), brush, 1);
            AddLine(canvas, new Point(x - 5, yb), new Point(x + 5, yb), brush, 1);
            // The text is drawn at the origin first so it can be measured. After the -90° turn
            // about its top-left corner it runs upward from its anchor, so its unrotated width
            // becomes its height.
            TextBlock tb = DrawText(canvas, text, 0, 0, brush, 11);
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            tb.RenderTransformOrigin = new Point(0, 0);
            tb.RenderTransform = new RotateTransform(-90);
            Canvas.SetLeft(tb, x + 4);
            // Adding half that width centres the text on the span. For ya 100, yb 200 and width 40
            // the anchor is at 170 and the text covers 130 to 170.
            Canvas.SetTop(tb, (ya + yb) / 2 + tb.DesiredSize.Width / 2);
        }

        internal static Brush MakeBrush(byte r, byte g, byte b)
        {
            // A frozen brush cannot be changed, so one instance can be shared by many shapes.
            var br = new SolidColorBrush(Color.FromRgb(r, g, b));
            br.Freeze();
            return br;
        }

        internal static Brush MakeBrush(byte a, byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            br.Freeze();
            return br;
        }

        internal static void AddRect(Canvas canvas, Rect rect, Brush fill, Brush stroke, double thickness, bool dashed = false)
        {
            // Zero or negative sizes are skipped. Rectangle takes its size from Width and Height
            // and its position from Canvas.Left/Top.
            if (rect.Width <= 0 || rect.Height <= 0) return;
            var r = new Rectangle
            {
                Width = rect.Width, Height = rect.Height,
                Fill = fill, Stroke = stroke, StrokeThickness = thickness, IsHitTestVisible = false
            };
            if (dashed) r.StrokeDashArray = new DoubleCollection { 4, 3 };
            Canvas.SetLeft(r, rect.X);
            Canvas.SetTop(r, rect.Y);
            canvas.Children.Add(r);
        }

        internal static void AddPolyline(Canvas canvas, IEnumerable<Point> points, Brush stroke, double thickness)
        {
            var pl = new Polyline
            {
                Points = new PointCollection(points),
                Stroke = stroke, StrokeThickness = thickness,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            canvas.Children.Add(pl);
        }

        internal static void AddLine(Canvas canvas, Point a, Point b, Brush stroke, double thickness)
        {
            var ln = new Line
            {
                X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
                Stroke = stroke, StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false
            };
            canvas.Children.Add(ln);
        }

        internal static TextBlock DrawText(Canvas canvas, string text, double x, double y, Brush foreground, double size,
            FontWeight? weight = null, bool centerX = false, double maxWidth = double.PositiveInfinity)
        {
            var tb = new TextBlock
            {
                Text = text, Foreground = foreground, FontSize = size,
                FontWeight = weight ?? FontWeights.Normal, MaxWidth = maxWidth,
                TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false
            };
            // Measuring with unlimited space gives the natural width, capped by MaxWidth. Shifting
            // left by half of it centres the text on x.
            if (centerX)
            {
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                x -= tb.DesiredSize.Width / 2;
            }
            Canvas.SetLeft(tb, x);
            Canvas.SetTop(tb, y);
            canvas.Children.Add(tb);
            // The element is returned so callers can reposition or transform it, as the vertical
            // dimension does.
            return tb;
        }
    }
}
