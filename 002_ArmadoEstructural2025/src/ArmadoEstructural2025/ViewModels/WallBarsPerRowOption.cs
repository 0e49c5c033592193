/*
 * Fixed list of choices for bars per vertical row, each pairing a count with a display name. The
 * private constructor limits instances to those in All.
 */
using System.Collections.Generic;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>Barras por fila de la armadura vertical (1 centrada o una junto a cada cara).</summary>
    public sealed class WallBarsPerRowOption
    {
        private WallBarsPerRowOption(int count, string name)
        {
            Count = count;
            Name = name;
        }

        public int Count { get; }

        public string Name { get; }

        public static WallBarsPerRowOption Get(int count)
        {
            // Unknown counts fall back to the first option, so Get(3) returns the one-bar entry
            // instead of null.
            return System.Linq.Enumerable.FirstOrDefault(All, o => o.Count == count) ?? All[0];
        }

        public override string ToString() => Name;

        public static IReadOnlyList<WallBarsPerRowOption> All { get; } = new[]
        {
            new WallBarsPerRowOption(1, "1 barra (centrada)"),
            new WallBarsPerRowOption(2, "2 barras (una junto a cada cara)"),
        };
    }
}
