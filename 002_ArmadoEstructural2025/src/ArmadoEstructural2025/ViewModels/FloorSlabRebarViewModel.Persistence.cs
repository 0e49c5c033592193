/*
 * Builds a readable summary of the slab reinforcement settings and results, and saves and restores
 * the user's last settings as JSON. There is one file per slab kind, one-way or two-way, in the
 * application data folder. Saving copies the general parameters and every bar configuration of
 * each mat into SavedFloorConfiguration. Restoring reads it back with the preview refresh
 * suspended, applies only positive numbers and known option keys, then raises change notifications
 * and refreshes the texts and preview once. The file also declares the private data types for plan
 * geometry: support intervals, bar pieces compared with a tolerance, position runs, piece groups
 * and per-slab results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels;

/// <summary>
/// ViewModel del armado de losas en una o dos direcciones, con su parrilla inferior y superior de barras
/// ortogonales.
/// </summary>
public partial class FloorSlabRebarViewModel : ObservableObject
{
    // ==================================================================== resumen / presets

    /// <summary>
    /// Resumen legible de las barras decididas de cada parrilla y de las verificaciones y avisos de la losa de
    /// referencia.
    /// </summary>
    public string BuildSummary()
    {
        // Lines are appended in a fixed order: identification, geometry, materials and covers,
        // then the optional bent-up, corner and opening lines, then laps, the per-mat bars,
        // totals, checks and any warnings.
        var sb = new StringBuilder();
        // The suffix counts only the extra slabs, so SlabCount 3 prints "(+2 losas más)" and
        // SlabCount 1 prints nothing.
        sb.AppendLine($"{Capitalize(KindName)}: {SlabName}" + (SlabCount > 1 ? $" (+{SlabCount - 1} losas más)" : string.Empty));
        sb.AppendLine($"Dimensiones L × B (envolvente): {FormatLength(Length)} × {FormatLengthWithUnit(Width)} · " +
                      $"espesor h = {FormatLengthWithUnit(Thickness)} · área {AreaText}");
        sb.AppendLine($"Forma: {ShapeText}");
        sb.AppendLine(SupportsText);
        sb.AppendLine(SpansText);
        // Only AlongX prints "X"; any other direction value is printed as "Y".
        sb.AppendLine($"{PrimaryLabel}: barras en {(PrimaryDirection == Placement.FootingBarDirection.AlongX ? "X" : "Y")}");
        sb.AppendLine($"Materiales: f'c = {ConcreteStrengthText} {StressSymbol}, fy = {SteelYieldText} {StressSymbol}");
        sb.AppendLine($"Recubrimientos: inferior {FormatLengthWithUnit(BottomCover)}, superior {FormatLengthWithUnit(TopCover)}, " +
                      $"lateral {FormatLengthWithUnit(SideCover)}");
        sb.AppendLine($"Método de detallado: {DetailingMethod.Name}");

        // The bent-up line lists the short names of the bottom mat configs flagged IsBentUp,
        // joined with " y ", together with the three bend-foot factors.
        if (HasBentUp)
        {
            sb.AppendLine($"Camellas: barras inferiores alternas a {BendAngle.Degrees:0}° (1 de cada 2 sube en " +
                          $"cada apoyo y muere en la viga opuesta) en {string.Join(" y ", BottomMat.Configs.Where(c => c.IsBentUp).Select(c => c.ShortName))}; " +
                          $"pie del doblez a {FormatFactor(BendFactor)}·ℓ (extremos), {FormatFactor(BendInteriorFactor)}·ℓ (interiores) y " +
                          $"{FormatFactor(BendCantileverFactor)}·ℓ (junto a voladizos) del eje del apoyo");
        }

        // In two-way mode a corner line is always written; when HasCornerBars is false it states
        // that there is no extra reinforcement.
        if (IsTwoWay)
        {
            // El refuerzo de esquina es solo del modo en dos direcciones.
            sb.AppendLine(HasCornerBars
                ? $"Esquinas: {CornerMode.Name.ToLowerInvariant()} en {FormatFactor(CornerFactor)}·{CornerBase.Name} desde cada " +
                  $"esquina exterior ({ReferenceCorners.Count} en la losa de referencia)"
                : "Esquinas: sin refuerzo adicional");
        }

        // Each optional suffix is added only when its flag is set, so with all three flags off the
        // line ends after the exterior factor.
        sb.AppendLine($"Bastones: {FormatFactor(InteriorFactor)}·ℓn en apoyos continuos, {FormatFactor(ExteriorFactor)}·ℓn en extremos" +
                      (UseDevelopmentMin ? ", mínimo ℓd" : string.Empty) +
                      (EdgesAsSupports ? "; bordes sin apoyo como apoyos" : string.Empty) +
                      (AnchorInEdgeSupports ? "; anclaje dentro de vigas/muros de borde" : string.Empty));

        // The cover and legs wording appears only when bars are cut at openings; otherwise a
        // single pass-through sentence is written.
        if (HasOpenings)
        {
            sb.AppendLine(CutAtOpenings
                ? "Huecos: barras cortadas, recubrimiento " + FormatLengthWithUnit(OpeningCover) + ", " +
                  (OpeningLegs ? "con patas en el borde del hueco" : "sin patas en el borde del hueco")
                : "Huecos: las barras los atraviesan (no se cortan)");
        }

        // Precedence is ACI class B first, then diameters, then a fixed length. LapDiameters 37.5
        // prints "37.5Ø" and 40 prints "40Ø". The invariant culture keeps the decimal point
        // regardless of locale.
        var splice = LapMode.Mode == FloorLapMode.AciClassB ? "ACI clase B"
            : IsLapInDiameters ? LapDiameters.ToString("0.#", CultureInfo.InvariantCulture) + "Ø"
            : FormatLengthWithUnit(LapLength);
        sb.AppendLine($"Empalmes: longitud máxima de barra {FormatLengthWithUnit(MaxBarLength)}, solape {splice}" +
                      (PreferredSplices ? ", inferiores sobre apoyos y superiores al centro del vano" : ", piezas iguales"));

        // Each mat prints its outer config before its inner one, so the exterior layer is always
        // listed first.
        foreach (var mat in Mats)
        {
            sb.AppendLine($"{MatName(mat)} (capa exterior: {mat.OuterConfig.ShortName}):");
            foreach (var config in new[] { mat.OuterConfig, mat.InnerConfig })
            {
                // A config with no placed bars gets a single "sin barras" line, and its spacing,
                // shape and result lines are skipped.
                if (!config.IsPlaced)
                {
                    sb.AppendLine($"  • {config.ShortName}: sin barras");
                    continue;
                }

                // En la parrilla de arriba el modo de sombrero pisa al de forma; las camellas son exclusivas de la inferior.
                var shape = mat.Mat == FootingMat.Top ? $", {config.TopMode.Name.ToLowerInvariant()}" :
                    config.IsBentUp ? ", camellas alternas" : ", barras rectas";
                // The spacing is labelled as a maximum, and the lower-cased leg mode name closes
                // the line.
                sb.AppendLine($"  • {config.ShortName}: {DescribeBar(config.BarType)} @ máx. {FormatLengthWithUnit(config.Spacing)}{shape}, " +
                              config.LegMode.Name.ToLowerInvariant());
                // The result text is split on Environment.NewLine with empty entries dropped, so
                // blank lines never appear; each remaining line is indented under an arrow.
                foreach (var line in DescribeResult(config).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    sb.AppendLine($"    → {line}");
                }
            }
        }

        sb.AppendLine(TotalsText);
        // Verificaciones y avisos de la losa de referencia.
        sb.AppendLine("Verificaciones (losa de referencia):");
        // Checks are split the same way and indented by two spaces.
        foreach (var line in ChecksText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
        {
            sb.AppendLine("  " + line);
        }

        var warnings = WarningsText;
        // The ordinal prefix test skips the whole warnings block when the text begins with "Sin
        // avisos". Append is used instead of AppendLine because this is the last block.
        if (!warnings.StartsWith("Sin avisos", StringComparison.Ordinal))
        {
            sb.AppendLine("Avisos (losa de referencia):");
            sb.Append(warnings);
        }

        // TrimEnd removes the newline left by the last AppendLine, or any trailing whitespace from
        // the warnings text.
        return sb.ToString().TrimEnd();
    }

    // ==================================================================== última configuración

    // La última configuración elegida se guarda por tipo de losa (una o dos direcciones).
    private string LastConfigurationPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ArmadoEstructural2025",
        IsOneWay ? "ultima-configuracion-losa-1-direccion.json" : "ultima-configuracion-losa-2-direcciones.json");

    /// <summary>Guarda la configuración en curso como la última elegida (la carga el siguiente inicio de este tipo de losa).</summary>
    public void SaveAsLastConfiguration()
    {
        // Any exception during serialization, folder creation or writing is swallowed. The caller
        // never sees a failure, and an earlier file, if any, stays as it was.
        try
        {
            // Option properties are stored by their Key strings and the outer layer by its role
            // key. Bars flattens every config of every mat in Mats through SavedFloorBar.From.
            var config = new SavedFloorConfiguration
            {
                BottomCover = BottomCover,
                TopCover = TopCover,
                SideCover = SideCover,
                ConcreteStrength = ConcreteStrength,
                SteelYield = SteelYield,
                InteriorFactor = InteriorFactor,
                ExteriorFactor = ExteriorFactor,
                UseDevelopmentMin = UseDevelopmentMin,
                EdgesAsSupports = EdgesAsSupports,
                AnchorInEdgeSupports = AnchorInEdgeSupports,
                BendFactor = BendFactor,
                BendAngle = BendAngle.Key,
                BendInteriorFactor = BendInteriorFactor,
                BendCantileverFactor = BendCantileverFactor,
                ExtendX = ExtendX,
                ExtendY = ExtendY,
                ExtendFactorX = ExtendFactorX,
                ExtendFactorY = ExtendFactorY,
                ExtendSideX = ExtendSideX.Key,
                ExtendSideY = ExtendSideY.Key,
                DetailingMethod = DetailingMethod.Key,
                CornerMode = CornerMode.Key,
                CornerBase = CornerBase.Key,
                CornerFactor = CornerFactor,
                CutAtOpenings = CutAtOpenings,
                OpeningCover = OpeningCover,
                OpeningLegs = OpeningLegs,
                MaxBarLength = MaxBarLength,
                LapMode = LapMode.Key,
                LapDiameters = LapDiameters,
                LapLength = LapLength,
                PreferredSplices = PreferredSplices,
                BottomOuter = RoleKey(BottomMat.Outer.Role),
                TopOuter = RoleKey(TopMat.Outer.Role),
                Bars = Mats.SelectMany(m => m.Configs).Select(SavedFloorBar.From).ToList()
            };
            // The folder is created first because WriteAllText does not create missing
            // directories; CreateDirectory is a no-op when the folder already exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LastConfigurationPath)!);
            // Indented JSON replaces any previous file at the same path for this slab kind.
            System.IO.File.WriteAllText(LastConfigurationPath,
                System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
            // Ignorar fallos al guardar
        }
    }

    /// <summary>Recupera la última configuración en curso, si existe. Devuelve false si no hay nada guardado.</summary>
    public bool TryRestoreLastConfiguration()
    {
        SavedFloorConfiguration? config;
        try
        {
            // A missing file, an I/O or parse error, or a JSON document that deserializes to null
            // all return false before any property is touched.
            if (!System.IO.File.Exists(LastConfigurationPath)) return false;
            config = System.Text.Json.JsonSerializer.Deserialize<SavedFloorConfiguration>(System.IO.File.ReadAllText(LastConfigurationPath));
            if (config == null) return false;
        }
        catch (Exception)
        {
            return false;
        }

        // Collects messages about saved bar types that could not be matched; they end up in
        // StatusText.
        var notes = new List<string>();

        // Sin refrescar la vista previa mientras se asignan los valores guardados.
        _suspendPreview = true;
        // The finally block resets _suspendPreview even if an assignment throws partway through.
        try
        {
            // Numeric values are applied only when greater than zero. A zero, such as one from an
            // absent JSON property, keeps the current value.
            if (config.BottomCover > 0) BottomCover = config.BottomCover;
            if (config.TopCover > 0) TopCover = config.TopCover;
            if (config.SideCover > 0) SideCover = config.SideCover;
            // A concrete strength taken from the model wins over the saved one.
            if (config.ConcreteStrength > 0 && !_concreteFromModel) ConcreteStrength = config.ConcreteStrength;
            if (config.SteelYield > 0) SteelYield = config.SteelYield;
            if (config.InteriorFactor > 0) InteriorFactor = config.InteriorFactor;
            if (config.ExteriorFactor > 0) ExteriorFactor = config.ExteriorFactor;
            // Booleans are applied as they are. An absent property falls back to the initializer
            // in SavedFloorConfiguration, which is true for several flags.
            UseDevelopmentMin = config.UseDevelopmentMin;
            EdgesAsSupports = config.EdgesAsSupports;
            AnchorInEdgeSupports = config.AnchorInEdgeSupports;
            if (config.BendFactor > 0) BendFactor = config.BendFactor;
            if (config.BendInteriorFactor > 0) BendInteriorFactor = config.BendInteriorFactor;
            if (config.BendCantileverFactor > 0) BendCantileverFactor = config.BendCantileverFactor;
            ExtendX = config.ExtendX;
            ExtendY = config.ExtendY;
            if (config.ExtendFactorX > 0) ExtendFactorX = config.ExtendFactorX;
            if (config.ExtendFactorY > 0) ExtendFactorY = config.ExtendFactorY;
            // Options are matched by Key; an unknown or null key keeps the current selection
            // through the ?? fallback.
            ExtendSideX = FloorExtendSideOption.AllX.FirstOrDefault(o => o.Key == config.ExtendSideX) ?? ExtendSideX;
            ExtendSideY = FloorExtendSideOption.AllY.FirstOrDefault(o => o.Key == config.ExtendSideY) ?? ExtendSideY;
            BendAngle = FloorBendAngleOption.All.FirstOrDefault(a => a.Key == config.BendAngle) ?? BendAngle;
            CutAtOpenings = config.CutAtOpenings;
            if (config.OpeningCover > 0) OpeningCover = config.OpeningCover;
            OpeningLegs = config.OpeningLegs;
            if (config.MaxBarLength > 0) MaxBarLength = config.MaxBarLength;
            LapMode = FloorLapOption.All.FirstOrDefault(o => o.Key == config.LapMode) ?? LapMode;
            if (config.LapDiameters > 0) LapDiameters = config.LapDiameters;
            if (config.LapLength > 0) LapLength = config.LapLength;
            PreferredSplices = config.PreferredSplices;

            // Cada parrilla, con su tipo, sus números y, en la superior, su modo de sombrero. El tipo se casa por
            // nombre, después por diámetro.
            foreach (var saved in config.Bars ?? new List<SavedFloorBar>())
            {
                // Any Mat other than "top", including null, maps to the bottom mat, and any Role
                // other than "secondary" maps to the primary config. A duplicate entry simply
                // overwrites the earlier one.
                var mat = saved.Mat == "top" ? TopMat : BottomMat;
                var config2 = saved.Role == "secondary" ? mat.Secondary : mat.Primary;
                // Builds the label used in notes, for example "inferior (" followed by the
                // config's short name and ")".
                var description = (mat.Mat == FootingMat.Bottom ? "inferior" : "superior") + " (" + config2.ShortName + ")";
                // When FindBarType returns null, the config keeps the bar type it already had.
                config2.BarType = FindBarType(saved.BarName, saved.BarDiameter, notes, description) ?? config2.BarType;
                if (saved.Spacing > 0) config2.Spacing = saved.Spacing;
                config2.LegMode = SlabLegOption.All.FirstOrDefault(o => o.Key == saved.LegMode) ?? config2.LegMode;
                if (saved.ManualLeg > 0) config2.ManualLeg = saved.ManualLeg;
                // The top mode is restored only for the top mat, even though every saved bar
                // carries one.
                if (mat.Mat == FootingMat.Top)
                    config2.TopMode = FloorTopModeOption.All.FirstOrDefault(o => o.Key == saved.TopMode) ?? config2.TopMode;
            }

            // El método de detallado: el guardado manda; si no lo hay, se infiere de cómo quedaron las barras.
            var detailing = FloorDetailingOption.All.FirstOrDefault(o => o.Key == config.DetailingMethod);
            // Inference only happens when the file holds no known detailing key. A saved bottom
            // bar with the "camellas" shape suggests Traditional; otherwise Modern
            // is used. With no bars and no key, the method is left unchanged.
            if (detailing == null && config.Bars != null)
            {
                // b.Mat != "top" counts bars with a null Mat as bottom bars, matching how the loop
                // above assigns them.
                detailing = FloorDetailingOption.Get(config.Bars.Any(b => b.Mat != "top" && b.Shape == "camellas")
                    ? FloorDetailingMethod.Traditional : FloorDetailingMethod.Modern);
            }

            if (detailing != null)
            {
                // The backing field is set directly and ApplyDetailingMethod is then called
                // explicitly. This runs after the bar loop, so it works on the restored bar
                // settings.
                _detailingMethod = detailing;
                ApplyDetailingMethod();
            }

            // Las esquinas: modo, base y factor.
            CornerMode = FloorCornerModeOption.All.FirstOrDefault(o => o.Key == config.CornerMode) ?? CornerMode;
            // Corners are restored whatever the slab kind, though the summary reports them only in
            // two-way mode.
            CornerBase = FloorCornerBaseOption.All.FirstOrDefault(o => o.Key == config.CornerBase) ?? CornerBase;
            if (config.CornerFactor > 0) CornerFactor = config.CornerFactor;

            // RoleOf turns a missing or unknown key into Primary, so older files without these
            // keys make the primary config the outer layer.
            BottomMat.SetOuter(RoleOf(config.BottomOuter));
            TopMat.SetOuter(RoleOf(config.TopOuter));
        }
        finally
        {
            // Previews were held back during the assignments and are raised once below.
            _suspendPreview = false;
        }

        // Avisa de las propiedades derivadas y de las opciones cargadas.
        OnPropertyChanged(nameof(IsLapInDiameters));
        // Notifications for the derived lap flags and the restored booleans and bend angle are
        // raised explicitly once the suspension ends, followed by a single text refresh and
        // preview update.
        OnPropertyChanged(nameof(IsLapLength));
        OnPropertyChanged(nameof(UseDevelopmentMin));
        OnPropertyChanged(nameof(EdgesAsSupports));
        OnPropertyChanged(nameof(AnchorInEdgeSupports));
        OnPropertyChanged(nameof(BendAngle));
        RefreshDisplayTexts();
        RaisePreviewChanged();
        // With two notes the status ends " (note1; note2)."; without notes it ends with a plain
        // period.
        StatusText = "Se cargó tu última configuración de " + KindName
                     + (notes.Count > 0 ? " (" + string.Join("; ", notes) + ")." : ".");
        return true;
    }

    /// <summary>El tipo de barra del guardado: por nombre, o el más cercano por diámetro si ya no existe.</summary>
    private RebarOption? FindBarType(string? name, double diameter, List<string> notes, string role)
    {
        // An exact RevitName match is tried first.
        var byName = BarTypes.FirstOrDefault(t => t.RevitName == name);
        if (byName != null) return byName;
        // The fallback takes the closest diameter within 0.6 of the saved one. A saved 15.9
        // against types 16 and 19 picks 16, while a gap of 0.7 or more finds nothing.
        var byDiameter = BarTypes.Where(t => Math.Abs(t.Diameter - diameter) <= 0.6).OrderBy(t => Math.Abs(t.Diameter - diameter)).FirstOrDefault();
        // A note is added only when neither lookup succeeds and a name was saved; a diameter
        // substitution happens without a note.
        if (byDiameter == null && !string.IsNullOrEmpty(name)) notes.Add($"el tipo de barra {role} «{name}» no existe en este modelo");
        return byDiameter;
    }

    /// <summary>
    /// "primary" and "secondary" are the keys written to the file; RoleOf reads them back.
    /// </summary>
    private static string RoleKey(FloorBarRole role) => role == FloorBarRole.Primary ? "primary" : "secondary";

    /// <summary>
    /// Any key other than "secondary", including null, maps to Primary.
    /// </summary>
    private static FloorBarRole RoleOf(string? key) => key == "secondary" ? FloorBarRole.Secondary : FloorBarRole.Primary;

    // ==================================================================== geometría del plano

    /// <summary>Intervalo [A, B] de un apoyo.</summary>
    private readonly struct SupportInterval
    {
        /// <summary>
        /// A and B are stored as given; the constructor does not reorder them.
        /// </summary>
        public SupportInterval(double a, double b)
        {
            A = a;
            B = b;
        }

        public double A { get; }
        public double B { get; }
    }

    /// <summary>Pieza de barra: su intervalo, las patas de cada extremo, su número y su grupo y, si lo tiene, su
    /// perfil en planta.</summary>
    private struct FloorPiece
    {
        /// <summary>
        /// Start and End bound the piece along its direction, and StartLeg and EndLeg are the legs
        /// added at each end.
        /// </summary>
        public double Start;
        public double End;
        public double StartLeg;
        public double EndLeg;
        /// <summary>
        /// Index and Total give the piece's position among Total pieces; SameAs compares them
        /// exactly.
        /// </summary>
        public int Index;
        public int Total;

        /// <summary>Longitud desarrollada: la del perfil (o End − Start) más las patas.</summary>
        public double DevelopedLength => (Profile != null ? PolylineLength(Profile) : End - Start) + StartLeg + EndLeg;

        /// <summary>
        /// When set, the profile length replaces End − Start in DevelopedLength.
        /// </summary>
        public List<SlabPoint>? Profile;

        /// <summary>
        /// Group and GroupTotal take part in SameAs like Index and Total, so pieces from different
        /// groups never count as equal.
        /// </summary>
        public int Group;
        public int GroupTotal;

        /// <summary>
        /// The integer fields must match exactly, while lengths may differ by up to 1. Start 1000
        /// and 1000.8 match; 1000 and 1001.5 do not.
        /// </summary>
        public bool SameAs(FloorPiece other) =>
            Index == other.Index && Total == other.Total &&
            Group == other.Group && GroupTotal == other.GroupTotal &&
            Math.Abs(Start - other.Start) <= 1 && Math.Abs(End - other.End) <= 1 &&
            Math.Abs(StartLeg - other.StartLeg) <= 1 && Math.Abs(EndLeg - other.EndLeg) <= 1 &&
            SameProfile(Profile, other.Profile);

        private static bool SameProfile(List<SlabPoint>? a, List<SlabPoint>? b)
        {
            // Two null profiles are equal, and a null profile never equals a non-null one.
            if (a == null || b == null) return a == null && b == null;
            if (a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++)
            {
                // Points are compared pairwise in order, each coordinate within 1, so the same
                // points in another order do not match.
                if (Math.Abs(a[i].X - b[i].X) > 1 || Math.Abs(a[i].Y - b[i].Y) > 1) return false;
            }

            return true;
        }
    }

    // ==================================================================== resultado por parrilla

    /// <summary>Una serie de barras de igual espaciado: la primera posición, el espaciado y cuántas son.</summary>
    private sealed class PositionRun
    {
        /// <summary>
        /// Values are read-only after construction.
        /// </summary>
        public PositionRun(double first, double spacing, int count)
        {
            First = first;
            Spacing = spacing;
            Count = count;
        }

        public double First { get; }
        public double Spacing { get; }
        public int Count { get; }
    }

    /// <summary>Barras iguales agrupadas: la pieza, su serie de posiciones y su rango.</summary>
    private sealed class PieceGroup
    {
        /// <summary>
        /// Run starts as null! and must be assigned by whoever builds the group before it is read.
        /// </summary>
        public FloorPiece Piece;
        public PositionRun Run = null!;
        public int Stride;
        public int FirstIndex;
        public int LastIndex;
        public int Count;
    }

    /// <summary>Diseño de una losa para mostrarlo: el reparto, la disposición de cada parrilla, las luces de cada
    /// dirección y las esquinas.</summary>
    private sealed class FloorPlanResult
    {
        /// <summary>
        /// Plan starts as null! and is expected to be set before use.
        /// </summary>
        public SlabRebarPlan Plan { get; set; } = null!;

        /// <summary>
        /// Layouts are keyed by the FloorBarConfig instance, so lookups need the same config
        /// object.
        /// </summary>
        public Dictionary<FloorBarConfig, FloorLayerLayout> Layouts { get; } = new();
        public Dictionary<FootingBarDirection, FloorSpanInfo> Spans { get; } = new();

        public List<FloorCorner> Corners { get; } = new();
    }

    // ==================================================================== abrir por última vez

    /// <summary>Lo guardado: los parámetros generales y cada barra de las parrillas, con sus números y su forma.</summary>
    private sealed class SavedFloorConfiguration
    {
        /// <summary>
        /// Written with every save; TryRestoreLastConfiguration never reads it.
        /// </summary>
        public int Version { get; set; } = 1;
        public double BottomCover { get; set; }
        public double TopCover { get; set; }
        public double SideCover { get; set; }
        public double ConcreteStrength { get; set; }
        public double SteelYield { get; set; }
        public double InteriorFactor { get; set; }
        public double ExteriorFactor { get; set; }
        /// <summary>
        /// System.Text.Json keeps these initializer values for properties absent from the file, so
        /// missing flags restore as true.
        /// </summary>
        public bool UseDevelopmentMin { get; set; } = true;
        public bool EdgesAsSupports { get; set; } = true;
        public bool AnchorInEdgeSupports { get; set; } = true;
        public double BendFactor { get; set; }
        public string? BendAngle { get; set; }
        public double BendInteriorFactor { get; set; }
        public double BendCantileverFactor { get; set; }
        public bool ExtendX { get; set; }
        public bool ExtendY { get; set; }
        public double ExtendFactorX { get; set; }
        public double ExtendFactorY { get; set; }
        public string? ExtendSideX { get; set; }
        public string? ExtendSideY { get; set; }
        public string? DetailingMethod { get; set; }
        public string? CornerMode { get; set; }
        public string? CornerBase { get; set; }
        public double CornerFactor { get; set; }
        public bool CutAtOpenings { get; set; } = true;
        public double OpeningCover { get; set; }
        public bool OpeningLegs { get; set; } = true;
        public double MaxBarLength { get; set; }
        public string? LapMode { get; set; }
        public double LapDiameters { get; set; }
        public double LapLength { get; set; }
        public bool PreferredSplices { get; set; } = true;
        public string? BottomOuter { get; set; }
        public string? TopOuter { get; set; }
        /// <summary>
        /// A null list is treated as empty on restore, and then the detailing method is not
        /// inferred.
        /// </summary>
        public List<SavedFloorBar>? Bars { get; set; }
    }

    private sealed class SavedFloorBar
    {
        /// <summary>
        /// Mat holds "top" or "bottom" and Role holds "primary" or "secondary", as written by From.
        /// </summary>
        public string? Mat { get; set; }
        public string? Role { get; set; }
        public string? BarName { get; set; }
        public double BarDiameter { get; set; }
        public double Spacing { get; set; }
        public string? LegMode { get; set; }
        public double ManualLeg { get; set; }
        public string? TopMode { get; set; }
        /// <summary>
        /// On restore, Shape is read only to infer the detailing method, where the "camellas" key
        /// on a bottom bar selects Traditional.
        /// </summary>
        public string? Shape { get; set; }

        /// <summary>
        /// BarName is null when the config has no bar type, and then the restore relies on
        /// BarDiameter alone.
        /// </summary>
        public static SavedFloorBar From(FloorBarConfig bar) => new()
        {
            Mat = bar.Mat == FootingMat.Top ? "top" : "bottom",
            Role = RoleKey(bar.Role),
            BarName = bar.BarType?.RevitName,
            BarDiameter = bar.Diameter,
            Spacing = bar.Spacing,
            LegMode = bar.LegMode.Key,
            ManualLeg = bar.ManualLeg,
            TopMode = bar.TopMode.Key,
            Shape = bar.Shape.Key
        };
    }
}
