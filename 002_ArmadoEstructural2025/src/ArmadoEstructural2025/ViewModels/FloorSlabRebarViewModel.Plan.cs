/*
 * Turns the slab settings into a rebar plan and keeps the bound texts and labels in step with
 * them. ComputePlan first analyses spans in both directions for a SlabOutline. It then lays out
 * each mat layer in turn: the bottom mat first, then the top mat with distribution layers last, so
 * they can find the support bars already in the plan. Optional corner bars come after that. The
 * result for the current outline is cached in _reference through Reference. InvalidateReference
 * clears it, and RefreshDisplayTexts and RaisePreviewChanged clear it before raising
 * notifications, so the next read recomputes. ComputeLayer picks position runs across the slab,
 * scans each position for usable spans, cuts them into pieces and groups equal pieces at
 * consecutive positions into bar sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using ArmadoEstructural2025.Placement;

namespace ArmadoEstructural2025.ViewModels;

public partial class FloorSlabRebarViewModel : ObservableObject
{
	/// <summary>
	/// Accepts a plain number or a fraction "a/b", with a comma read as the decimal point. For
	/// example "1/8" applies 0.125 and "0,5" applies 0.5. On null or empty text, more than one
	/// slash, an unparsable part or a denominator of zero or less, apply is not called and only
	/// StatusText is set.
	/// </summary>
	private void ParseFactor(string text, Action<double> apply, string fieldName)
	{
		CultureInfo invariant = CultureInfo.InvariantCulture;
		// The comma is replaced before splitting, so "1,5/2" becomes 1.5 / 2 and applies 0.75.
		string value = (text ?? string.Empty).Trim().Replace(',', '.');
		string[] parts = value.Split('/');
		if (parts.Length == 1
			&& double.TryParse(value, NumberStyles.Float, invariant, out double single))
		{
			apply(single);
			return;
		}
		if (parts.Length == 2
			&& double.TryParse(parts[0].Trim(), NumberStyles.Float, invariant, out double numerator)
			&& double.TryParse(parts[1].Trim(), NumberStyles.Float, invariant, out double denominator)
			&& denominator > 0.0)
		{
			apply(numerator / denominator);
			return;
		}
		StatusText = "Valor no válido para " + fieldName + ".";
	}

	/// <summary>
	/// Títulos y nombres cortos de las direcciones principal y secundaria de cada malla,
	/// según la dirección principal elegida y si la losa trabaja en un sentido.
	/// </summary>
	private void UpdateDirectionLabels()
	{
		// first is the axis the primary bars run along and second is the other one. The top mat's
		// primary title also marks them as negative reinforcement in one-way slabs.
		string first = _primaryDirection == FootingBarDirection.AlongX ? "X" : "Y";
		string second = _primaryDirection == FootingBarDirection.AlongX ? "Y" : "X";
		string primaryShort = IsOneWay
			? "principales (" + first + ")"
			: "dir. corta (" + first + ")";
		string secondaryShort = IsOneWay
			? "repartición (" + second + ")"
			: "dir. larga (" + second + ")";
		foreach (FloorMatConfig mat in Mats)
		{
			bool top = mat.Mat == FootingMat.Top;
			mat.Primary.Title = IsOneWay
				? "BARRAS PRINCIPALES · CORREN EN " + first + (top ? " (NEGATIVO)" : string.Empty)
				: "DIRECCIÓN CORTA · BARRAS EN " + first;
			mat.Secondary.Title = IsOneWay
				? "REPARTICIÓN Y TEMPERATURA · CORREN EN " + second
				: "DIRECCIÓN LARGA · BARRAS EN " + second;
			mat.Primary.ShortName = primaryShort;
			mat.Secondary.ShortName = secondaryShort;
			mat.UpdateLabels(primaryShort, secondaryShort);
			mat.Primary.RefreshTexts();
			mat.Secondary.RefreshTexts();
		}
	}

	/// <summary>
	/// Nombre de cada diámetro según el formato elegido; si dos barras comparten el nombre,
	/// indica además su tipo Revit.
	/// </summary>
	private void UpdateOptionLabels()
	{
		// Each option is paired with its formatted text so that options whose texts collide can be
		// found. In a colliding group, the Revit type name is appended unless the text already
		// equals it.
		List<(RebarOption Option, string Text)> labeled = BarTypes
			.Select(option => (option, text: SelectedDiameterFormat.FormatDiameter(option.Diameter, option.RevitName)))
			.ToList();
		foreach (IGrouping<string, (RebarOption Option, string Text)> group in labeled.GroupBy(item => item.Text))
		{
			bool shared = group.Count() > 1;
			foreach ((RebarOption option, string text) in group)
			{
				option.Label = shared && text != option.RevitName ? text + " (" + option.RevitName + ")" : text;
			}
		}

		// PrimaryOptions may still be null here, in which case this loop has nothing to label.
		foreach (FootingOuterOption option in PrimaryOptions ?? Array.Empty<FootingOuterOption>())
		{
			option.Label = option.Direction == FootingBarDirection.AlongX
				? "Corren en X (largo L)"
				: "Corren en Y (ancho B)";
		}
	}

	private RebarOption ClosestBarType(double diameterMm)
	{
		// With equal distances, the stable OrderBy keeps list order, so the earlier bar type wins.
		// An empty BarTypes makes First throw.
		return BarTypes.OrderBy(t => Math.Abs(t.Diameter - diameterMm)).First();
	}

	/// <summary>Descripción legible de una barra, con el tipo Revit cuando difieren.</summary>
	internal string DescribeBar(RebarOption option)
	{
		if (option == null) return "—";
		return option.Label == option.RevitName ? option.Label : option.Label + " (tipo Revit «" + option.RevitName + "»)";
	}

	private void RefreshDisplayTexts()
	{
		// The cached plan is dropped before notifying, so bindings that read plan-derived texts
		// get values for the new settings.
		InvalidateReference();
		string[] names = {
				nameof(UnitSymbol), nameof(BottomCoverText), nameof(TopCoverText), nameof(SideCoverText),
				nameof(OpeningCoverText), nameof(MaxBarLengthText), nameof(LapDiametersText),
				nameof(LapLengthText), nameof(LengthText), nameof(WidthText), nameof(ThicknessText),
				nameof(InteriorFactorText), nameof(ExteriorFactorText), nameof(ConcreteStrengthText),
				nameof(SteelYieldText), nameof(SpansText), nameof(BendFactorText),
				nameof(BendInteriorFactorText), nameof(BendCantileverFactorText), nameof(BendAngle),
				nameof(CornerFactorText), nameof(CornerMode), nameof(CornerBase), nameof(HasCornerBars),
				nameof(DetailingMethod), nameof(IsTraditional), nameof(DetailingHint),
				nameof(HasCamellasX), nameof(HasCamellasY),
				nameof(ExtendX), nameof(ExtendY), nameof(ExtendFactorXText), nameof(ExtendFactorYText),
				nameof(ExtendSideX), nameof(ExtendSideY), nameof(ExtendXInfo), nameof(ExtendYInfo)
			};
		foreach (string name in names)
		{
			OnPropertyChanged(name);
		}
		foreach (FloorMatConfig mat in Mats)
		{
			mat.Primary.RefreshTexts();
			mat.Secondary.RefreshTexts();
		}
	}

	/// <summary>
	/// OnConfigChanged runs only when SetField reports that the value really changed. Assigning the
	/// same value again triggers no refresh.
	/// </summary>
	private bool SetAndRefresh<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
	{
		if (!SetField(ref field, value, propertyName)) return false;
		OnConfigChanged();
		return true;
	}

	private void RaisePreviewChanged()
	{
		// Does nothing while BottomMat is null, because the plan and the results read from the
		// mats.
		if (BottomMat == null) return;
		InvalidateReference();
		foreach (FloorMatConfig mat in Mats)
		{
			mat.Primary.RefreshResult();
			mat.Secondary.RefreshResult();
		}
		OnPropertyChanged(nameof(LapPreviewText));
		OnPropertyChanged(nameof(RatioText));
		OnPropertyChanged(nameof(ChecksText));
		OnPropertyChanged(nameof(WarningsText));
		OnPropertyChanged(nameof(TotalsText));
		OnPropertyChanged(nameof(DevelopmentText));
		OnPropertyChanged(nameof(HasBentUp));
		PreviewChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Plan que corresponde al contorno indicado (mismo cálculo de la previsualización).</summary>
	public SlabRebarPlan BuildPlan(SlabOutline outline)
	{
		// Not cached: each call recomputes for the given outline and leaves Reference untouched.
		return ComputePlan(outline).Plan;
	}

	/// <summary>Plan de la previsualización actual (cacheado hasta que la configuración cambie).</summary>
	public SlabRebarPlan ReferencePlan
	{
		get { return Reference.Plan; }
	}

	/// <summary>Disposición de la capa indicada en la previsualización; null si no se calculó.</summary>
	public FloorLayerLayout ReferenceLayout(FloorBarConfig config)
	{
		// Returns null for a null config or for a layer not computed, for example when the outline
		// was unreadable and ComputePlan returned early.
		return config != null && Reference.Layouts.TryGetValue(config, out FloorLayerLayout layout) ? layout : null;
	}

	/// <summary>Esquinas de la previsualización actual.</summary>
	public IReadOnlyList<FloorCorner> ReferenceCorners
	{
		get { return Reference.Corners; }
	}

	/// <summary>Información de vanos de la previsualización para la dirección indicada.</summary>
	public FloorSpanInfo SpanInfo(FootingBarDirection direction)
	{
		// ComputePlan fills both AlongX and AlongY before any early return, so these two keys are
		// always present.
		return Reference.Spans[direction];
	}

	private FloorPlanResult Reference
	{
		// Computed lazily on first read after an invalidation and reused until InvalidateReference
		// is called.
		get { return _reference ?? (_reference = ComputePlan(_outline)); }
	}

	internal void InvalidateReference()
	{
		_reference = null;
	}

	private FloorPlanResult ComputePlan(SlabOutline outline)
	{
		FloorPlanResult result = new FloorPlanResult
		{
			Plan = new SlabRebarPlan { Outline = outline, ThicknessMm = outline?.ThicknessMm ?? 0.0 }
		};
		// Spans are analysed before the outline is validated, so SpanInfo has data even when no
		// bars are placed.
		result.Spans[FootingBarDirection.AlongX] = AnalyzeSpans(outline, true);
		result.Spans[FootingBarDirection.AlongY] = AnalyzeSpans(outline, false);
		SlabRebarPlan plan = result.Plan;
		// Returning here leaves Layouts empty and adds only the note, so the plan has no bar sets.
		if (outline == null || SlabScan.CleanRing(outline.Boundary).Count < 3 || outline.ThicknessMm <= 0.0)
		{
			plan.Notes.Add("No se pudo leer el contorno o el espesor de la losa; no se colocó armado.");
			return result;
		}
		plan.Notes.AddRange(outline.ReadNotes);
		if (outline.SupportsRead && outline.Supports.Count == 0)
		{
			plan.Notes.Add(EdgesAsSupports
				? "No se detectaron vigas, muros ni columnas bajo la losa: los bastones se colocan en sus bordes, tratados como apoyos extremos."
				: "No se detectaron vigas, muros ni columnas bajo la losa: no hay apoyos para los bastones.");
		}

		// Primero la malla inferior; en la superior la repartición va al final, para
		// colocarla bajo los bastones ya calculados.
		List<(FloorMatConfig Mat, FloorBarConfig Config)> layers = new List<(FloorMatConfig, FloorBarConfig)>
				{
					(BottomMat, BottomMat.OuterConfig),
					(BottomMat, BottomMat.InnerConfig)
				};
		// The stable sort moves distribution layers after the others and keeps outer before inner
		// when both have the same mode.
		foreach (FloorBarConfig config in new[] { TopMat.OuterConfig, TopMat.InnerConfig }
			.OrderBy(c => c.Mode == FloorTopMode.Distribution ? 1 : 0))
		{
			layers.Add((TopMat, config));
		}
		foreach ((FloorMatConfig mat, FloorBarConfig config) in layers)
		{
			// The shared Layouts dictionary is passed in, so a top layer can read the already
			// computed bottom layout of its direction when placing bars between bent-up bars.
			result.Layouts[config] = config.IsPlaced
				? ComputeLayer(mat, config, outline, plan, result.Layouts)
				: new FloorLayerLayout { Mat = mat.Mat, Direction = config.Direction, Role = config.Role, Mode = FloorTopMode.None };
		}
		if (HasCornerBars)
		{
			AddCornerReinforcement(outline, result);
		}

		if (plan.BarSets.Count > ManySetsThreshold)
		{
			// Avisa cuando la creación del modelo puede tardar (cada conjunto es una barra en Revit).
			plan.Notes.Add(
				$"El armado de esta losa genera {plan.BarSets.Count} conjuntos de barras (contorno irregular, " +
				"huecos, bastones o empalmes): la creación en Revit puede tardar.");
		}
		return result;
	}

	/// <summary>
	/// Computes one layer of one mat. It checks the vertical fit, derives edge offsets and the
	/// positions across the slab, then cuts each position line into pieces. Pieces are appended to
	/// plan.BarSets and warnings to plan.Notes. Counters and totals are gathered in the returned
	/// layout.
	/// </summary>
	private FloorLayerLayout ComputeLayer(FloorMatConfig mat, FloorBarConfig config, SlabOutline outline, SlabRebarPlan plan,
		Dictionary<FloorBarConfig, FloorLayerLayout> layouts)
	{
		List<string> notes = plan.Notes;
		double thickness = outline.ThicknessMm;
		double diameter = config.Diameter;
		bool alongX = config.Direction == FootingBarDirection.AlongX;
		FloorTopMode mode = config.Mode;
		string label = MatName(mat) + " · " + config.ShortName;

		FloorLayerLayout layout = new FloorLayerLayout
		{
			Mat = mat.Mat,
			Direction = config.Direction,
			Role = config.Role,
			Mode = mode,
			DiameterMm = diameter,
			LapMm = LapLengthFor(diameter),
			DevelopmentMm = DevelopmentFor(diameter, mat.Mat)
		};
		// Without a bar type or with mode None, the layout keeps only its diameter, lap and
		// development values and has no positions.
		if (config.BarType == null || mode == FloorTopMode.None)
		{
			return layout;
		}

		double elevation = Elevation(mat, config, thickness);
		layout.ElevationMm = elevation;
		// The bar must lie between the bottom and top covers, with 0.01 mm of tolerance. For
		// example, with thickness 200, covers of 25 and diameter 12, the elevation must lie
		// between 31 and 169.
		if (elevation - diameter / 2.0 < BottomCover - 0.01
			|| elevation + diameter / 2.0 > thickness - TopCover + 0.01)
		{
			notes.Add(label + ": no cabe en el espesor de la losa (" + FormatLengthWithUnit(thickness) + ") con los recubrimientos indicados; no se colocó.");
			return layout;
		}
		double leg = LegLength(mat, config, thickness, label, notes);
		layout.LegMm = leg;
		// Legs at openings are used only when bars are cut at openings and opening legs are
		// enabled. Otherwise bars end straight at openings.
		bool legsHere = leg > 0.0 && CutAtOpenings && OpeningLegs;

		double nest = EdgeNest(mat, config, thickness);
		// side and opening are offsets from the outline or opening edge to the bar axis. Both add
		// the cover and half the diameter, and side also adds the leg nesting.
		double side = SideCover + diameter / 2.0 + nest;
		double opening = OpeningCover + diameter / 2.0 + (legsHere ? nest : 0.0);

		SlabScan.Bounds(outline, out double minX, out double minY, out double maxX, out double maxY);
		double spanStart = alongX ? minY : minX;
		double spanEnd = alongX ? maxY : maxX;
		double barLength = spanEnd - spanStart;
		FloorBarConfig other = mat.Other(config);
		// When the other direction of the same mat has legs, the outermost lines of this layer are
		// pushed inward past that bar. usable then takes whichever offset is larger.
		double otherExtent = other.IsPlaced && LegLength(mat, other, thickness, null, null) > 0.0
			? EdgeNest(mat, other, thickness) + other.Diameter : 0.0;
		double usable = Math.Max(side, SideCover + otherExtent + diameter / 2.0);
		double lineStart = spanStart + usable;
		double lineEnd = spanEnd - usable;

		// A non-positive spacing stops here, before MakeRun would divide by it.
		if (config.Spacing <= 0.0)
		{
			return layout;
		}
		List<PositionRun> runs = new List<PositionRun>();
		if (mode == FloorTopMode.Distribution)
		{
			// Repartición o temperatura bajo los bastones de la otra dirección: se coloca
			// únicamente en las zonas que ellos cubren.
			List<PositionRun> raw = new List<PositionRun>();
			foreach ((double zoneStart, double zoneEnd) in DistributionZones(
				plan.BarSets, mat.Mat, other.Direction, config.Spacing))
			{
				// Each zone is shrunk by DistributionInset at both ends and clipped to the usable
				// line range. Zones shorter than the 0.5 mm tolerance after clipping are dropped.
				double runStart = Math.Max(zoneStart + DistributionInset, lineStart);
				double runEnd = Math.Min(zoneEnd - DistributionInset, lineEnd);
				if (runEnd >= runStart - 0.5)
				{
					raw.Add(MakeRun(runStart, Math.Max(runStart, runEnd), config.Spacing));
				}
			}
			layout.ZoneCount = raw.Count;
			if (raw.Count == 0)
			{
				notes.Add(label + ": no hay bastones en la otra dirección bajo los que colocar la repartición; no se colocó.");
				return layout;
			}
			runs = raw;
		}
		else if (lineEnd - lineStart <= 0.5)
		{
			// A slab too narrow for a full run still gets one central line, provided the bar
			// length leaves room for the side offset on both edges.
			if (barLength - 2.0 * side < 0.0)
			{
				notes.Add(label + ": no cabe en planta con los recubrimientos indicados; no se colocó.");
				return layout;
			}
			// Una sola línea de barras en el centro de la losa.
			runs.Add(new PositionRun((spanStart + spanEnd) / 2.0, 0.0, 1));
		}
		else
		{
			runs.Add(MakeRun(lineStart, lineEnd, config.Spacing));
		}

		// Con camellas en la malla inferior de la misma dirección, las barras superiores van
		// solo entre ellas: una posición de cada dos de la capa inferior.
		FloorBarConfig bottomRef = BottomMat.Get(config.Direction);
		// Example: if the bottom layer has 9 positions at 150 starting at 50, the top layer gets
		// (9 + 1) / 2 = 5 positions at 300 starting at 50. This replaces the runs computed above.
		if (mat.Mat == FootingMat.Top && bottomRef.IsBentUp && (mode == FloorTopMode.SupportBars || mode == FloorTopMode.Continuous))
		{
			if (layouts.TryGetValue(bottomRef, out FloorLayerLayout bottomLayout)
				&& bottomLayout.Fits && bottomLayout.PositionCount > 1 && bottomLayout.SpacingMm > 0.0)
			{
				runs.Clear();
				runs.Add(new PositionRun(bottomLayout.FirstPositionMm, 2.0 * bottomLayout.SpacingMm,
					(bottomLayout.PositionCount + 1) / 2));
				layout.BetweenBentUp = true;
			}
		}

		bool bentUp = config.IsBentUp;
		// Bent-up bars alternate two profiles (i % 2), so a piece can only continue the group from
		// two positions back. Straight bars continue the group from the previous position.
		int stride = bentUp ? 2 : 1;
		double topBend = bentUp ? BentUpTopElevation(config, thickness) : 0.0;
		if (bentUp && topBend - elevation < diameter)
		{
			notes.Add(label + ": no hay altura para doblar las camellas en el espesor de la losa; las barras quedan rectas.");
			bentUp = false;
		}
		// The neighbour extension applies only to bent-up bars, and only at the ends chosen in the
		// side option of this direction.
		double neighbourExtension = bentUp ? NeighbourExtensionMm(alongX) : 0.0;
		FloorExtendSideOption sideRef = alongX ? ExtendSideX : ExtendSideY;
		double extendStart = sideRef.AtStart ? neighbourExtension : 0.0;
		double extendEnd = sideRef.AtEnd ? neighbourExtension : 0.0;
		layout.NeighbourExtensionMm = neighbourExtension;

		int total = runs.Sum(r => r.Count);
		// Too many positions abandon the layer before any scanning is done.
		if (total > MaxPositions)
		{
			notes.Add($"{label}: la separación indicada genera más de {MaxPositions} barras; no se colocó.");
			return layout;
		}
		layout.Fits = true;
		layout.PositionCount = total;
		// The reported spacing comes from the first run with more than one position, or 0 when
		// every run is a single line.
		layout.SpacingMm = runs.Where(r => r.Count > 1).Select(r => r.Spacing).DefaultIfEmpty(0.0).First();
		layout.FirstPositionMm = runs[0].First;

		List<SlabScan.Edge> edges = SlabScan.BuildEdges(outline, alongX, CutAtOpenings);
		// Pieces shorter than this are discarded. With diameter 12 the limit is 120 mm, unless
		// MinSpanMm is larger.
		double minBar = Math.Max(MinSpanMm, 10.0 * diameter);
		SlabBarRole pieceRole = mode == FloorTopMode.Distribution ? SlabBarRole.Distribution
			: (mode == FloorTopMode.SupportBars ? SlabBarRole.SupportTop : SlabBarRole.Continuous);

		List<PieceGroup> finished = new List<PieceGroup>();
		foreach (PositionRun run in runs)
		{
			List<PieceGroup> open = new List<PieceGroup>();
			for (int i = 0; i < run.Count; i++)
			{
				// Solo las piezas de la posición i - stride pueden unirse; los grupos más
				// antiguos ya no se reanudan y se cierran aquí.
				for (int k = open.Count - 1; k >= 0; k--)
				{
					// Groups whose last position is older than i - stride can no longer grow, so
					// they are moved to finished.
					if (open[k].LastIndex + stride < i)
					{
						finished.Add(open[k]);
						open.RemoveAt(k);
					}
				}
				double position = run.First + i * run.Spacing;
				List<SlabScan.Span> inside = SlabScan.InsideIntervals(edges, position);
				List<SupportInterval> supports = SupportIntervals(outline, alongX, position);
				bool any = false;
				bool withoutSupport = false;
				bool flat = bentUp;
				foreach (SlabScan.Span raw in SlabScan.Spans(edges, position, side, opening))
				{
					// Spans are already trimmed by the covers. The untrimmed inside interval that
					// contains the span's midpoint gives rawStart and rawEnd. If no interval
					// matches, the default span has End equal to Start and the trimmed ends are
					// used.
					double midOpening = (raw.Start + raw.End) / 2.0;
					SlabScan.Span round = inside.FirstOrDefault(r =>
						r.Start <= midOpening && midOpening <= r.End);
					double rawStart = round.End > round.Start ? round.Start : raw.Start;
					double rawEnd = round.End > round.Start ? round.End : raw.End;
					// Apoyos que tocan el tramo de la barra.
					List<SupportInterval> pieceSupports = supports
						.Where(c => c.B >= rawStart - 10.0 && c.A <= rawEnd + 10.0).ToList();
					double start = raw.Start;
					double end = raw.End;
					if (AnchorInEdgeSupports && pieceSupports.Count > 0)
					{
						start = AnchorStart(start, raw.StartOnOpening, rawStart, pieceSupports, side);
						end = AnchorEnd(end, raw.EndOnOpening, rawEnd, pieceSupports, side);
					}
					if (end - start < minBar)
					{
						layout.DiscardedSpans++;
						continue;
					}
					// Ends on the outline always get the leg. Ends on an opening get it only when
					// legs at openings are active.
					double legStart = raw.StartOnOpening ? (legsHere ? leg : 0.0) : leg;
					double legEnd = raw.EndOnOpening ? (legsHere ? leg : 0.0) : leg;
					// Zero-width supports at both ends of the interval let support bars and
					// bent-up bars anchor at the outline when no real support crosses the line.
					if (pieceSupports.Count == 0 && EdgesAsSupports && (mode == FloorTopMode.SupportBars || flat))
					{
						// Una barra que no toca ningún apoyo se puede anclar en los extremos
						// del contorno si la opción está activa.
						pieceSupports.Add(new SupportInterval(rawStart, rawStart));
						pieceSupports.Add(new SupportInterval(rawEnd, rawEnd));
					}
					// Counted per line, so a line that yields no pieces at all is reported as
					// lacking supports.
					if (!flat && mode == FloorTopMode.SupportBars && pieceSupports.Count == 0)
					{
						// Sin ningún apoyo en el tramo no hay bastón que colocar.
						withoutSupport = true;
						continue;
					}
					List<FloorPiece> pieces = flat
						? BentUpPieces(start, end, raw.StartOnOpening, raw.EndOnOpening,
							legStart, legEnd, pieceSupports, rawStart, rawEnd, diameter, thickness,
							elevation, topBend, i % 2, side, extendStart, extendEnd, layout)
						: (mode == FloorTopMode.SupportBars
							? SupportPieces(start, end, legStart, legEnd, pieceSupports, rawStart, rawEnd,
								diameter, thickness, minBar, layout)
							: SplitPreferred(start, end, legStart, legEnd, MaxBarLength, layout.LapMm,
								PreferredSplices ? SplicePoints(pieceSupports, mat.Mat == FootingMat.Bottom) : null,
								0, 1));
					foreach (FloorPiece piece in pieces)
					{
						any = true;
						layout.PieceCount++;
						layout.TotalLengthMm += piece.DevelopedLength;
						// A bar split into several pieces is counted once, on its first piece.
						if (piece.Total > 1 && piece.Index == 0)
						{
							layout.SplicedBars++;
						}
						layout.MaxPiecesPerBar = Math.Max(layout.MaxPiecesPerBar, piece.Total);

						// A piece joins an open group only if that group ended exactly stride
						// positions back and holds an equal piece. Otherwise it starts a new
						// group.
						PieceGroup match = open.FirstOrDefault(g => g.LastIndex == i - stride && g.Piece.SameAs(piece));
						if (match != null)
						{
							match.LastIndex = i;
							match.Count++;
						}
						else
						{
							open.Add(new PieceGroup
							{
								Piece = piece, Run = run, Stride = stride,
								FirstIndex = i, LastIndex = i, Count = 1
							});
						}
					}
				}
				if (any)
				{
					layout.PositionsWithBars++;
				}
				if (any && flat)
				{
					layout.BentUpLines++;
				}
				else if (withoutSupport)
				{
					layout.LinesWithoutSupports++;
				}
			}
			// Groups never continue across runs, so every group still open is closed at the end of
			// its run.
			finished.AddRange(open);
		}

		if (layout.DiscardedSpans > 0)
		{
			notes.Add($"{label}: se omitieron {layout.DiscardedSpans} tramo(s) de barra más cortos que {FormatLengthWithUnit(minBar)} (junto a esquinas, bordes inclinados o huecos).");
		}
		if (layout.LinesWithoutSupports > 0)
		{
			notes.Add(
				$"{label}: {layout.LinesWithoutSupports} línea(s) de barra no cruzan ningún apoyo y quedan sin bastón " +
				"(activa «Bordes sin apoyo detectado como apoyos» o usa malla continua).");
		}
		// Fits was set before scanning, and it is reset here when no position produced a piece.
		if (layout.PositionsWithBars == 0)
		{
			layout.Fits = false;
			notes.Add(label + ": ninguna barra cabe dentro del contorno con los recubrimientos y apoyos indicados; no se colocó.");
			return layout;
		}

		// Sets are ordered by their first position and then by their start along the bar.
		foreach (PieceGroup group in finished.OrderBy(g => g.Run.First + g.FirstIndex * g.Run.Spacing)
			.ThenBy(g => g.Piece.Start))
		{
			FloorPiece piece = group.Piece;
			bool bent = piece.Profile != null;
			string description = label;
			if (bent)
			{
				// A bent-up piece whose first profile point is above the layer elevation rises at
				// its start (A). Otherwise it rises at its end (B).
				description += piece.Profile[0].Y > elevation + 1.0 ? " · camella A (sube al inicio)" : " · camella B (sube al final)";
			}
			else if (bentUp)
			{
				description += " · recta (vano corto)";
			}
			else if (pieceRole == SlabBarRole.SupportTop)
			{
				description += piece.GroupTotal > 1 ? $" · bastón {piece.Group + 1}/{piece.GroupTotal}" : " · bastón";
			}
			else if (pieceRole == SlabBarRole.Distribution)
			{
				description += " · bajo bastones";
			}
			if (layout.BetweenBentUp)
			{
				description += " (entre camellas)";
			}
			if (piece.Total > 1)
			{
				description += $" · pieza {piece.Index + 1}/{piece.Total}";
			}
			// Grouped positions are stride apart, so the spacing of a bent-up set is twice the run
			// spacing.
			plan.BarSets.Add(new SlabBarSet
			{
				Description = description,
				Mat = mat.Mat,
				Direction = config.Direction,
				Role = bent ? SlabBarRole.BentUp : pieceRole,
				Profile = piece.Profile,
				BarTypeId = config.BarType.TypeId,
				DiameterMm = diameter,
				ElevationMm = elevation,
				BarStartMm = piece.Start,
				BarEndMm = piece.End,
				StartLegMm = piece.StartLeg,
				EndLegMm = piece.EndLeg,
				FirstPositionMm = group.Run.First + group.FirstIndex * group.Run.Spacing,
				Count = group.Count,
				SpacingMm = group.Count > 1 ? group.Stride * group.Run.Spacing : 0.0
			});
			layout.SetCount++;
		}
		return layout;
	}

	/// <summary>Posiciones equiespaciadas de a hasta b, con separación no mayor que la
	/// indicada; si el tramo es nulo, una sola posición en el centro.</summary>
	private static PositionRun MakeRun(double a, double b, double maxSpacing)
	{
		// Example: a = 0, b = 1000, maxSpacing 300 gives count = ceil(3.33) = 4, a spacing of 250
		// and 5 positions. The 1e-6 tolerance keeps an exact multiple such as 1000 / 250 at 4
		// intervals instead of 5.
		double span = b - a;
		if (span <= 0.5)
			return new PositionRun((a + b) / 2.0, 0.0, 1);
		int count = Math.Max(1, (int)Math.Ceiling(span / maxSpacing - 1e-6));
		return new PositionRun(a, span / count, count + 1);
	}

	/// <summary>Zonas a lo largo de las líneas de repartición cubiertas por barras de la otra
	/// dirección: los bastones de la misma malla y los tramos altos de las camellas. Las zonas
	/// separadas por no más de una separación se unen.</summary>
	private static List<(double Start, double End)> DistributionZones(List<SlabBarSet> sets,
		FootingMat mat, FootingBarDirection otherDirection, double spacing)
	{
		List<(double Start, double End)> raw = new List<(double, double)>();
		foreach (SlabBarSet set in sets.Where(s => s.Direction == otherDirection))
		{
			// Support bars count only from the same mat, while bent-up bars count from either mat.
			if (set.Mat == mat && set.Role == SlabBarRole.SupportTop)
			{
				raw.Add((set.BarStartMm, set.BarEndMm));
			}
			else if (set.Role == SlabBarRole.BentUp && set.Profile != null)
			{
				// Only profile segments whose two ends lie within 1 mm of the highest point, the
				// raised part of the bar, form a zone.
				double top = set.Profile.Max(p => p.Y);
				for (int k = 0; k + 1 < set.Profile.Count; k++)
				{
					if (set.Profile[k].Y >= top - 1.0 && set.Profile[k + 1].Y >= top - 1.0)
					{
						raw.Add((set.Profile[k].X, set.Profile[k + 1].X));
					}
				}
			}
		}
		raw.Sort((p, q) => p.Start.CompareTo(q.Start));
		List<(double Start, double End)> merged = new List<(double, double)>();
		foreach ((double start, double end) in raw)
		{
			// After sorting by start, a zone that begins within one spacing of the previous end is
			// merged into it. For example, (0, 500) and (600, 900) with spacing 150 become (0,
			// 900).
			if (merged.Count > 0 && start <= merged[merged.Count - 1].End + spacing)
			{
				(double a, double b) = merged[merged.Count - 1];
				merged[merged.Count - 1] = (a, Math.Max(b, end));
			}
			else
			{
				merged.Add((start, end));
			}
		}
		return merged;
	}
}
