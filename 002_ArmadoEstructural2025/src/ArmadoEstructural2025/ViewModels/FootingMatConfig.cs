/*
 * Holds the settings for one footing mat: whether it is placed, which bar direction forms the
 * outer layer, and a reinforcement config for each of X and Y. The bottom mat is always enabled,
 * and only the top mat can be toggled. Changes to enablement or to the outer layer are reported to
 * the owning view model through OnConfigChanged. UpdateLabels rewrites the two outer-option labels
 * from axis names the caller supplies.
 */
using System.Collections.Generic;
using System.Linq;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    /// <summary>Configuración de una parrilla: estado, capa exterior y refuerzo de cada dirección de barra.</summary>
    public sealed class FootingMatConfig : ObservableObject
    {
        private readonly FootingRebarViewModel _owner;
        private bool _isEnabled;
        private FootingOuterOption _outer;

        internal FootingMatConfig(FootingRebarViewModel owner, FootingMat mat)
        {
            _owner = owner;
            Mat = mat;
            // La inferior es obligatoria; la superior es opcional.
            _isEnabled = mat == FootingMat.Bottom;
            X = new FootingBarDirectionConfig(owner, mat, FootingBarDirection.AlongX);
            Y = new FootingBarDirectionConfig(owner, mat, FootingBarDirection.AlongY);
            OuterOptions = new[]
            {
                new FootingOuterOption(FootingBarDirection.AlongX),
                new FootingOuterOption(FootingBarDirection.AlongY),
            };
            // The default outer layer is the along-X option, so OuterConfig starts as X and
            // InnerConfig as Y.
            _outer = OuterOptions[0];
        }

        public FootingMat Mat { get; }
        public string Title => Mat == FootingMat.Bottom ? "PARRILLA INFERIOR" : "PARRILLA SUPERIOR";
        public bool CanToggle => Mat == FootingMat.Top;

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Assigning false to the bottom mat is turned into true, so it can never be
                // disabled.
                if (Mat == FootingMat.Bottom) value = true;
                if (SetField(ref _isEnabled, value)) _owner.OnConfigChanged();
            }
        }

        public FootingBarDirectionConfig X { get; }
        public FootingBarDirectionConfig Y { get; }

        /// <summary>Opciones para la capa exterior: a lo largo de X / a lo largo de Y.</summary>
        public IReadOnlyList<FootingOuterOption> OuterOptions { get; }

        public FootingOuterOption Outer
        {
            get => _outer;
            set
            {
                // A null assignment is ignored, which keeps Outer non-null for OuterConfig and
                // InnerConfig; the owner is notified only when SetField reports a change.
                if (value != null && SetField(ref _outer, value)) _owner.OnConfigChanged();
            }
        }

        /// <summary>Configuración de la capa exterior (la del Outer).</summary>
        public FootingBarDirectionConfig OuterConfig =>
            Outer.Direction == FootingBarDirection.AlongY ? Y : X;

        /// <summary>Configuración de la capa interior (dirección opuesta).</summary>
        public FootingBarDirectionConfig InnerConfig =>
            Outer.Direction == FootingBarDirection.AlongY ? X : Y;

        public FootingBarDirectionConfig Get(FootingBarDirection direction) =>
            direction == FootingBarDirection.AlongY ? Y : X;

        /// <summary>
        /// Anything not reference-equal to X, including null or a config from another mat, yields
        /// X.
        /// </summary>
        public FootingBarDirectionConfig Other(FootingBarDirectionConfig config) =>
            ReferenceEquals(config, X) ? Y : X;

        /// <summary>Selecciona como capa exterior la opción de la dirección indicada.</summary>
        internal void SetOuter(FootingBarDirection direction)
        {
            // Goes through the Outer setter, so the same change notification applies; First throws
            // if no option has that direction.
            Outer = OuterOptions.First(o => o.Direction == direction);
        }

        internal void UpdateLabels(string xName, string yName)
        {
            var suffix = Mat == FootingMat.Bottom ? "abajo" : "arriba";
            // Index 0 is the X option and index 1 the Y option, matching constructor order; e.g.
            // xName "lado corto" on the bottom mat gives "Lado corto abajo (capa exterior)".
            OuterOptions[0].Label = Capitalize(xName) + " " + suffix + " (capa exterior)";
            OuterOptions[1].Label = Capitalize(yName) + " " + suffix + " (capa exterior)";
        }

        /// <summary>
        /// Null or empty text is returned as is; only the first character is upper-cased, using the
        /// invariant culture.
        /// </summary>
        private static string Capitalize(string text) =>
            string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }
}
