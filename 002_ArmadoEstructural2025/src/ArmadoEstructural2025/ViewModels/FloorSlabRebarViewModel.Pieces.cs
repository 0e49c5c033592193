/*
 * Builds the reinforcement along one sampled line of a floor slab. Supports crossing the line are
 * collected and merged, top support bars are sized from the clear spans next to them, and bottom
 * bars either stay straight or bend up over supports in alternating profiles. Bars longer than the
 * maximum length are split at lapped splices, preferring support centres for bottom bars and
 * mid-span points for top bars. Elevations, legs and hooks come from cover, thickness and both
 * mats' diameters, and span analysis over evenly spaced lines picks the main direction. Extensions
 * and bend reaches are reported to the FloorLayerLayout passed in and rounded up to 50 mm or 50.8
 * mm steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels;

public partial class FloorSlabRebarViewModel : ObservableObject
{
    /// <summary>Apoyos que cruzan la línea de muestreo, ordenados y fusionados (mm a lo largo de la barra).</summary>
    private static List<SupportInterval> SupportIntervals(SlabOutline outline, bool alongX, double position)
    {
        // The result is along the bar's own axis (X when alongX) and is empty when the outline or
        // its support list is null.
        var found = new List<SupportInterval>();
        if (outline?.Supports == null)
            return found;

        foreach (SlabSupport support in outline.Supports)
        {
            if (!(alongX ? support.SupportsBarsAlongX : support.SupportsBarsAlongY))
                continue;
            double crossMin = alongX ? support.MinY : support.MinX;
            double crossMax = alongX ? support.MaxY : support.MaxX;
            // A support counts only when it carries bars in this direction and its cross-direction
            // extent contains position, with 0.5 mm of tolerance on each side.
            if (position < crossMin - 0.5 || position > crossMax + 0.5)
                continue;
            found.Add(alongX
                ? new SupportInterval(support.MinX, support.MaxX)
                : new SupportInterval(support.MinY, support.MaxY));
        }

        // Sorting by start allows a single merge pass: an interval joins the previous one when it
        // overlaps it or starts within 1 mm of its end, so [0,300] and [300.8,600] become [0,600].
        found.Sort((p, q) => p.A.CompareTo(q.A));

        var merged = new List<SupportInterval>();
        foreach (SupportInterval interval in found)
        {
            if (merged.Count > 0 && interval.A <= merged[merged.Count - 1].B + 1.0)
            {
                SupportInterval last = merged[merged.Count - 1];
                merged[merged.Count - 1] = new SupportInterval(last.A, Math.Max(last.B, interval.B));
                continue;
            }
            merged.Add(interval);
        }
        return merged;
    }

    /// <summary>
    /// Pulls a bar start back into a support lying just before the raw slab start. The start is
    /// left alone at an opening, or when it already sits more than r + 1 mm inside rawStart.
    /// Otherwise a support that begins more than 1 mm before rawStart and reaches within 10 mm of
    /// it moves the start to r past that support's near face. Example: rawStart 1000, s 1040, r 40
    /// and support [700,995] give s = 740.
    /// </summary>
    private static double AnchorStart(double s, bool onOpening, double rawStart, List<SupportInterval> supports, double r)
    {
        if (onOpening || s > rawStart + r + 1.0)
            return s;
        foreach (SupportInterval support in supports)
        {
            if (support.A < rawStart - 1.0 && support.B >= rawStart - 10.0)
                s = Math.Min(s, support.A + r);
        }
        return s;
    }

    /// <summary>
    /// Mirrors AnchorStart for the end: a support ending more than 1 mm after rawEnd and starting
    /// within 10 mm of it moves the end out to r short of that support's far face, keeping the
    /// larger value.
    /// </summary>
    private static double AnchorEnd(double e, bool onOpening, double rawEnd, List<SupportInterval> supports, double r)
    {
        if (onOpening || e < rawEnd - r - 1.0)
            return e;
        foreach (SupportInterval support in supports)
        {
            if (support.B > rawEnd + 1.0 && support.A <= rawEnd + 10.0)
                e = Math.Max(e, support.B - r);
        }
        return e;
    }

    /// <summary>Puntos de empalme preferentes: centro de apoyo (malla inferior) o centro de tramo (superior).</summary>
    private static List<double> SplicePoints(List<SupportInterval> supports, bool bottom)
    {
        // Bottom mats get each support centre, and top mats get the midpoint of each clear gap
        // between consecutive supports. Supports [0,300] and [5000,5300] give 150 and 5150 for
        // bottom bars and 2650 for top bars.
        var points = new List<double>();
        if (supports == null)
            return points;

        if (bottom)
        {
            points.AddRange(supports.Select(s => (s.A + s.B) / 2.0));
        }
        else
        {
            for (int i = 0; i + 1 < supports.Count; i++)
                points.Add((supports[i].B + supports[i + 1].A) / 2.0);
        }
        return points;
    }

    /// <summary>
    /// An overhang past an end support counts as a cantilever above this length, the larger of 300
    /// mm and twice the thickness; h = 200 gives 400.
    /// </summary>
    private static double CantileverThreshold(double h)
    {
        return Math.Max(300.0, 2.0 * h);
    }

    /// <summary>
    /// Builds one top bar per support, reaching into the neighbouring spans, then clips it to [s,
    /// e]. Interior supports extend both ways by the interior factor times the larger adjacent
    /// clear span. End supports extend only inward with the exterior factor, or over a cantilever
    /// by the larger of the interior extension and the rounded overhang, and run outward to the
    /// piece end. A lone support keeps infinite reach, so its bar covers all of [s, e] and records
    /// no extension.
    /// </summary>
    private List<Baston> SupportTopIntervals(double s, double e, List<SupportInterval> supports, double rawStart, double rawEnd, double h, double interiorFactor, double exteriorFactor, double minSpan, FloorLayerLayout layout)
    {
        double cantilever = CantileverThreshold(h);
        var bars = new List<Baston>();
        int count = supports.Count;

        for (int i = 0; i < count; i++)
        {
            double supportStart = supports[i].A;
            double supportEnd = supports[i].B;
            bool hasPrevious = i > 0;
            bool hasNext = i < count - 1;
            double previousSpan = hasPrevious ? Math.Max(0.0, supportStart - supports[i - 1].B) : 0.0;
            double nextSpan = hasNext ? Math.Max(0.0, supports[i + 1].A - supportEnd) : 0.0;
            // Overhangs are measured only for the outermost supports, against the raw slab edges
            // rather than the clipped s and e.
            double overhangStart = hasPrevious ? 0.0 : Math.Max(0.0, supportStart - rawStart);
            double overhangEnd = hasNext ? 0.0 : Math.Max(0.0, rawEnd - supportEnd);
            double reachStart = double.NegativeInfinity;
            double reachEnd = double.PositiveInfinity;

            if (hasPrevious && hasNext)
            {
                double extension = Extension(interiorFactor, Math.Max(previousSpan, nextSpan), layout.DevelopmentMm);
                reachStart = supportStart - extension;
                reachEnd = supportEnd + extension;
                layout.RecordExtension(extension, false);
            }
            else if (hasPrevious)
            {
                // Example: h = 200 gives a 400 mm threshold, so a 1000 mm overhang past the last
                // support is a cantilever and the extension is at least RoundUp(1000) = 1000.
                bool isCantilever = overhangEnd > cantilever;
                double extension = isCantilever
                    ? Math.Max(Extension(interiorFactor, previousSpan, layout.DevelopmentMm), RoundUp(overhangEnd))
                    : Extension(exteriorFactor, previousSpan, layout.DevelopmentMm);
                reachStart = supportStart - extension;
                // The flag passed to RecordExtension is true only for a non-cantilever end
                // support; interior supports pass false.
                layout.RecordExtension(extension, !isCantilever);
            }
            else if (hasNext)
            {
                bool isCantilever = overhangStart > cantilever;
                double extension = isCantilever
                    ? Math.Max(Extension(interiorFactor, nextSpan, layout.DevelopmentMm), RoundUp(overhangStart))
                    : Extension(exteriorFactor, nextSpan, layout.DevelopmentMm);
                reachEnd = supportEnd + extension;
                layout.RecordExtension(extension, !isCantilever);
            }

            double barStart = Math.Max(reachStart, s);
            double barEnd = Math.Min(reachEnd, e);
            // Bars shorter than minSpan are dropped, and a dropped bar is counted only when it has
            // positive length and minSpan is positive.
            if (barEnd - barStart < minSpan)
            {
                if (barEnd > barStart && minSpan > 0.0)
                    layout.DiscardedSpans++;
            }
            else
            {
                // AtStart and AtEnd mark bars whose reach covers the piece end within 1 mm, which
                // decides in SupportPieces whether that end gets its leg.
                bars.Add(new Baston
                {
                    Start = barStart,
                    End = barEnd,
                    AtStart = reachStart <= s + 1.0,
                    AtEnd = reachEnd >= e - 1.0
                });
            }
        }

        // MergeIntervals relies on this ordering by start.
        bars.Sort((p, q) => p.Start.CompareTo(q.Start));
        return bars;
    }

    /// <summary>
    /// Joins ordered bars whose gap to the last kept bar is below gap, overlaps included. The kept
    /// bar grows only when the new one ends later, and it then takes that bar's AtEnd. With gap
    /// 600, [0,1500] and [1900,3000] become [0,3000].
    /// </summary>
    private static List<Baston> MergeIntervals(List<Baston> bars, double gap)
    {
        var merged = new List<Baston>();
        foreach (Baston bar in bars)
        {
            if (merged.Count > 0 && bar.Start - merged[merged.Count - 1].End < gap)
            {
                Baston last = merged[merged.Count - 1];
                if (bar.End >= last.End)
                {
                    last.End = bar.End;
                    last.AtEnd = bar.AtEnd;
                }
                merged[merged.Count - 1] = last;
            }
            else
            {
                merged.Add(bar);
            }
        }
        return merged;
    }

    private List<FloorPiece> SupportPieces(double s, double e, double startLeg, double endLeg, List<SupportInterval> supports, double rawStart, double rawEnd, double db, double h, double minSpan, FloorLayerLayout layout)
    {
        // Top bars closer than the larger of 300 mm and one lap length are fused into one
        // continuous bar before splitting.
        List<Baston> bars = MergeIntervals(
            SupportTopIntervals(s, e, supports, rawStart, rawEnd, h, InteriorFactor, ExteriorFactor, minSpan, layout),
            Math.Max(300.0, layout.LapMm));
        layout.SupportBarCount += bars.Count;

        // With PreferredSplices, top bars are spliced near mid-span, between supports.
        List<double>? preferred = PreferredSplices ? SplicePoints(supports, false) : null;
        var pieces = new List<FloorPiece>();
        for (int i = 0; i < bars.Count; i++)
        {
            Baston bar = bars[i];
            // Legs are added only at the ends that reached the piece ends.
            pieces.AddRange(SplitPreferred(bar.Start, bar.End, bar.AtStart ? startLeg : 0.0, bar.AtEnd ? endLeg : 0.0,
                MaxBarLength, layout.LapMm, preferred, i, bars.Count));
        }
        return pieces;
    }

    /// <summary>
    /// Builds bottom bars span by span between consecutive support centres, alternating by parity.
    /// Parity 0 starts at the top over the left support and bends down; any other parity runs along
    /// the bottom and bends up over the right support. When the bend does not fit, a straight
    /// bottom bar is used. Each result is clipped to the extended piece ends, split to the maximum
    /// length and tagged with its span index.
    /// </summary>
    private List<FloorPiece> BentUpPieces(double s, double e, bool startOnOpening, bool endOnOpening, double bottomStartLeg, double bottomEndLeg, List<SupportInterval> supports, double rawStart, double rawEnd, double db, double h, double zBottom, double zTop, int parity, double rSide, double extStart, double extEnd, FloorLayerLayout layout)
    {
        double rise = zTop - zBottom;
        // run is the horizontal length of the sloped segment, rise / tan(angle): a rise of 100
        // gives 100 at 45° and about 173 at 30°.
        double run = rise / Math.Tan(BendAngle.Degrees * Math.PI / 180.0);
        double minStraight = Math.Max(100.0, 4.0 * db);
        double minLength = Math.Max(MinSpanMm, 10.0 * db);
        List<double>? preferred = PreferredSplices ? SplicePoints(supports, true) : null;

        // A new list keeps the caller's list unchanged. With a single support and EdgesAsSupports,
        // zero-width supports are added at raw slab edges that lie more than 1 mm from it.
        var sup = new List<SupportInterval>(supports);
        if (sup.Count == 1 && EdgesAsSupports)
        {
            if (sup[0].A > rawStart + 1.0)
                sup.Insert(0, new SupportInterval(rawStart, rawStart));
            if (sup[sup.Count - 1].B < rawEnd - 1.0)
                sup.Add(new SupportInterval(rawEnd, rawEnd));
        }
        // With fewer than two supports there is no span to bend over, so a straight bar is
        // returned.
        if (sup.Count < 2)
            return SplitPreferred(s, e, bottomStartLeg, bottomEndLeg, MaxBarLength, layout.LapMm, preferred, 0, 1);

        int n = sup.Count;
        double[] centers = sup.Select(x => (x.A + x.B) / 2.0).ToArray();
        double cantilever = CantileverThreshold(h);
        bool cantLeft = sup[0].A - rawStart > cantilever;
        bool cantRight = rawEnd - sup[n - 1].B > cantilever;
        // Away from an opening and a cantilever, a positive extStart lets the first bar run back
        // to extStart before the first support centre, possibly past s into the neighbouring
        // piece.
        double extendedStart = extStart > 0.0 && !startOnOpening && !cantLeft ? Math.Min(s, centers[0] - extStart) : s;
        double extendedEnd = extEnd > 0.0 && !endOnOpening && !cantRight ? Math.Max(e, centers[n - 1] + extEnd) : e;
        double topLeg = BentUpTopLeg(zTop, db);
        double bottomHook = BentUpBottomHook(zBottom, db, h);
        bool openingLegs = CutAtOpenings && OpeningLegs;

        // Gives the distance from a support centre to the end of its bend on one side, based on
        // that side's centre-to-centre span. The interior factor applies when the support also has
        // a neighbour on the other side, and the cantilever factor when reaching inward from an
        // end support with a cantilever overhang. Example: span 5000 and factor 0.25 give 1250;
        // with half width 150, development 400 and run 100 the minimum is 650, so 1250 stays and
        // 1000 is recorded past the face.
        double Reach(int index, bool right)
        {
            double span = right ? centers[index + 1] - centers[index] : centers[index] - centers[index - 1];
            bool interior = right ? index > 0 : index < n - 1;
            bool cantileverSide = right ? index == 0 && cantLeft : index == n - 1 && cantRight;
            double factor = interior ? BendInteriorFactor : cantileverSide ? BendCantileverFactor : BendFactor;
            double halfWidth = (sup[index].B - sup[index].A) / 2.0;
            double reach = factor * span;
            if (UseDevelopmentMin)
                reach = Math.Max(reach, halfWidth + layout.DevelopmentMm + run);
            reach = RoundUp(reach);
            layout.RecordBend(reach);
            layout.RecordExtension(reach - halfWidth - run, !interior && !cantileverSide);
            return reach;
        }

        // Ends at an opening get no leg unless both CutAtOpenings and OpeningLegs are set;
        // otherwise an end at the top gets the top leg and an end at the bottom gets the hook.
        double EndLeg(double z, bool onOpening)
        {
            if (onOpening && !openingLegs)
                return 0.0;
            return z > zBottom + 1.0 ? topLeg : bottomHook;
        }

        var pieces = new List<FloorPiece>();
        for (int m = 0; m + 1 < n; m++)
        {
            // Spans lying wholly outside [s, e], with 1 mm of tolerance, produce nothing.
            if (centers[m + 1] < s - 1.0 || centers[m] > e + 1.0)
                continue;

            // The piece reaches at least the next support's centre, or that support's far face
            // less rSide when that is further, but never past e; pieceStart mirrors this at
            // support m.
            double pieceEnd = Math.Min(e, Math.Max(centers[m + 1], sup[m + 1].B - rSide));
            double pieceStart = Math.Max(s, Math.Min(centers[m], sup[m].A + rSide));
            List<SlabPoint>? profile = null;

            if (parity == 0)
            {
                // The first span starts at extendedStart, and later spans start at the left reach
                // of support m, inside the previous span.
                double barStart = m > 0 ? centers[m] - Reach(m, false) : extendedStart;
                double bendEnd = centers[m] + Reach(m, true);
                double bendStart = bendEnd - run;
                // The profile needs more than 1 mm of top run before the bend and more than
                // minStraight of bottom run after it.
                if (bendStart > barStart + 1.0 && pieceEnd > bendEnd + minStraight)
                {
                    profile = new List<SlabPoint>
                    {
                        new SlabPoint(barStart, zTop),
                        new SlabPoint(bendStart, zTop),
                        new SlabPoint(bendEnd, zBottom),
                        new SlabPoint(pieceEnd, zBottom)
                    };
                }
            }
            else
            {
                // The last span ends at extendedEnd; otherwise the top run continues past support
                // m+1 by that support's right reach.
                double barEnd = m + 1 < n - 1 ? centers[m + 1] + Reach(m + 1, true) : extendedEnd;
                double bendStart = centers[m + 1] - Reach(m + 1, false);
                double bendEnd = bendStart + run;
                if (barEnd > bendEnd + 1.0 && bendStart > pieceStart + minStraight)
                {
                    profile = new List<SlabPoint>
                    {
                        new SlabPoint(pieceStart, zBottom),
                        new SlabPoint(bendStart, zBottom),
                        new SlabPoint(bendEnd, zTop),
                        new SlabPoint(barEnd, zTop)
                    };
                }
            }

            // The fallback is a straight bottom bar, kept only when it is at least minLength long.
            // Its ends get the bottom hook unless they sit at an opening without legs.
            if (profile == null)
            {
                if (pieceEnd - pieceStart >= minLength)
                {
                    pieces.AddRange(SplitPreferred(pieceStart, pieceEnd,
                        EndLeg(zBottom, pieceStart <= s + 0.5 && startOnOpening),
                        EndLeg(zBottom, pieceEnd >= e - 0.5 && endOnOpening),
                        MaxBarLength, layout.LapMm, preferred, m, n - 1));
                }
                continue;
            }

            // Clipping trims any part of the profile before extendedStart or after extendedEnd
            // while keeping the allowed extension.
            double clipStart = Math.Max(extendedStart, profile[0].X);
            double clipEnd = Math.Min(extendedEnd, profile[profile.Count - 1].X);
            if (clipEnd - clipStart < minLength)
                continue;

            // Counts bars whose clipped ends reach more than 0.5 mm past s or e into the
            // neighbouring piece.
            if (clipStart < s - 0.5 || clipEnd > e + 0.5)
                layout.NeighbourExtensionEnds++;

            List<SlabPoint> clipped = ClipProfile(profile, clipStart, clipEnd);
            // The leg type follows the interpolated elevation at each clipped end, so any end more
            // than 1 mm above zBottom takes the top leg.
            double startLeg = EndLeg(clipped[0].Y, clipStart <= s + 0.5 && startOnOpening);
            double endLeg = EndLeg(clipped[clipped.Count - 1].Y, clipEnd >= e - 0.5 && endOnOpening);
            foreach (FloorPiece piece in SplitProfile(clipped, startLeg, endLeg, MaxBarLength, layout.LapMm, preferred))
            {
                FloorPiece grouped = piece;
                // All split pieces of one span share Group m out of n - 1 spans.
                grouped.Group = m;
                grouped.GroupTotal = n - 1;
                pieces.Add(grouped);
            }
        }
        return pieces;
    }

    /// <summary>
    /// Gives the room for an upward hook, from the bar axis at zBottom to the underside of both top
    /// layers less half a bar. Example: h 200, TopCover 25, top diameters 12 and 12, db 12 and
    /// zBottom 31 give 114. A hook shorter than one diameter becomes 0.
    /// </summary>
    private double BentUpBottomHook(double zBottom, double db, double h)
    {
        double hook = h - TopCover - TopLayerDiameter(FootingBarDirection.AlongX) - TopLayerDiameter(FootingBarDirection.AlongY) - db / 2.0 - zBottom;
        return hook >= db ? hook : 0.0;
    }

    /// <summary>
    /// Splits a polyline bar into lapped pieces whose developed length, including sloped segments
    /// and end legs, stays within maxLength plus 0.5 mm; legs stay only on the outermost pieces.
    /// When no sequence of splices fits, or splitting is off because lap &lt;= 0 or maxLength - lap
    /// &lt; 100, one piece covering the whole profile is returned.
    /// </summary>
    private static List<FloorPiece> SplitProfile(List<SlabPoint> profile, double startLeg, double endLeg, double maxLength, double lap, IList<double>? preferred)
    {
        double start = profile[0].X;
        double end = profile[profile.Count - 1].X;

        FloorPiece Make(double a, double b, double legA, double legB)
        {
            List<SlabPoint> part = ClipProfile(profile, a, b);
            return new FloorPiece { Start = a, End = b, StartLeg = legA, EndLeg = legB, Profile = part };
        }

        double Developed(double a, double b)
        {
            return PolylineLength(ClipProfile(profile, a, b));
        }

        var pieces = new List<FloorPiece>();
        if (Developed(start, end) + startLeg + endLeg > maxLength + 0.5 && maxLength - lap >= 100.0 && lap > 0.0)
        {
            double cur = start;
            double curLeg = startLeg;

            // A splice at p makes the two pieces overlap over [p - lap/2, p + lap/2]. It must
            // leave more than one lap after cur and before end, and the piece ending at p + lap/2
            // must fit.
            bool Feasible(double p)
            {
                return p - lap / 2.0 > cur + lap
                    && p + lap / 2.0 < end - lap
                    && Developed(cur, p + lap / 2.0) + curLeg <= maxLength + 0.5;
            }

            bool done = false;
            for (int guard = 0; guard < 1000; guard++)
            {
                if (Developed(cur, end) + curLeg + endLeg <= maxLength + 0.5)
                {
                    pieces.Add(Make(cur, end, curLeg, endLeg));
                    done = true;
                    break;
                }

                double splice = double.NaN;
                // The furthest feasible preferred point wins, so each piece is as long as it can
                // be.
                foreach (double candidate in preferred ?? Array.Empty<double>())
                {
                    if (Feasible(candidate) && (double.IsNaN(splice) || candidate > splice))
                        splice = candidate;
                }

                if (double.IsNaN(splice))
                {
                    // Otherwise candidates step back by 50 mm from cur + maxLength. Example: a
                    // straight bar from 0 to 15000 with maxLength 12000 and lap 600 fails the
                    // length check from 12000 to 11750. 11700 gives a piece from 0 to 12000, and
                    // the rest starts at 11400 and is 3600 long, so it fits.
                    for (double candidate = cur + maxLength; candidate > cur + 1.5 * lap; candidate -= 50.0)
                    {
                        if (Feasible(candidate))
                        {
                            splice = candidate;
                            break;
                        }
                    }
                }

                if (double.IsNaN(splice))
                    break;

                pieces.Add(Make(cur, splice + lap / 2.0, curLeg, 0.0));
                cur = splice - lap / 2.0;
                curLeg = 0.0;
            }

            // A partial split is dropped, so the fallback below returns one unsplit piece.
            if (!done)
                pieces.Clear();
        }

        if (pieces.Count == 0)
            pieces.Add(Make(start, end, startLeg, endLeg));

        // Index and Total number the pieces of this bar in order along it.
        for (int i = 0; i < pieces.Count; i++)
        {
            FloorPiece piece = pieces[i];
            piece.Index = i;
            piece.Total = pieces.Count;
            pieces[i] = piece;
        }
        return pieces;
    }

    /// <summary>
    /// Returns the profile between a and b: both ends at interpolated elevations, plus the original
    /// vertices lying more than 0.5 mm inside, so a vertex at a or b is not repeated.
    /// </summary>
    private static List<SlabPoint> ClipProfile(List<SlabPoint> profile, double a, double b)
    {
        var clipped = new List<SlabPoint> { new SlabPoint(a, ProfileZ(profile, a)) };
        foreach (SlabPoint point in profile)
        {
            if (point.X > a + 0.5 && point.X < b - 0.5)
                clipped.Add(point);
        }
        clipped.Add(new SlabPoint(b, ProfileZ(profile, b)));
        return clipped;
    }

    /// <summary>
    /// Interpolates elevation linearly at u. Points outside the profile take the nearest end's
    /// elevation, and a zero-length segment such as a vertical step yields its second point's
    /// elevation.
    /// </summary>
    private static double ProfileZ(List<SlabPoint> profile, double u)
    {
        if (u <= profile[0].X)
            return profile[0].Y;
        for (int i = 0; i + 1 < profile.Count; i++)
        {
            SlabPoint p0 = profile[i];
            SlabPoint p1 = profile[i + 1];
            if (u <= p1.X)
            {
                double t = p1.X - p0.X > 1e-9 ? (u - p0.X) / (p1.X - p0.X) : 1.0;
                return p0.Y + t * (p1.Y - p0.Y);
            }
        }
        return profile[profile.Count - 1].Y;
    }

    /// <summary>
    /// Example: factor 0.3 and clear span 4200 give 1260. With UseDevelopmentMin and a development
    /// of 500 it stays 1260 and then rounds up to 1300. Negative results clamp to 0.
    /// </summary>
    private double Extension(double factor, double clearSpan, double development)
    {
        double extension = factor * clearSpan;
        if (UseDevelopmentMin)
            extension = Math.Max(extension, development);
        return RoundUp(Math.Max(extension, 0.0));
    }

    /// <summary>
    /// Rounds up in 50 mm steps, or 50.8 mm when the unit is inches; the 1e-6 keeps exact multiples
    /// in place, so 1250 stays 1250 and 1260 becomes 1300.
    /// </summary>
    private double RoundUp(double mm)
    {
        double step = ReferenceEquals(SelectedUnit, LengthUnitOption.Inches) ? 50.8 : 50.0;
        return Math.Ceiling(mm / step - 1e-6) * step;
    }

    /// <summary>
    /// Collects clear spans and cantilever overhangs along SampleLines lines set at the midpoints
    /// of equal strips across the slab; bounds 0 to 6000 with 4 lines sample at 750, 2250, 3750 and
    /// 5250. Spans from every line and inside segment accumulate, so one span can be listed once
    /// per line.
    /// </summary>
    private static FloorSpanInfo AnalyzeSpans(SlabOutline outline, bool alongX)
    {
        var info = new FloorSpanInfo();
        // Returns empty info when there are no supports or when the cleaned boundary has fewer
        // than three points.
        if (outline == null || outline.Supports.Count == 0 || SlabScan.CleanRing(outline.Boundary).Count < 3)
            return info;

        SlabScan.Bounds(outline, out double minX, out double minY, out double maxX, out double maxY);
        double low = alongX ? minY : minX;
        double high = alongX ? maxY : maxX;
        double cantilever = CantileverThreshold(outline.ThicknessMm);
        List<SlabScan.Edge> edges = SlabScan.BuildEdges(outline, alongX, false);

        for (int k = 0; k < SampleLines; k++)
        {
            double position = low + (high - low) * (k + 0.5) / SampleLines;
            List<SupportInterval> supports = SupportIntervals(outline, alongX, position);
            if (supports.Count == 0)
                continue;

            foreach (SlabScan.Span raw in SlabScan.InsideIntervals(edges, position))
            {
                // Only supports touching this inside segment, within 10 mm, define its spans.
                List<SupportInterval> inside = supports
                    .Where(c => c.B >= raw.Start - 10.0 && c.A <= raw.End + 10.0)
                    .ToList();
                if (inside.Count == 0)
                    continue;

                SupportInterval first = inside[0];
                SupportInterval last = inside[inside.Count - 1];
                double startOverhang = first.A - raw.Start;
                double endOverhang = raw.End - last.B;
                // Overhangs past the threshold are listed as cantilevers, with the
                // centre-to-centre length measured from the slab edge to the end support's centre.
                bool cantStart = startOverhang > cantilever;
                bool cantEnd = endOverhang > cantilever;

                if (cantStart)
                {
                    info.Spans.Add(new FloorSpan
                    {
                        Clear = startOverhang,
                        CenterToCenter = startOverhang + (first.B - first.A) / 2.0,
                        IsCantilever = true
                    });
                }
                if (cantEnd)
                {
                    info.Spans.Add(new FloorSpan
                    {
                        Clear = endOverhang,
                        CenterToCenter = endOverhang + (last.B - last.A) / 2.0,
                        IsCantilever = true
                    });
                }

                // Touching or overlapping neighbours give no span, and a span is continuous at an
                // end when another span or a cantilever lies beyond it.
                for (int v = 0; v + 1 < inside.Count; v++)
                {
                    double clear = inside[v + 1].A - inside[v].B;
                    if (clear <= 0.0)
                        continue;
                    info.Spans.Add(new FloorSpan
                    {
                        Clear = clear,
                        CenterToCenter = (inside[v + 1].A + inside[v + 1].B) / 2.0 - (inside[v].A + inside[v].B) / 2.0,
                        StartContinuous = v > 0 || cantStart,
                        EndContinuous = v + 2 < inside.Count || cantEnd
                    });
                }
            }
        }
        return info;
    }

    /// <summary>
    /// Picks the main direction. If only one direction's analysis has supports, that direction
    /// wins; with supports both ways, the one with the smaller maximum clear span wins, ties going
    /// to X. With none, the shorter bounding-box side wins, ties also going to X. text receives the
    /// explanation shown to the user.
    /// </summary>
    private FootingBarDirection DetectPrimary(SlabOutline outline, out string text)
    {
        FloorSpanInfo spansX = AnalyzeSpans(outline, true);
        FloorSpanInfo spansY = AnalyzeSpans(outline, false);
        string subject = IsOneWay ? "las barras principales" : "la dirección corta";

        if (spansX.HasSupports && !spansY.HasSupports)
        {
            text = "Detectado: los apoyos son paralelos a Y, así que " + subject + " corren en X (de apoyo a apoyo).";
            return FootingBarDirection.AlongX;
        }
        if (spansY.HasSupports && !spansX.HasSupports)
        {
            text = "Detectado: los apoyos son paralelos a X, así que " + subject + " corren en Y (de apoyo a apoyo).";
            return FootingBarDirection.AlongY;
        }
        if (spansX.HasSupports && spansY.HasSupports)
        {
            bool xShorter = spansX.MaxClearSpan <= spansY.MaxClearSpan;
            text = $"Detectado: hay apoyos en ambas direcciones; {subject} corren en {(xShorter ? "X" : "Y")}, la de menor " +
                   $"luz libre (ℓn = {FormatLengthWithUnit(Math.Min(spansX.MaxClearSpan, spansY.MaxClearSpan))}).";
            return xShorter ? FootingBarDirection.AlongX : FootingBarDirection.AlongY;
        }

        SlabScan.Bounds(outline, out double minX, out double minY, out double maxX, out double maxY);
        bool xIsShort = maxX - minX <= maxY - minY;
        text = $"Sin apoyos detectados: {subject} corren a lo largo de la dimensión más corta de la losa ({(xIsShort ? "X" : "Y")}).";
        return xIsShort ? FootingBarDirection.AlongX : FootingBarDirection.AlongY;
    }

    /// <summary>
    /// Gives the bar axis height above the slab bottom: the outer layer sits on the cover and the
    /// inner one rests on it. In the top mat, the outer diameter comes from TopLayerDiameter, so
    /// bent-up bottom bars in that layer push inner bars down. Example: h 200, TopCover 25 and db
    /// 12 give 169 for the outer top layer and 157 for an inner layer under 12 mm bars.
    /// </summary>
    private double Elevation(FloorMatConfig mat, FloorBarConfig config, double h)
    {
        double db = config.Diameter;
        // Which layer is outer is decided by reference identity with mat.OuterConfig.
        bool isOuter = ReferenceEquals(mat.OuterConfig, config);
        FloorBarConfig outer = mat.OuterConfig;
        double outerDiameter = mat.Mat == FootingMat.Bottom ? outer.Diameter : TopLayerDiameter(outer.Direction);

        if (mat.Mat != FootingMat.Bottom)
            return isOuter ? h - TopCover - db / 2.0 : h - TopCover - outerDiameter - db / 2.0;

        return isOuter ? BottomCover + db / 2.0 : BottomCover + outerDiameter + db / 2.0;
    }

    /// <summary>Diámetro que ocupa la capa superior en una dirección (incluye barras dobladas de la malla inferior).</summary>
    private double TopLayerDiameter(FootingBarDirection direction)
    {
        FloorBarConfig top = TopMat.Get(direction);
        FloorBarConfig bottom = BottomMat.Get(direction);
        double diameter = top.IsPlaced ? top.Diameter : 0.0;
        // A bent-up bottom bar also occupies the top layer, so the larger of the two diameters
        // counts.
        if (!bottom.IsBentUp)
            return diameter;
        return Math.Max(diameter, bottom.Diameter);
    }

    /// <summary>
    /// Gives the axis height of a bent-up bar's top run: in the outer top position when the top
    /// mat's outer layer runs the same way, otherwise just below that layer.
    /// </summary>
    private double BentUpTopElevation(FloorBarConfig bottom, double h)
    {
        bool sameDirection = TopMat.OuterConfig.Direction == bottom.Direction;
        double outerDiameter = TopLayerDiameter(TopMat.OuterConfig.Direction);
        return h - TopCover - (sameDirection ? 0.0 : outerDiameter) - bottom.Diameter / 2.0;
    }

    /// <summary>
    /// Gives the downward leg at a top end of a bent-up bar, from zTop to half a bar above both
    /// bottom layers; a leg shorter than one diameter gives 0.
    /// </summary>
    private double BentUpTopLeg(double zTop, double db)
    {
        double bottomLayers = BottomCover + BottomMat.Primary.Diameter + BottomMat.Secondary.Diameter;
        double leg = zTop - bottomLayers - db / 2.0;
        return leg >= db ? leg : 0.0;
    }

    /// <summary>
    /// Bottom bars may rise to half a bar below both top layers, and top bars may drop to half a
    /// bar above both bottom layers. A manual leg more than 0.5 mm longer than that is capped, and
    /// anything under one diameter becomes 0. When notes are given, they receive a message for each
    /// adjustment.
    /// </summary>
    private double LegLength(FloorMatConfig mat, FloorBarConfig config, double h, string? name, List<string>? notes)
    {
        if (!config.HasLegs)
            return 0.0;

        double db = config.Diameter;
        double z = Elevation(mat, config, h);
        double available;
        if (mat.Mat == FootingMat.Bottom)
        {
            available = h - TopCover - TopLayerDiameter(FootingBarDirection.AlongX) - TopLayerDiameter(FootingBarDirection.AlongY) - db / 2.0 - z;
        }
        else
        {
            double bottomLayers = BottomCover + BottomMat.Primary.Diameter + BottomMat.Secondary.Diameter;
            available = z - bottomLayers - db / 2.0;
        }

        double leg = available;
        if (config.IsManualLeg)
        {
            leg = config.ManualLeg;
            if (leg > available + 0.5)
            {
                notes?.Add($"{name}: la pata manual ({FormatLengthWithUnit(config.ManualLeg)}) no cabe en el espesor; " +
                           $"se limitó a {FormatLengthWithUnit(Math.Max(0.0, available))}.");
                leg = available;
            }
        }

        if (leg < db)
        {
            notes?.Add(name + ": no hay espacio para la pata; la barra queda recta.");
            leg = 0.0;
        }
        return leg;
    }

    /// <summary>
    /// Returns the diameter of the bottom bars in the same direction only for the top mat, and only
    /// when both those bars and these end in legs; otherwise it returns 0. LegLength is called
    /// without notes, so no messages are added.
    /// </summary>
    private double EdgeNest(FloorMatConfig mat, FloorBarConfig config, double h)
    {
        if (mat.Mat != FootingMat.Top)
            return 0.0;

        FloorBarConfig bottom = BottomMat.Get(config.Direction);
        if (LegLength(mat, config, h, null, null) > 0.0 && LegLength(BottomMat, bottom, h, null, null) > 0.0)
            return bottom.Diameter;
        return 0.0;
    }

    /// <summary>
    /// Gives the clear spacing for bars of this diameter: the smallest positive spacing among
    /// placed configurations with a diameter within 0.01, or 200 when none match, minus the
    /// diameter. db 12 with spacings 150 and 200 gives 138.
    /// </summary>
    private double ClearSpacingFor(double db)
    {
        return PlacedConfigs
            .Where(c => Math.Abs(c.Diameter - db) < 0.01 && c.Spacing > 0.0)
            .Select(c => c.Spacing)
            .DefaultIfEmpty(200.0)
            .Min() - db;
    }

    /// <summary>
    /// Gives the tension development length using the smallest of the three covers, or 0 when the
    /// diameter, concrete strength or steel yield is not positive.
    /// </summary>
    internal double DevelopmentFor(double db, FootingMat mat)
    {
        if (db <= 0.0 || ConcreteStrength <= 0.0 || SteelYield <= 0.0)
            return 0.0;

        bool inches = ReferenceEquals(SelectedUnit, LengthUnitOption.Inches);
        double cover = Math.Min(Math.Min(BottomCover, TopCover), SideCover);
        double development = DevelopmentLengthCalculator.Compute(BarEndMode.AciTension, db, ConcreteStrength, SteelYield, cover, ClearSpacingFor(db), 0.0, inches).Length;
        // Top-mat bars with more than 300 mm of slab below them take a 1.3 factor, rounded up,
        // measured from Thickness.
        if (mat == FootingMat.Top && Thickness - TopCover - db > 300.0)
            development = RoundUp(1.3 * development);
        return development;
    }
}
