/*
 * Defines the objects that saving and restoring the last configuration convert to and from JSON
 * with System.Text.Json. SavedWallConfiguration holds the wall, boundary, web, material and
 * bar-end settings, and SavedShape holds one interior stirrup or tie. SaveAsLastConfiguration
 * fills them from the view model. TryRestoreLastConfiguration applies each value only when it
 * passes its own check, so a field left at its default keeps the panel's current value.
 */
using System.Windows;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels
{
    public partial class ConcreteWallRebarViewModel
    {
        #region Última configuración

        /// <summary>La configuración ya validada del armado: datos del muro más lo elegido por el usuario.</summary>
        private sealed class SavedWallConfiguration
        {
            public int Version { get; set; } = 1;
            public double Cover { get; set; }
            /// <summary>
            /// Nullable flags are null when the JSON lacks them, and restore then keeps the current
            /// setting instead of forcing false.
            /// </summary>
            public bool? HasStartBoundary { get; set; }
            public bool? HasEndBoundary { get; set; }
            public double BoundaryLength { get; set; }
            /// <summary>
            /// Each bar type is stored both by Revit type name and by diameter: restore first looks
            /// for the name, then for the closest type within 0.6 mm.
            /// </summary>
            public string? LongitudinalBarName { get; set; }
            public double LongitudinalDiameter { get; set; }
            public int BarsAlongX { get; set; }
            public int BarsAlongY { get; set; }
            public string? StirrupBarName { get; set; }
            public double StirrupDiameter { get; set; }
            public int HookAngle { get; set; }
            public double HookLength { get; set; }
            public string? Criterion { get; set; }
            public double ManualConfinedLength { get; set; }
            public double ManualConfinedSpacing { get; set; }
            public double ManualCentralSpacing { get; set; }
            public double JointDepth { get; set; }
            public double FirstStirrupOffset { get; set; }
            public bool? StirrupsInJoint { get; set; }
            /// <summary>
            /// Stored as "sketch"/"two-points" and "tie"/"closed"; restore treats any other text as
            /// two-points and closed stirrup.
            /// </summary>
            public string? PlacementMode { get; set; }
            public string? SketchTool { get; set; }
            public List<SavedShape>? Shapes { get; set; }
            public bool? DoubleCurtain { get; set; }
            public string? VerticalBarName { get; set; }
            public double VerticalDiameter { get; set; }
            public double VerticalSpacing { get; set; }
            public string? HorizontalBarName { get; set; }
            public double HorizontalDiameter { get; set; }
            public double HorizontalSpacing { get; set; }
            public bool? HorizontalZoned { get; set; }
            /// <summary>
            /// The -1 default separates a file without this field from a stored 0, because restore
            /// applies only values of 0 or more; HorizontalLegLength works the same way.
            /// </summary>
            public double HorizontalConfinedLength { get; set; } = -1;
            public double HorizontalConfinedSpacing { get; set; }
            public bool? HorizontalOutside { get; set; }
            public bool? HorizontalLegs { get; set; }
            public double HorizontalLegLength { get; set; } = -1;
            public bool? WebTiesEnabled { get; set; }
            public string? WebTieBarName { get; set; }
            public double WebTieDiameter { get; set; }
            public int WebTieEveryVertical { get; set; }
            public int WebTieEveryHorizontal { get; set; }
            /// <summary>
            /// Stored in MPa; SetMaterials applies each value only when it is above 0, and applies
            /// f'c only while it was not read from the model.
            /// </summary>
            public double ConcreteStrength { get; set; }
            public double SteelYield { get; set; }
            public string? BottomEndMode { get; set; }
            public string? TopEndMode { get; set; }
            public double ManualBottomExtension { get; set; }
            public double ManualTopExtension { get; set; }
        }

        /// <summary>Estribo interior o grapa: o bien el grupo de barras que ata, o el boceto a mano.</summary>
        private sealed class SavedShape
        {
            /// <summary>
            /// Kind tags that RestoreShapes switches on; a shape with any other Kind is counted as
            /// discarded.
            /// </summary>
            public const string FreeKind = "libre";
            public const string TieKind = "grapa";
            public const string BarsKind = "barras";

            public string? Kind { get; set; }
            public List<int>? Bars { get; set; }
            /// <summary>
            /// Each vertex is a two-element {X, Y} array in section coordinates; restore skips
            /// arrays of any other length and clamps the rest to the stirrup zone.
            /// </summary>
            public List<double[]>? Vertices { get; set; }

            public static SavedShape From(StirrupShape shape)
            {
                // Freehand shapes keep their vertices. Shapes defined by bars keep only bar
                // indices, which depend on the bar layout at save time; restore discards them if
                // they are out of range or repeated.
                if (shape.IsFree)
                    return new SavedShape { Kind = FreeKind, Vertices = shape.Vertices.Select(p => new[] { p.X, p.Y }).ToList() };

                return new SavedShape { Kind = shape.IsTie ? TieKind : BarsKind, Bars = shape.BarIndices.ToList() };
            }
        }
        #endregion
    }
}
