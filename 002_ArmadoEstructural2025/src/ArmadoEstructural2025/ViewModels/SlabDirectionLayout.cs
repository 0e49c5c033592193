/*
 * Holds the layout figures for one bar direction of a mat, for display next to that direction.
 * Every property can be read publicly but set only from inside this assembly, so the view reads
 * values that other code in the assembly fills in.
 */
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>Lección por dirección del emparrillado, para mostrarla al lado de cada dirección.</summary>
    public sealed class SlabDirectionLayout
    {
        /// <summary>
        /// Nullable, so a layout can exist without an associated mat.
        /// </summary>
        public FootingMat? Mat { get; internal set; }

        public FootingBarDirection Direction { get; internal set; }

        public bool Fits { get; internal set; }

        public double DiameterMm { get; internal set; }

        public double ElevationMm { get; internal set; }

        public double LegMm { get; internal set; }

        public double LapMm { get; internal set; }

        public double SpacingMm { get; internal set; }

        public double FirstPositionMm { get; internal set; }

        public int PositionCount { get; internal set; }

        public int PositionsWithBars { get; internal set; }

        public int SetCount { get; internal set; }

        public int PieceCount { get; internal set; }

        public int SplicedBars { get; internal set; }

        public int MaxPiecesPerBar { get; internal set; }

        public int DiscardedSpans { get; internal set; }

        public double TotalLengthMm { get; internal set; }
    }
}
