/*
 * Wraps each WallHorizontalPlacement value with a key and a display label for the view. Instances
 * exist only in All because the constructor is private, and Get finds the entry for a given
 * placement.
 */
using System.Collections.Generic;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>Opción del <see cref="WallHorizontalPlacement"/> para la vista.</summary>
    public sealed class WallHorizontalPlacementOption
    {
        private WallHorizontalPlacementOption(string key, string name, WallHorizontalPlacement placement)
        {
            Key = key;
            Name = name;
            Placement = placement;
        }

        /// <summary>
        /// A short identifier kept apart from the display Name.
        /// </summary>
        public string Key { get; }

        public string Name { get; }

        public WallHorizontalPlacement Placement { get; }

        public static WallHorizontalPlacementOption Get(WallHorizontalPlacement placement)
        {
            // Throws InvalidOperationException if a placement value has no entry in All, so any
            // new enum member needs a matching entry there.
            return System.Linq.Enumerable.First(All, o => o.Placement == placement);
        }

        public override string ToString() => Name;

        public static IReadOnlyList<WallHorizontalPlacementOption> All { get; } = new[]
        {
            new WallHorizontalPlacementOption("joint", "En junta de mortero (escalerilla)", WallHorizontalPlacement.Joint),
            new WallHorizontalPlacementOption("ublock", "En bloque U inyectado", WallHorizontalPlacement.BondBeam),
        };
    }
}
