/*
 * Maps each WallHookMode to a key and a display label for the view. The private constructor keeps
 * All as the only set of instances, and ToString supplies the label when the option is shown as
 * text.
 */
using System.Collections.Generic;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>Opción de gancho para la vista (el valor sigue viniendo del <see cref="WallHookMode"/>).</summary>
    public sealed class WallHookOption
    {
        private WallHookOption(string key, string name, WallHookMode mode)
        {
            Key = key;
            Name = name;
            Mode = mode;
        }

        public string Key { get; }

        public string Name { get; }

        public WallHookMode Mode { get; }

        public static WallHookOption Get(WallHookMode mode)
        {
            // Uses First, so a mode with no entry in All throws InvalidOperationException instead
            // of falling back to a default.
            return System.Linq.Enumerable.First(All, o => o.Mode == mode);
        }

        public override string ToString() => Name;

        public static IReadOnlyList<WallHookOption> All { get; } = new[]
        {
            new WallHookOption("none", "Recta (sin gancho)", WallHookMode.None),
            new WallHookOption("standard", "Gancho 90° (12·db)", WallHookMode.Standard),
            new WallHookOption("manual", "Gancho 90° manual", WallHookMode.Manual),
        };
    }
}
