using System;
using System.Collections.Generic;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>
    /// Geometría 2D de la losa proyectada sobre su propio plano (u = la línea donde van las
    /// barras, v = a través de ellas). Cada arista viene de un segmento del contorno o de una
    /// perforación y guarda de cuál de los dos viene.
    /// </summary>
    internal static class SlabScan
    {
        /// <summary>
        /// Tolerancia que se descuenta del despeje de cada arista.
        /// </summary>
        private const double ClearanceTolerance = 0.5;

        /// <summary>
        /// An empty or null outline yields all four bounds as zero, not the MaxValue/MinValue
        /// seeds, so callers never see inverted infinite bounds.
        /// </summary>
        public static void Bounds(
            SlabOutline outline,
            out double minX, out double minY, out double maxX, out double maxY)
        {
            // Seeds are inverted so the first point always replaces them.
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;

            if (outline == null || outline.Boundary.Count == 0)
            {
                minX = minY = maxX = maxY = 0;
                return;
            }

            foreach (var point in outline.Boundary)
            {
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }
        }

        /// <summary>Área con signo del anillo (fórmula del trapecio).</summary>
        public static double SignedArea(IList<SlabPoint> ring)
        {
            // Shoelace sum; counter-clockwise rings give a positive area. Example: square
            // (0,0),(10,0),(10,10),(0,10) sums 200, area 100.
            double area = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                var p1 = ring[i];
                // The modulo closes the ring back to the first point, so the input need not repeat
                // it.
                var p2 = ring[(i + 1) % ring.Count];
                area += p1.X * p2.Y - p2.X * p1.Y;
            }

            return area / 2;
        }

        /// <summary>
        /// Área neta: la del contorno menos la de las perforaciones.
        /// </summary>
        public static double NetAreaMm2(SlabOutline outline)
        {
            if (outline == null)
            {
                return 0;
            }

            // Absolute values make the result independent of ring orientation; openings are
            // subtracted whatever their winding.
            double area = Math.Abs(SignedArea(CleanRing(outline.Boundary)));
            foreach (var opening in outline.Openings)
            {
                area -= Math.Abs(SignedArea(CleanRing(opening)));
            }

            // Clamped at zero so openings larger than or overlapping the outline never give a
            // negative area.
            return Math.Max(0.0, area);
        }

        public static List<SlabPoint> CleanRing(IList<SlabPoint>? ring)
        {
            var clean = new List<SlabPoint>();
            if (ring == null)
            {
                return clean;
            }

            foreach (var point in ring)
            {
                // Drops consecutive points closer than 0.01 on both axes, which would otherwise
                // create zero-length edges.
                if (clean.Count > 0 && Near(clean[clean.Count - 1], point))
                {
                    continue;
                }

                clean.Add(point);
            }

            // Removes a closing point equal to the first, because callers close the ring
            // themselves with modulo.
            while (clean.Count > 1 && Near(clean[0], clean[clean.Count - 1]))
            {
                clean.RemoveAt(clean.Count - 1);
            }

            return clean;
        }

        private static bool Near(SlabPoint a, SlabPoint b)
        {
            return Math.Abs(a.X - b.X) < 0.01 && Math.Abs(a.Y - b.Y) < 0.01;
        }

        /// <summary>
        /// Aristas del contorno y de las perforaciones proyectadas sobre el plano del armado.
        /// </summary>
        public static List<Edge> BuildEdges(SlabOutline outline, bool alongX, bool includeOpenings)
        {
            var edges = new List<Edge>();
            // With alongX false, u and v are swapped so the same scan code handles bars along Y.
            AddRing(edges, outline.Boundary, alongX, isOpening: false);
            if (includeOpenings)
            {
                foreach (var opening in outline.Openings)
                {
                    AddRing(edges, opening, alongX, isOpening: true);
                }
            }

            return edges;
        }

        private static void AddRing(List<Edge> edges, IList<SlabPoint> ring, bool alongX, bool isOpening)
        {
            var clean = CleanRing(ring);
            // Fewer than three distinct points cannot enclose area, so the ring adds no edges.
            if (clean.Count < 3)
            {
                return;
            }

            for (int i = 0; i < clean.Count; i++)
            {
                var p1 = clean[i];
                var p2 = clean[(i + 1) % clean.Count];
                edges.Add(alongX
                    ? new Edge(p1.X, p1.Y, p2.X, p2.Y, isOpening)
                    : new Edge(p1.Y, p1.X, p2.Y, p2.X, isOpening));
            }
        }

        /// <summary>Tramos <b>sin</b> descontar perforaciones ni despejes: el punto de partida.</summary>
        public static List<Span> InsideIntervals(List<Edge> edges, double v)
        {
            var crossings = new List<double>();
            foreach (var edge in edges)
            {
                // Half-open test: a vertex exactly on v counts for only one of its two edges, so a
                // line through a vertex is not counted twice. Horizontal edges are always skipped,
                // so the division below never divides by zero.
                if ((edge.V1 > v) == (edge.V2 > v))
                {
                    continue;
                }

                crossings.Add(edge.U1 + (v - edge.V1) * (edge.U2 - edge.U1) / (edge.V2 - edge.V1));
            }

            crossings.Sort();

            var spans = new List<Span>();
            // Sorted crossings pair up as enter/exit; an odd trailing crossing is ignored.
            // Openings inside the outline split spans the same way.
            for (int i = 0; i + 1 < crossings.Count; i += 2)
            {
                // Spans of 1e-6 or less, such as a touch at a corner, are dropped.
                if (crossings[i + 1] - crossings[i] > 1e-6)
                {
                    spans.Add(new Span { Start = crossings[i], End = crossings[i + 1] });
                }
            }

            return spans;
        }

        /// <summary>
        /// Tramos útiles de la línea <paramref name="v"/>: dentro del contorno, fuera del área a
        /// menos de <paramref name="openingClearance"/> de cada arista de perforación y, con
        /// <paramref name="sideClearance"/> &gt; 0, fuera del área a menos de ese despeje de cada
        /// borde del contorno. Cada tramo conserva el despeje que lo marcó en cada borde:
        /// <see cref="Span.StartOnOpening"/> y <see cref="Span.EndOnOpening"/> dicen si fue una
        /// perforación (<b>false</b> = el borde).
        /// </summary>
        public static List<Span> Spans(
            List<Edge> edges, double v, double sideClearance, double openingClearance)
        {
            var spans = InsideIntervals(edges, v);
            if (spans.Count == 0)
            {
                return spans;
            }

            foreach (var edge in edges)
            {
                // Tolerance is subtracted so a clearance of 0.5 or less is ignored; e.g.
                // openingClearance 40 trims 39.5 around each opening edge.
                double d = (edge.IsOpening ? openingClearance : sideClearance) - ClearanceTolerance;
                if (d <= 0)
                {
                    continue;
                }

                // Quick reject: the line is farther than d in v from the whole edge.
                if (v < edge.VMin - d || v > edge.VMax + d)
                {
                    continue;
                }

                double clearLo, clearHi;
                if (!ClearanceInterval(edge, v, d, out clearLo, out clearHi))
                {
                    continue;
                }

                // Each edge cuts the current spans into a new list; a span may split in two, hence
                // the extra slot.
                var result = new List<Span>(spans.Count + 1);
                foreach (var span in spans)
                {
                    if (clearHi <= span.Start || clearLo >= span.End)
                    {
                        result.Add(span);
                        continue;
                    }

                    if (clearLo > span.Start)
                    {
                        // Left piece keeps its original start flag; its end now comes from this
                        // edge's clearance.
                        result.Add(new Span
                        {
                            Start = span.Start, End = clearLo,
                            StartOnOpening = span.StartOnOpening, EndOnOpening = edge.IsOpening
                        });
                    }

                    if (clearHi < span.End)
                    {
                        result.Add(new Span
                        {
                            Start = clearHi, End = span.End,
                            StartOnOpening = edge.IsOpening, EndOnOpening = span.EndOnOpening
                        });
                    }
                }

                spans = result;
                if (spans.Count == 0)
                {
                    break;
                }
            }

            // Cuts from separate edges can append pieces out of order, so the list is re-sorted by
            // start.
            spans.Sort((a, b) => a.Start.CompareTo(b.Start));
            return spans;
        }

        /// <summary>
        /// Intervalo donde la línea <paramref name="v"/> cae a menos de <paramref name="r"/> de esa
        /// arista (a ella misma, no a su recta). Devuelve <b>false</b> si no la toca.
        /// </summary>
        private static bool ClearanceInterval(Edge e, double v, double r, out double lo, out double hi)
        {
            lo = double.MaxValue;
            hi = double.MinValue;
            // Disks around both endpoints cover the rounded ends of the clearance zone.
            AddDisk(e.U1, e.V1, v, r, ref lo, ref hi);
            AddDisk(e.U2, e.V2, v, r, ref lo, ref hi);

            double du = e.U2 - e.U1;
            double dv = e.V2 - e.V1;
            // Degenerate edges of length 1e-6 or less rely only on the endpoint disks.
            double L2 = du * du + dv * dv;
            if (L2 > 1e-12)
            {
                double L = Math.Sqrt(L2);
                double tLo = double.MinValue;
                double tHi = double.MaxValue;

                if (Math.Abs(du) < 1e-12)
                {
                    // Arista perpendicular a la línea: la proyección debe caer dentro de la arista.
                    double tt = (v - e.V1) * dv / L2;
                    if (tt < 0 || tt > 1)
                    {
                        tLo = double.MaxValue;
                    }
                }
                else
                {
                    // Limits u to where the perpendicular foot of the point falls between the
                    // endpoints, so only the segment counts, not its full line.
                    double tSeg1 = e.U1 - (v - e.V1) * dv / du;
                    double tSeg2 = e.U1 + (L2 - (v - e.V1) * dv) / du;
                    tLo = Math.Max(tLo, Math.Min(tSeg1, tSeg2));
                    tHi = Math.Min(tHi, Math.Max(tSeg1, tSeg2));
                }

                double num = du * (v - e.V1);
                // Perpendicular distance below r means |du·(v−V1) − dv·(u−U1)| < r·L; the bounds
                // below solve this for u.
                double extra = r * L;
                if (Math.Abs(dv) < 1e-12)
                {
                    // Edge parallel to the line: either the whole strip is within r or nothing is.
                    if (Math.Abs(num) >= extra)
                    {
                        tLo = double.MaxValue;
                    }
                }
                else
                {
                    double tLate1 = e.U1 + (num - extra) / dv;
                    double tLate2 = e.U1 + (num + extra) / dv;
                    tLo = Math.Max(tLo, Math.Min(tLate1, tLate2));
                    tHi = Math.Min(tHi, Math.Max(tLate1, tLate2));
                }

                // Empty band (tHi ≤ tLo) leaves only the endpoint disks.
                if (tHi > tLo)
                {
                    lo = Math.Min(lo, tLo);
                    hi = Math.Max(hi, tHi);
                }
            }

            // False when neither disks nor band reach the line; lo/hi stay at their inverted
            // seeds.
            return hi > lo;
        }

        private static void AddDisk(double pu, double pv, double v, double r, ref double lo, ref double hi)
        {
            double dv = v - pv;
            if (Math.Abs(dv) >= r)
            {
                return;
            }

            // Half-chord of the disk at this v; e.g. r 5 at dv 3 gives 4.
            double r2 = Math.Sqrt(r * r - dv * dv);
            lo = Math.Min(lo, pu - r2);
            hi = Math.Max(hi, pu + r2);
        }

        internal readonly struct Edge
        {
            public Edge(double u1, double v1, double u2, double v2, bool isOpening)
            {
                U1 = u1;
                V1 = v1;
                U2 = u2;
                V2 = v2;
                VMin = Math.Min(v1, v2);
                VMax = Math.Max(v1, v2);
                IsOpening = isOpening;
            }

            public double U1 { get; }

            public double V1 { get; }

            public double U2 { get; }

            public double V2 { get; }

            public double VMin { get; }

            public double VMax { get; }

            /// <summary>Arista de una perforación (<b>false</b> = borde del contorno).</summary>
            public bool IsOpening { get; }
        }

        internal struct Span
        {
            public double Start;
            public double End;

            /// <summary>El despeje que marcó cada borde fue el de una perforación (<b>false</b> = el borde).</summary>
            public bool StartOnOpening;
            public bool EndOnOpening;
        }
    }
}
