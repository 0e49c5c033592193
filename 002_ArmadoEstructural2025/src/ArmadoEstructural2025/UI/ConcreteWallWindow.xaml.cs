/*
 * Draws two WPF canvases from a ConcreteWallRebarViewModel and turns mouse and key input on the
 * section canvas into edits of that view model. Each paint clears its canvas and rebuilds it. The
 * section paint also sets _scale, _origin, _barRadiusPx and _barsOnScreen, which later hit tests,
 * snaps and model/screen conversions read. Input works in two modes: picking two bars to add a
 * stirrup, or sketch mode, where free stirrups are drawn and dragged and tie ends are placed on or
 * moved between bars. Transient state lives in private fields and is reset when the tool or
 * boundary changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.UI
{
    /// <summary>
    /// Dialog where the user arranges the reinforcement of a concrete wall: a section of the
    /// boundary element, where stirrups and ties are picked between longitudinal bars or sketched
    /// and edited, and an elevation of the wall with its stories, boundary stirrup runs, web bars
    /// and openings.
    /// </summary>
    public partial class ConcreteWallWindow : Window
    {
        /// <summary>
        /// A bar counts as hit within the larger of this value and its drawn radius plus 3 px. A
        /// click within this many pixels of the first draft vertex also closes the draft.
        /// </summary>
        private const double MinHitTolerance = 10.0;
        /// <summary>
        /// A press within this many screen pixels of a vertex or tie end grabs it.
        /// </summary>
        private const double VertexHitPx = 8.0;
        /// <summary>
        /// Largest distance in pixels from a shape edge that still counts as a hit for edge
        /// selection and vertex insertion.
        /// </summary>
        private const double EdgeHitPx = 6.0;
        /// <summary>
        /// Snap reach in pixels. SnapSketchPoint divides it by _scale to get a model tolerance,
        /// e.g. 8 px at 0.5 px per mm gives 16 mm.
        /// </summary>
        private const double SnapPx = 8.0;
        /// <summary>
        /// Side length in pixels of the square handles drawn on vertices and tie ends.
        /// </summary>
        private const double HandleSizePx = 9.0;
        /// <summary>
        /// Supplies all geometry and receives every edit. The constructor rejects null because
        /// every handler dereferences it.
        /// </summary>
        private readonly ConcreteWallRebarViewModel _vm;
        private Point _mouse;
        /// <summary>
        /// Pixels per model millimetre in the section, recomputed by DrawSection. It stays zero
        /// until the first section paint, which is why the sketch handlers bail out when it is not
        /// positive.
        /// </summary>
        private double _scale;
        /// <summary>
        /// Screen position of the section's model origin, the centre of the boundary element. Model
        /// Y grows upward while screen Y grows downward.
        /// </summary>
        private Point _origin;
        /// <summary>
        /// Drawn radius of the longitudinal bars in pixels, set by DrawSection and reused to widen
        /// bar hit and snap tolerances.
        /// </summary>
        private double _barRadiusPx;

        // Editing-sketch state (interior elements of the boundary ends).
        private readonly List<Point> _draft = new List<Point>();
        /// <summary>
        /// Alignment and ortho guide segments in model coordinates, rebuilt on every
        /// SnapSketchPoint call and drawn dashed.
        /// </summary>
        private readonly List<Tuple<Point, Point>> _guides = new List<Tuple<Point, Point>>();
        /// <summary>
        /// Selected interior stirrup or tie. DrawSection drops it when the view model no longer
        /// lists the shape.
        /// </summary>
        private StirrupShape _selectedShape;
        private StirrupShape _hoverShape;
        /// <summary>
        /// Index into GetEditPoints of the hovered shape, -1 when none. _hoverEdge likewise indexes
        /// the edge that starts at that vertex.
        /// </summary>
        private int _hoverVertex = -1;
        private int _hoverEdge = -1;
        /// <summary>
        /// Model point on the hovered edge where a click would insert a new vertex.
        /// </summary>
        private Point _hoverEdgePoint;
        /// <summary>
        /// True while a vertex is being dragged with the mouse captured.
        /// </summary>
        private bool _isDragging;
        private int _dragVertex = -1;
        /// <summary>
        /// Vertex position before the drag, put back on cancel or when the result would be
        /// degenerate.
        /// </summary>
        private Point _dragOriginal;
        /// <summary>
        /// Bar index chosen as the first end of a new tie, -1 while no tie is being started.
        /// </summary>
        private int _tieStartBar = -1;
        // Drag state of an existing tie: one end is moved onto another bar.
        private bool _isDraggingTie;
        private int _dragTieEnd = -1;       // end index (0/1) of the tie being dragged
        private int _tieDragTargetBar = -1; // candidate bar under the cursor, -1 = none
        /// <summary>
        /// Snapped model point previewed under the cursor. Null hides the snap marker, and
        /// DrawTieRubberBand then falls back to the raw mouse position.
        /// </summary>
        private Point? _sketchCursor;
        /// <summary>
        /// Kind of the most recent snap. It picks the marker shape, and Close suppresses both the
        /// marker and the closing preview line.
        /// </summary>
        private SnapKind _snapKind = SnapKind.None;

        /// <summary>
        /// Close is set only while the cursor rests on the first vertex of a draft with at least
        /// three points.
        /// </summary>
        private enum SnapKind { None, Grid, Bar, Align, Ortho, Close }

        /// <summary>
        /// Pixels kept clear on every side of the section drawing when the scale is fitted.
        /// </summary>
        private const double SectionMargin = 56.0;
        /// <summary>
        /// First bar picked in two-point mode. It never holds more than one index, because the
        /// second pick creates the stirrup and clears the list.
        /// </summary>
        private readonly List<int> _pendingBars = new List<int>();
        /// <summary>
        /// Screen centres of the bars from the last section paint, in GetBarPositions order, so an
        /// index found by a hit test is also a bar index.
        /// </summary>
        private readonly List<Point> _barsOnScreen = new List<Point>();
        /// <summary>
        /// Screen rectangles of the stories in the elevation, indexed like stories, used to turn a
        /// click into SelectedStoryIndex.
        /// </summary>
        private readonly List<Rect> _storyBands = new List<Rect>();
        /// <summary>
        /// Bar under the cursor, or -1. It is also the target end of tie rubber bands and of the
        /// pick line.
        /// </summary>
        private int _hoverBar = -1;

        private const string NoBoundaryStatus =
            "No hay elementos de borde: actívalos en la pestaña Elemento de borde para editar estribos y grapas.";

        /// <summary>
        /// Shared brushes are built once and frozen by MakeBrush, so every drawn shape can reuse
        /// them.
        /// </summary>
        private static readonly Brush GuideBrush = MakeBrush(139, 92, 246);
        private static readonly Brush CloseBrush = MakeBrush(14, 159, 110);
        private static readonly Brush ConcreteFill = MakeBrush(229, 231, 235);
        private static readonly Brush ConcreteStroke = MakeBrush(156, 163, 175);
        private static readonly Brush CoverStroke = MakeBrush(196, 201, 209);
        private static readonly Brush StirrupStroke = MakeBrush(30, 111, 217);
        private static readonly Brush InteriorStroke = MakeBrush(14, 159, 110);
        private static readonly Brush PendingBrush = MakeBrush(245, 158, 11);
        private static readonly Brush BarFill = MakeBrush(55, 65, 81);
        private static readonly Brush WebBarFill = MakeBrush(14, 116, 144);
        private static readonly Brush HorizontalStroke = MakeBrush(219, 39, 119);
        private static readonly Brush HoverFill = MakeBrush(30, 111, 217);
        private static readonly Brush DimBrush = MakeBrush(107, 114, 128);
        private static readonly Brush LevelStroke = MakeBrush(156, 163, 175);
        private static readonly Brush SlabFill = MakeBrush(209, 213, 219);
        private static readonly Brush SelectedStoryFill = MakeBrush(232, 241, 252);
        private static readonly Brush TextFill = MakeBrush(31, 41, 55);
        private static readonly Brush ConfinedStroke = MakeBrush(217, 119, 6);
        private static readonly Brush ConfinedFill = MakeBrush(254, 243, 199);
        private static readonly Brush OpeningFill = Brushes.White;

        public ConcreteWallWindow(ConcreteWallRebarViewModel viewModel)
        {
            _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
            DataContext = _vm;
            _vm.PreviewChanged += ViewModel_PreviewChanged;
            _vm.PropertyChanged += ViewModel_PropertyChanged;
            // LostMouseCapture is subscribed here so that a drag is still ended when the canvas
            // loses capture without a button release.
            SectionCanvas.LostMouseCapture += SectionCanvas_LostMouseCapture;
            // Painting waits for Loaded because RedrawAll does nothing before the window is loaded
            // and the canvases have a size.
            Loaded += (s, e) => RedrawAll();
            // Unsubscribing on close drops the view model's delegates to this window, so it stops
            // repainting a closed window and no longer keeps it reachable.
            Closed += (s, e) =>
            {
                _vm.PreviewChanged -= ViewModel_PreviewChanged;
                _vm.PropertyChanged -= ViewModel_PropertyChanged;
            };
        }

        /// <summary>
        /// The end boundary is drawn only when it is the sole boundary. With both present the start
        /// is drawn and the title says the end is symmetric.
        /// </summary>
        private bool ShowsEnd => !_vm.HasStartBoundary && _vm.HasEndBoundary;

        /// <summary>
        /// Any preview change reported by the view model repaints both canvases.
        /// </summary>
        private void ViewModel_PreviewChanged(object sender, EventArgs e)
        {
            RedrawAll();
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A change of tool or of boundary availability abandons picks, drafts and drags,
                // so no half-built element carries over.
                case nameof(ConcreteWallRebarViewModel.IsTwoPointsMode):
                case nameof(ConcreteWallRebarViewModel.IsSketchMode):
                case nameof(ConcreteWallRebarViewModel.IsClosedStirrupTool):
                case nameof(ConcreteWallRebarViewModel.IsTieTool):
                case nameof(ConcreteWallRebarViewModel.HasAnyBoundary):
                    // Changing the tool or the boundary starts a fresh selection/creation.
                    _hoverBar = -1;
                    _pendingBars.Clear();
                    ResetSketchState();
                    DrawSection();
                    break;
                // A new bar count renumbers the bars, so a pending pick could name a different or
                // missing bar. It is dropped.
                case nameof(ConcreteWallRebarViewModel.BarsAlongX):
                case nameof(ConcreteWallRebarViewModel.BarsAlongY):
                    CancelPending(null);
                    break;
            }
        }

        /// <summary>
        /// Repaints the section and the elevation.
        /// </summary>
        private void RedrawAll()
        {
            // Before Loaded the canvases have no size, and both draw methods would bail out
            // anyway.
            if (!IsLoaded)
            {
                return;
            }
            DrawSection();
            DrawElevation();
        }

        private void UndoStirrup_Click(object sender, RoutedEventArgs e)
        {
            // Undo first takes back draft vertices. Only with an empty draft does it ask the view
            // model to remove the last stirrup.
            if (_draft.Count > 0)
            {
                RemoveLastDraftVertex();
                return;
            }
            CancelPending(null);
            _vm.UndoLastStirrup();
        }

        private void ClearStirrups_Click(object sender, RoutedEventArgs e)
        {
            // Pending picks and sketch state are cleared before the view model removes the shapes,
            // so no selection is left pointing at a deleted stirrup.
            CancelPending(null);
            ResetSketchState();
            _vm.ClearInteriorStirrups();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Local interaction state is discarded before the view model restores its defaults.
            // The status text is written last, so it is what the user sees.
            CancelPending(null);
            ResetSketchState();
            _vm.Reset();
            _vm.StatusText = "Valores de armado restablecidos.";
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // A failed validation keeps the dialog open and shows the message both in the status
            // text and in a warning box.
            if (!_vm.Validate(out string error))
            {
                _vm.StatusText = error;
                MessageBox.Show(this, error, "Armado Estructural", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Setting DialogResult closes a window shown with ShowDialog and reports acceptance to
            // the caller.
            DialogResult = true;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // In sketch mode with boundaries, every key goes to HandleSketchKey, whose result
            // decides whether the key is consumed. Outside it, only Escape with a pending pick is
            // handled.
            if (_vm.IsSketchMode && _vm.HasAnyBoundary)
            {
                e.Handled = HandleSketchKey(e.Key);
                return;
            }
            if (e.Key == Key.Escape && _pendingBars.Count > 0)
            {
                CancelPending("Selección cancelada.");
                e.Handled = true;
            }
        }

        /// <summary>
        /// A resize changes the fitted scale, so the section is redrawn, which also refreshes the
        /// bar positions used for hit testing.
        /// </summary>
        private void SectionCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawSection();
        }

        private void SectionCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // The raw position is kept for pick and tie lines drawn when no bar is hovered.
            _mouse = e.GetPosition(SectionCanvas);
            // Without boundary elements there are no bars to pick, so only a leftover hover
            // highlight is cleared.
            if (!_vm.HasAnyBoundary)
            {
                if (_hoverBar >= 0)
                {
                    _hoverBar = -1;
                    DrawSection();
                }
                return;
            }
            if (_vm.IsSketchMode)
            {
                SketchMouseMove(_mouse);
                return;
            }
            int bar = HitTestBar(_mouse);
            // The canvas is repainted when the hovered bar changes, and on every move while a pick
            // is pending, because the dashed line from the first bar follows the mouse.
            if (bar != _hoverBar || _pendingBars.Count > 0)
            {
                _hoverBar = bar;
                DrawSection();
            }
        }

        private void SectionCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            _hoverBar = -1;
            // During a vertex drag the mouse is captured, so leaving the canvas keeps the drag
            // cues. Otherwise the sketch hover cues are cleared.
            if (_vm.IsSketchMode && !_isDragging)
            {
                _sketchCursor = null;
                _hoverShape = null;
                _hoverVertex = -1;
                _hoverEdge = -1;
                _guides.Clear();
            }
            DrawSection();
        }

        private void SectionCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Without boundaries a click only explains how to enable them.
            if (!_vm.HasAnyBoundary)
            {
                _vm.StatusText = NoBoundaryStatus;
                return;
            }
            Point position = e.GetPosition(SectionCanvas);
            if (_vm.IsSketchMode)
            {
                // ClickCount is passed on so a double click can close a draft.
                SketchMouseDown(position, e.ClickCount);
                e.Handled = true;
                return;
            }
            int bar = HitTestBar(position);
            if (bar < 0)
            {
                // The hint appears only when nothing is pending, so the prompt for the second bar
                // stays visible.
                if (_pendingBars.Count == 0)
                {
                    _vm.StatusText = "Haz clic sobre una barra longitudinal del elemento de borde.";
                }
                return;
            }
            HandleTwoPointsClick(bar);
            DrawSection();
            e.Handled = true;
        }

        private void SectionCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Mouse-up matters only for sketch drags. Two-point mode acts on mouse-down alone.
            if (_vm.IsSketchMode && _vm.HasAnyBoundary)
            {
                SketchMouseUp();
                e.Handled = true;
            }
        }

        private void SectionCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_vm.HasAnyBoundary)
            {
                return;
            }
            if (_vm.IsSketchMode)
            {
                SketchRightClick(e.GetPosition(SectionCanvas));
                e.Handled = true;
                return;
            }
            // Outside sketch mode, a right click only cancels a pending first bar.
            if (_pendingBars.Count > 0)
            {
                CancelPending("Selección cancelada.");
                e.Handled = true;
            }
        }

        /// <summary>
        /// Losing capture, e.g. to another window, commits an ongoing drag as if the button had
        /// been released. The End methods clear their flags before releasing capture, so the
        /// LostMouseCapture they raise themselves returns early.
        /// </summary>
        private void SectionCanvas_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isDraggingTie)
            {
                EndTieDrag(true);
                return;
            }
            if (_isDragging)
            {
                EndDrag(true);
            }
        }

        /// <summary>
        /// Runs two-point picking. The first click stores a bar, clicking the same bar again
        /// cancels, and a second, different bar sends the pair to TryAddStirrup. For example,
        /// clicking bar index 2 and then 5 passes {2, 5}.
        /// </summary>
        private void HandleTwoPointsClick(int bar)
        {
            if (_pendingBars.Count == 0)
            {
                _pendingBars.Add(bar);
                _vm.StatusText = $"Barra {bar + 1} seleccionada. Elige la segunda barra.";
                return;
            }
            if (bar == _pendingBars[0])
            {
                CancelPending("Selección cancelada.");
                return;
            }
            var pair = new List<int> { _pendingBars[0], bar };
            // The pick is cleared before the call, so the next click starts a new pair whatever
            // TryAddStirrup does.
            _pendingBars.Clear();
            _vm.TryAddStirrup(pair);
        }

        /// <summary>
        /// Returns early when nothing is pending, so callers can call it unconditionally without an
        /// extra repaint. A null status leaves the status text as it is.
        /// </summary>
        private void CancelPending(string status)
        {
            if (_pendingBars.Count == 0)
            {
                return;
            }
            _pendingBars.Clear();
            if (status != null)
            {
                _vm.StatusText = status;
            }
            DrawSection();
        }

        /// <summary>
        /// Returns the nearest drawn bar within tolerance, or -1. The tolerance is
        /// max(MinHitTolerance, radius + 3): a 4 px radius gives 10 px and a 12 px radius gives 15
        /// px. Positions come from the last DrawSection, so before the first paint no bar is found.
        /// </summary>
        private int HitTestBar(Point screenPoint)
        {
            double tolerance = Math.Max(MinHitTolerance, _barRadiusPx + 3.0);
            int best = -1;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < _barsOnScreen.Count; i++)
            {
                double distance = (_barsOnScreen[i] - screenPoint).Length;
                if (distance <= tolerance && distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }

        // ----- Sketch mode -----

        private void SketchMouseDown(Point screen, int clickCount)
        {
            // Sketch-mode press. The tie tool goes to TieMouseDown. Otherwise the steps are tried
            // in order: extend or close an open draft, grab a vertex, insert on the selected free
            // stirrup's edge, select by edge, clear the selection, start a new draft. Without a
            // scale, screen points cannot be turned into model points.
            if (_scale <= 0.0)
            {
                return;
            }
            if (_vm.IsTieTool)
            {
                TieMouseDown(screen);
                return;
            }
            if (_draft.Count > 0)
            {
                // A draft closes when it has at least three vertices and the press is a double
                // click or lands within MinHitTolerance of the first vertex.
                if (_draft.Count >= 3 && (clickCount >= 2 || IsNearFirstDraftVertex(screen)))
                {
                    FinishDraft();
                    return;
                }
                Point last = _draft[_draft.Count - 1];
                Point snapped = SnapSketchPoint(ToModel(screen), _draft, last);
                // A point within 0.5 mm of the last vertex is not added. This keeps the second
                // press of a double click on a short draft from duplicating the vertex the first
                // press placed.
                if ((snapped - last).Length > 0.5)
                {
                    _draft.Add(snapped);
                }
                UpdateDraftStatus();
                DrawSection();
                return;
            }
            // Vertex hits take priority over edges, so pressing on a corner drags it rather than
            // selecting or inserting.
            if (HitVertexAny(screen, out StirrupShape hitShape, out int hitVertex))
            {
                _selectedShape = hitShape;
                if (hitShape.IsTie)
                {
                    BeginTieDrag(hitVertex);
                    return;
                }
                BeginDrag(hitVertex);
                return;
            }
            // Only the selected free stirrup accepts insertion. The new vertex goes right after
            // the edge's start vertex and is dragged at once; a hit on edge 2 inserts at index 3.
            if (_selectedShape != null && _selectedShape.IsFree && HitEdge(_selectedShape, screen, out int edge, out Point edgePoint))
            {
                int insertAt = edge + 1;
                if (_vm.InsertVertex(_selectedShape, insertAt, edgePoint))
                {
                    BeginDrag(insertAt);
                }
                return;
            }
            if (HitEdgeAny(screen, out StirrupShape edgeShape))
            {
                SelectShape(edgeShape);
                return;
            }
            // A click on empty space first only clears the selection. The next empty click starts
            // a draft.
            if (_selectedShape != null)
            {
                _selectedShape = null;
                _vm.StatusText = "Selección quitada. Haz clic para empezar un estribo nuevo.";
                DrawSection();
                return;
            }
            // The first draft vertex snaps with no alignment references and no ortho origin.
            _draft.Add(SnapSketchPoint(ToModel(screen), Enumerable.Empty<Point>(), null));
            UpdateDraftStatus();
            DrawSection();
        }

        /// <summary>
        /// Tie-tool press. With a first bar chosen, a click on another bar creates the tie and
        /// selects it, the same bar cancels, and empty space only shows a hint. Otherwise the
        /// selected tie's ends are tested before bars: tie ends lie on bars, so pressing one drags
        /// it instead of starting a new tie.
        /// </summary>
        private void TieMouseDown(Point screen)
        {
            int bar = HitTestBar(screen);
            if (_tieStartBar >= 0)
            {
                if (bar < 0)
                {
                    _vm.StatusText = "Haz clic sobre la segunda barra (Esc o clic derecho cancela).";
                    return;
                }
                if (bar == _tieStartBar)
                {
                    CancelTieStart("Selección cancelada.");
                    return;
                }
                // The start bar is cleared whether or not AddTie returns a shape. A null result
                // leaves the selection unchanged.
                StirrupShape tie = _vm.AddTie(_tieStartBar, bar);
                _tieStartBar = -1;
                if (tie != null)
                {
                    _selectedShape = tie;
                }
                DrawSection();
                return;
            }
            if (_selectedShape != null && _selectedShape.IsTie && HitVertex(_selectedShape, screen, out int tieEnd))
            {
                BeginTieDrag(tieEnd);
                return;
            }
            // Pressing a bar starts a new tie and clears the selection, so the chosen bar is
            // highlighted as pending.
            if (bar >= 0)
            {
                _selectedShape = null;
                _tieStartBar = bar;
                _vm.StatusText = $"Barra {bar + 1} elegida. Haz clic en la segunda barra.";
                DrawSection();
                return;
            }
            // Away from bars, free stirrup vertices and the ends of visible ties can still be
            // grabbed with the tie tool.
            if (HitVertexAny(screen, out StirrupShape hitShape, out int hitVertex))
            {
                _selectedShape = hitShape;
                if (hitShape.IsTie)
                {
                    BeginTieDrag(hitVertex);
                    return;
                }
                BeginDrag(hitVertex);
                return;
            }
            if (HitEdgeAny(screen, out StirrupShape edgeShape))
            {
                SelectShape(edgeShape);
                return;
            }
            _selectedShape = null;
            _vm.StatusText = "Haz clic sobre una barra longitudinal para empezar la grapa.";
            DrawSection();
        }

        /// <summary>
        /// Sketch-mode hover, in priority order: tie-end drag, vertex drag, tie being started, open
        /// draft, idle hover. Each branch updates the preview cursor, snap kind and status before
        /// repainting.
        /// </summary>
        private void SketchMouseMove(Point screen)
        {
            if (_scale <= 0.0)
            {
                return;
            }
            Point model = ToModel(screen);
            if (_isDraggingTie && _selectedShape != null)
            {
                // The other end of the tie stays on its bar. Hovering that same bar yields no
                // target, so both ends are never offered the same bar.
                int fixedBar = _selectedShape.BarIndices[1 - _dragTieEnd];
                int bar = HitTestBar(screen);
                _tieDragTargetBar = bar == fixedBar ? -1 : bar;
                _hoverBar = _tieDragTargetBar;
                _sketchCursor = model;
                _snapKind = _tieDragTargetBar >= 0 ? SnapKind.Bar : SnapKind.None;
                _vm.StatusText = _tieDragTargetBar >= 0
                    ? $"Suelta para mover el extremo a la barra {_tieDragTargetBar + 1}."
                    : "Lleva el extremo hasta otra barra longitudinal.";
                DrawSection();
                return;
            }
            if (_isDragging && _selectedShape != null)
            {
                // Vertex indices wrap, so vertex 0's previous neighbour is the last vertex. The
                // dragged vertex aligns to both neighbours, and Shift locks it orthogonally from
                // the previous one. MoveVertex updates the shape on every move; EndDrag later
                // decides whether the position is kept.
                List<Point> vertices = _selectedShape.Vertices;
                int count = vertices.Count;
                Point previous = vertices[(_dragVertex - 1 + count) % count];
                Point next = vertices[(_dragVertex + 1) % count];
                Point snapped = SnapSketchPoint(model, new[] { previous, next }, previous);
                _sketchCursor = snapped;
                _vm.StatusText = $"Vértice {_dragVertex + 1}: {FormatPoint(snapped)}";
                _vm.MoveVertex(_selectedShape, _dragVertex, snapped);
                return;
            }
            if (_tieStartBar >= 0)
            {
                _hoverBar = HitTestBar(screen);
                _sketchCursor = model;
                // The bar snap cue is shown only for a bar other than the start bar.
                _snapKind = _hoverBar >= 0 && _hoverBar != _tieStartBar ? SnapKind.Bar : SnapKind.None;
                DrawSection();
                return;
            }
            if (_draft.Count > 0)
            {
                // Near the first vertex, the cursor locks onto it and the status invites closing.
                // Elsewhere the cursor snaps against all draft vertices, and the status shows the
                // segment length and the position.
                if (_draft.Count >= 3 && IsNearFirstDraftVertex(screen))
                {
                    _guides.Clear();
                    _snapKind = SnapKind.Close;
                    _sketchCursor = _draft[0];
                    _vm.StatusText = "Haz clic para cerrar el estribo.";
                }
                else
                {
                    Point last = _draft[_draft.Count - 1];
                    _sketchCursor = SnapSketchPoint(model, _draft, last);
                    _vm.StatusText = "Tramo " + _vm.FormatLengthWithUnit((_sketchCursor.Value - last).Length) + " · " + FormatPoint(_sketchCursor.Value);
                }
                DrawSection();
                return;
            }

            // Idle hover: the previous hover cues are cleared, then hits are tested in priority
            // order, which also chooses the mouse cursor.
            _guides.Clear();
            _hoverShape = null;
            _hoverVertex = -1;
            _hoverEdge = -1;
            _hoverBar = -1;
            bool tieTool = _vm.IsTieTool;
            // With the tie tool, the selected tie's ends win over the bars beneath them. The
            // assignment to _hoverBar in the next test runs only with the tie tool, because &&
            // short-circuits; otherwise _hoverBar stays -1.
            if (tieTool && _selectedShape != null && _selectedShape.IsTie && HitVertex(_selectedShape, screen, out int tieEnd))
            {
                _hoverShape = _selectedShape;
                _hoverVertex = tieEnd;
                SectionCanvas.Cursor = Cursors.SizeAll;
            }
            else if (tieTool && (_hoverBar = HitTestBar(screen)) >= 0)
            {
                SectionCanvas.Cursor = Cursors.Hand;
            }
            else if (HitVertexAny(screen, out StirrupShape hitShape, out int hitVertex))
            {
                _hoverShape = hitShape;
                _hoverVertex = hitVertex;
                SectionCanvas.Cursor = Cursors.SizeAll;
            }
            else if (!tieTool && _selectedShape != null && _selectedShape.IsFree && HitEdge(_selectedShape, screen, out int edge, out Point edgePoint))
            {
                _hoverShape = _selectedShape;
                _hoverEdge = edge;
                _hoverEdgePoint = edgePoint;
                SectionCanvas.Cursor = Cursors.Hand;
            }
            else
            {
                SectionCanvas.Cursor = Cursors.Cross;
            }
            // The grid snap preview appears only where a click would start a new draft: no tie
            // tool, no selection and no vertex under the cursor.
            _sketchCursor = tieTool || _selectedShape != null || _hoverVertex >= 0
                ? (Point?)null
                : SnapSketchPoint(model, Enumerable.Empty<Point>(), null);
            DrawSection();
        }

        /// <summary>
        /// Releasing the button commits whichever drag is active.
        /// </summary>
        private void SketchMouseUp()
        {
            if (_isDraggingTie)
            {
                EndTieDrag(true);
                return;
            }
            if (_isDragging)
            {
                EndDrag(true);
            }
        }

        /// <summary>
        /// A right click backs out of the innermost action: cancel a drag, cancel a tie start, or
        /// remove the last draft vertex. With nothing in progress, it removes the free-stirrup
        /// vertex under the cursor, or selects the tie whose end is there.
        /// </summary>
        private void SketchRightClick(Point screen)
        {
            if (_isDraggingTie)
            {
                EndTieDrag(false);
                return;
            }
            if (_isDragging)
            {
                EndDrag(false);
                return;
            }
            if (_tieStartBar >= 0)
            {
                CancelTieStart("Selección cancelada.");
                return;
            }
            if (_draft.Count > 0)
            {
                RemoveLastDraftVertex();
                return;
            }
            if (HitVertexAny(screen, out StirrupShape hitShape, out int hitVertex))
            {
                _selectedShape = hitShape;
                if (hitShape.IsTie)
                {
                    _vm.StatusText = "Grapa seleccionada. Pulsa Supr para borrarla.";
                }
                else
                {
                    _vm.RemoveVertex(hitShape, hitVertex);
                    _hoverVertex = -1;
                }
                DrawSection();
            }
        }

        private bool HandleSketchKey(Key key)
        {
            // Enter, Backspace and Delete keep their normal meaning while a TextBox has focus.
            // Escape is always checked against the sketch state.
            bool typing = Keyboard.FocusedElement is TextBox;
            switch (key)
            {
                // Escape unwinds one level per press: drags, tie start, draft, then selection.
                // Returning false lets the key reach the rest of the window.
                case Key.Escape:
                    if (_isDraggingTie)
                    {
                        EndTieDrag(false);
                        return true;
                    }
                    if (_isDragging)
                    {
                        EndDrag(false);
                        return true;
                    }
                    if (_tieStartBar >= 0)
                    {
                        CancelTieStart("Selección cancelada.");
                        return true;
                    }
                    if (_draft.Count > 0)
                    {
                        CancelDraft("Boceto cancelado.");
                        return true;
                    }
                    if (_selectedShape != null)
                    {
                        _selectedShape = null;
                        DrawSection();
                        return true;
                    }
                    return false;
                // Enter closes a draft that has at least three vertices.
                case Key.Enter:
                    if (typing || _draft.Count < 3)
                    {
                        return false;
                    }
                    FinishDraft();
                    return true;
                case Key.Back:
                    if (typing || _draft.Count == 0)
                    {
                        return false;
                    }
                    RemoveLastDraftVertex();
                    return true;
                // Delete is ignored during drags. When the pointer is on a vertex of the selected
                // free stirrup, only that vertex is removed; otherwise the whole selected shape
                // is.
                case Key.Delete:
                    if (typing || _selectedShape == null || _isDragging || _isDraggingTie)
                    {
                        return false;
                    }
                    if (_selectedShape.IsFree && ReferenceEquals(_hoverShape, _selectedShape) && _hoverVertex >= 0)
                    {
                        _vm.RemoveVertex(_selectedShape, _hoverVertex);
                        _hoverVertex = -1;
                    }
                    else
                    {
                        _vm.RemoveStirrup(_selectedShape);
                        _selectedShape = null;
                    }
                    DrawSection();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Starts dragging a vertex of _selectedShape, which callers set first. Capturing the mouse
        /// keeps move and release events coming after the pointer leaves the canvas.
        /// </summary>
        private void BeginDrag(int vertex)
        {
            _isDragging = true;
            _dragVertex = vertex;
            _dragOriginal = _selectedShape.Vertices[vertex];
            _hoverVertex = -1;
            _hoverEdge = -1;
            SectionCanvas.CaptureMouse();
            _vm.StatusText = $"Arrastrando vértice {vertex + 1}. Suelta para confirmar; Esc o clic derecho cancela.";
            DrawSection();
        }

        /// <summary>
        /// Ends a vertex drag. On cancel, or on commit when the absolute PolygonArea is below 100
        /// square model units, the vertex goes back to its original position. The bounds check
        /// skips the restore when the index no longer fits the vertex list.
        /// </summary>
        private void EndDrag(bool commit)
        {
            if (!_isDragging)
            {
                return;
            }
            _isDragging = false;
            StirrupShape shape = _selectedShape;
            if (shape != null && _dragVertex >= 0 && _dragVertex < shape.Vertices.Count)
            {
                bool degenerate = Math.Abs(ConcreteWallRebarViewModel.PolygonArea(shape.Vertices)) < 100.0;
                if (!commit || degenerate)
                {
                    _vm.MoveVertex(shape, _dragVertex, _dragOriginal);
                    _vm.StatusText = commit
                        ? "La forma quedaría degenerada; se restauró el vértice."
                        : "Movimiento cancelado.";
                }
                else
                {
                    _vm.StatusText = $"Vértice {_dragVertex + 1} movido a {FormatPoint(shape.Vertices[_dragVertex])}.";
                }
            }
            // State is cleared before capture is released, so the LostMouseCapture raised by the
            // release finds no drag.
            _dragVertex = -1;
            _guides.Clear();
            _snapKind = SnapKind.None;
            _sketchCursor = null;
            if (SectionCanvas.IsMouseCaptured)
            {
                SectionCanvas.ReleaseMouseCapture();
            }
            DrawSection();
        }

        /// <summary>
        /// Hands the draft to the view model. On null the draft stays for further editing;
        /// otherwise the new stirrup becomes the selection.
        /// </summary>
        private void FinishDraft()
        {
            StirrupShape shape = _vm.AddFreeStirrup(_draft);
            if (shape != null)
            {
                _draft.Clear();
                _selectedShape = shape;
                _sketchCursor = null;
                _guides.Clear();
                _snapKind = SnapKind.None;
            }
            DrawSection();
        }

        /// <summary>
        /// Discards the whole draft together with its guides, cursor preview and snap kind.
        /// </summary>
        private void CancelDraft(string status)
        {
            _draft.Clear();
            _guides.Clear();
            _sketchCursor = null;
            _snapKind = SnapKind.None;
            if (status != null)
            {
                _vm.StatusText = status;
            }
            DrawSection();
        }

        /// <summary>
        /// Shared by Backspace, right click and Undo. Removing the only vertex cancels the draft.
        /// </summary>
        private void RemoveLastDraftVertex()
        {
            if (_draft.Count == 0)
            {
                return;
            }
            _draft.RemoveAt(_draft.Count - 1);
            if (_draft.Count == 0)
            {
                CancelDraft("Boceto cancelado.");
                return;
            }
            UpdateDraftStatus();
            DrawSection();
        }

        /// <summary>
        /// Three vertices is the minimum for closing, matching the checks in SketchMouseDown and
        /// HandleSketchKey.
        /// </summary>
        private void UpdateDraftStatus()
        {
            _vm.StatusText = _draft.Count >= 3
                ? $"Boceto: {_draft.Count} vértices. Clic en el primero, doble clic o Enter para cerrar."
                : $"Boceto: {_draft.Count} vértice(s). Sigue añadiendo vértices (Retroceso borra el último).";
        }

        /// <summary>
        /// Starts moving end 0 or 1 of the selected tie. There is no target bar until the pointer
        /// reaches one.
        /// </summary>
        private void BeginTieDrag(int end)
        {
            _isDraggingTie = true;
            _dragTieEnd = end;
            _tieDragTargetBar = -1;
            _hoverVertex = -1;
            SectionCanvas.CaptureMouse();
            _vm.StatusText = "Arrastra el extremo de la grapa hasta otra barra. Esc o clic derecho cancela.";
            DrawSection();
        }

        /// <summary>
        /// Ends a tie-end drag. A move is sent to MoveTieEnd only when committing onto a target bar
        /// that differs from the end's current bar; a returned replacement shape becomes the
        /// selection. A release without a target just reports the selected tie.
        /// </summary>
        private void EndTieDrag(bool commit)
        {
            if (!_isDraggingTie)
            {
                return;
            }
            _isDraggingTie = false;
            StirrupShape tie = _selectedShape;
            if (tie != null && tie.IsTie)
            {
                int currentBar = tie.BarIndices[_dragTieEnd];
                if (!commit)
                {
                    _vm.StatusText = "Movimiento cancelado.";
                }
                else if (_tieDragTargetBar >= 0 && _tieDragTargetBar != currentBar)
                {
                    StirrupShape moved = _vm.MoveTieEnd(tie, _dragTieEnd, _tieDragTargetBar);
                    if (moved != null)
                    {
                        _selectedShape = moved;
                    }
                }
                else
                {
                    _vm.StatusText = $"Grapa entre las barras {tie.BarIndices[0] + 1} y {tie.BarIndices[1] + 1} seleccionada. "
                        + "Arrastra un extremo a otra barra o pulsa Supr para borrarla.";
                }
            }
            _dragTieEnd = -1;
            _tieDragTargetBar = -1;
            _hoverBar = -1;
            _sketchCursor = null;
            _snapKind = SnapKind.None;
            if (SectionCanvas.IsMouseCaptured)
            {
                SectionCanvas.ReleaseMouseCapture();
            }
            DrawSection();
        }

        /// <summary>
        /// Abandons the first bar of a tie being started.
        /// </summary>
        private void CancelTieStart(string status)
        {
            _tieStartBar = -1;
            _sketchCursor = null;
            _snapKind = SnapKind.None;
            if (status != null)
            {
                _vm.StatusText = status;
            }
            DrawSection();
        }

        /// <summary>
        /// Selects a shape and shows what can be done with it, with different text for ties and
        /// stirrups.
        /// </summary>
        private void SelectShape(StirrupShape shape)
        {
            _selectedShape = shape;
            _vm.StatusText = shape.IsTie
                ? "Grapa seleccionada. Arrastra un extremo a otra barra (herramienta Grapa) o pulsa Supr para borrarla."
                : $"Estribo seleccionado ({shape.Vertices.Count} vértices). Arrastra sus vértices o pulsa Supr para borrarlo.";
            DrawSection();
        }

        /// <summary>
        /// Cancels any drag first, so the original geometry is restored and capture released, and
        /// then clears all sketch state.
        /// </summary>
        private void ResetSketchState()
        {
            if (_isDraggingTie)
            {
                EndTieDrag(false);
            }
            if (_isDragging)
            {
                EndDrag(false);
            }
            _draft.Clear();
            _guides.Clear();
            _selectedShape = null;
            _hoverShape = null;
            _hoverVertex = -1;
            _hoverEdge = -1;
            _tieStartBar = -1;
            _sketchCursor = null;
            _snapKind = SnapKind.None;
            SectionCanvas.Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Snaps a raw model point and records _snapKind and _guides for drawing. A bar within its
        /// drawn radius plus SnapPx, or a wrap point within SnapPx, wins outright and returns the
        /// clamped wrap point. Otherwise Shift locks one axis to orthoFrom, free axes align to
        /// references, the remaining axes round to the grid, and the result is clamped to the
        /// stirrup zone.
        /// </summary>
        private Point SnapSketchPoint(Point raw, IEnumerable<Point> references, Point? orthoFrom)
        {
            _guides.Clear();
            double tolerance = SnapPx / _scale;
            double barTolerance = (_barRadiusPx + SnapPx) / _scale;
            foreach (Point bar in _vm.GetBarPositions())
            {
                Point wrap = _vm.GetBarWrapPoint(bar);
                if ((raw - bar).Length <= barTolerance || (raw - wrap).Length <= tolerance)
                {
                    _snapKind = SnapKind.Bar;
                    return _vm.ClampToStirrupZone(wrap);
                }
            }

            Point result = raw;
            bool lockedX = false;
            bool lockedY = false;
            _snapKind = SnapKind.Grid;
            // Ortho keeps the dominant direction. A move of (120, 30) from orthoFrom keeps
            // orthoFrom's Y, giving a horizontal segment.
            if (orthoFrom.HasValue && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                Vector delta = raw - orthoFrom.Value;
                if (Math.Abs(delta.X) >= Math.Abs(delta.Y))
                {
                    result.Y = orthoFrom.Value.Y;
                    lockedY = true;
                }
                else
                {
                    result.X = orthoFrom.Value.X;
                    lockedX = true;
                }
                _snapKind = SnapKind.Ortho;
            }

            Point? alignX = null;
            Point? alignY = null;
            // Each axis takes the first reference within tolerance. A later reference cannot
            // override an axis that is already locked.
            foreach (Point reference in references)
            {
                if (!lockedX && Math.Abs(result.X - reference.X) <= tolerance)
                {
                    result.X = reference.X;
                    lockedX = true;
                    alignX = reference;
                }
                if (!lockedY && Math.Abs(result.Y - reference.Y) <= tolerance)
                {
                    result.Y = reference.Y;
                    lockedY = true;
                    alignY = reference;
                }
            }
            // Align replaces Ortho as the reported kind, so the ortho guide below is drawn only
            // when no reference matched.
            if (alignX.HasValue || alignY.HasValue)
            {
                _snapKind = SnapKind.Align;
            }

            // Grid rounding with a 25 mm grid: x = 137 gives 137/25 = 5.48, rounded to 5, so x
            // becomes 125.
            double grid = _vm.SnapGridMm;
            if (!lockedX)
            {
                result.X = Math.Round(result.X / grid) * grid;
            }
            if (!lockedY)
            {
                result.Y = Math.Round(result.Y / grid) * grid;
            }
            // Clamping comes after alignment and rounding, so the guides end at the clamped point.
            result = _vm.ClampToStirrupZone(result);

            if (alignX.HasValue)
            {
                _guides.Add(Tuple.Create(alignX.Value, result));
            }
            if (alignY.HasValue)
            {
                _guides.Add(Tuple.Create(alignY.Value, result));
            }
            if (_snapKind == SnapKind.Ortho)
            {
                _guides.Add(Tuple.Create(orthoFrom.Value, result));
            }
            return result;
        }

        /// <summary>
        /// Shapes whose handles can be grabbed: free stirrups always, ties only with the tie tool
        /// or when selected. The selected shape is ordered first so it wins when handles overlap.
        /// </summary>
        private IEnumerable<StirrupShape> EditableShapes()
        {
            return _vm.InteriorStirrups
                .Where(s => s.IsFree || s.IsTie && (_vm.IsTieTool || ReferenceEquals(s, _selectedShape)))
                .OrderByDescending(s => ReferenceEquals(s, _selectedShape))
                .ToList();
        }

        /// <summary>
        /// Shapes that can be selected by an edge: every free stirrup and every tie, whatever the
        /// tool, with the selected shape first.
        /// </summary>
        private IEnumerable<StirrupShape> SelectableShapes()
        {
            return _vm.InteriorStirrups
                .Where(s => s.IsFree || s.IsTie)
                .OrderByDescending(s => ReferenceEquals(s, _selectedShape))
                .ToList();
        }

        /// <summary>
        /// Returns the handle points: a free stirrup's own vertex list, a tie's two bar centres, or
        /// an empty list for other shapes and for a tie whose bar index is out of range.
        /// </summary>
        private List<Point> GetEditPoints(StirrupShape shape)
        {
            if (shape.IsFree)
            {
                return shape.Vertices;
            }
            if (!shape.IsTie)
            {
                return new List<Point>();
            }
            List<Point> bars = _vm.GetBarPositions();
            if (!shape.BarIndices.All(i => i >= 0 && i < bars.Count))
            {
                return new List<Point>();
            }
            return shape.BarIndices.Select(i => bars[i]).ToList();
        }

        /// <summary>
        /// Returns the first handle within VertexHitPx. Distances are measured on screen, so the
        /// grab area stays the same at any scale.
        /// </summary>
        private bool HitVertex(StirrupShape shape, Point screen, out int index)
        {
            List<Point> points = GetEditPoints(shape);
            for (int i = 0; i < points.Count; i++)
            {
                if ((ToScreen(points[i]) - screen).Length <= VertexHitPx)
                {
                    index = i;
                    return true;
                }
            }
            index = -1;
            return false;
        }

        /// <summary>
        /// Tests EditableShapes in order, so the selected shape wins when handles overlap.
        /// </summary>
        private bool HitVertexAny(Point screen, out StirrupShape shape, out int index)
        {
            foreach (StirrupShape candidate in EditableShapes())
            {
                if (HitVertex(candidate, screen, out index))
                {
                    shape = candidate;
                    return true;
                }
            }
            shape = null;
            index = -1;
            return false;
        }

        /// <summary>
        /// Finds the closest edge within EdgeHitPx on screen. Free stirrups include the closing
        /// edge from the last vertex to the first; a tie has one open segment. Hits in the outer 5%
        /// of an edge are ignored, leaving them to vertex handles. The model point uses the same t,
        /// since the model-to-screen mapping is linear.
        /// </summary>
        private bool HitEdge(StirrupShape shape, Point screen, out int edge, out Point pointMm)
        {
            edge = -1;
            pointMm = default(Point);
            double best = EdgeHitPx;
            List<Point> points = GetEditPoints(shape);
            int edgeCount = shape.IsFree ? points.Count : points.Count - 1;
            for (int i = 0; i < edgeCount; i++)
            {
                Point a = points[i];
                Point b = points[(i + 1) % points.Count];
                double distance = DistanceToSegment(screen, ToScreen(a), ToScreen(b), out double t);
                if (distance <= best && t > 0.05 && t < 0.95)
                {
                    best = distance;
                    edge = i;
                    pointMm = a + (b - a) * t;
                }
            }
            return edge >= 0;
        }

        private bool HitEdgeAny(Point screen, out StirrupShape shape)
        {
            foreach (StirrupShape candidate in SelectableShapes())
            {
                if (HitEdge(candidate, screen, out _, out _))
                {
                    shape = candidate;
                    return true;
                }
            }
            shape = null;
            return false;
        }

        /// <summary>
        /// Uses the larger MinHitTolerance rather than VertexHitPx, which makes the first vertex
        /// easier to hit when closing.
        /// </summary>
        private bool IsNearFirstDraftVertex(Point screen)
        {
            return _draft.Count > 0 && (ToScreen(_draft[0]) - screen).Length <= MinHitTolerance;
        }

        /// <summary>
        /// Returns the distance from p to segment ab, with t as the clamped projection parameter.
        /// Example: a (0,0), b (10,0), p (4,3) give t = 0.4 and distance 3. A zero-length segment
        /// gives t = 0, the distance to a.
        /// </summary>
        private static double DistanceToSegment(Point p, Point a, Point b, out double t)
        {
            Vector ab = b - a;
            double lengthSquared = ab.LengthSquared;
            t = lengthSquared < 1e-9 ? 0.0 : Math.Clamp((p - a) * ab / lengthSquared, 0.0, 1.0);
            return (p - (a + ab * t)).Length;
        }

        /// <summary>
        /// Inverse of ToScreen. With origin (300, 200) and scale 0.5, screen (350, 150) maps to
        /// model (100, 100); Y is flipped so that model Y points up.
        /// </summary>
        private Point ToModel(Point screen)
        {
            return new Point((screen.X - _origin.X) / _scale, (_origin.Y - screen.Y) / _scale);
        }

        /// <summary>
        /// Maps model millimetres to canvas pixels with the _origin and _scale set by DrawSection.
        /// </summary>
        private Point ToScreen(Point mm)
        {
            return new Point(_origin.X + mm.X * _scale, _origin.Y - mm.Y * _scale);
        }

        private string FormatPoint(Point mm)
        {
            return $"x = {_vm.FormatLength(mm.X)}, y = {_vm.FormatLength(mm.Y)} {_vm.UnitSymbol}";
        }

        /// <summary>
        /// Called last in DrawSection, so guides, handles and previews sit above the section. It
        /// draws nothing outside sketch mode or before a scale exists.
        /// </summary>
        private void DrawSketchOverlay(Canvas canvas)
        {
            if (!_vm.IsSketchMode || _scale <= 0.0)
            {
                return;
            }
            foreach (Tuple<Point, Point> guide in _guides)
            {
                AddLine(canvas, ToScreen(guide.Item1), ToScreen(guide.Item2), GuideBrush, 1.0, true);
            }
            DrawShapeHandles(canvas);
            DrawStirrupDraft(canvas);
            DrawTieRubberBand(canvas);
            // The snap marker is hidden while a tie is being started or dragged, where bar rings
            // mark the target, and while closing, where the enlarged first vertex does.
            if (_sketchCursor.HasValue && !_isDraggingTie && _tieStartBar < 0 && _snapKind != SnapKind.Close)
            {
                DrawSnapMarker(canvas, ToScreen(_sketchCursor.Value), _snapKind);
            }
        }

        /// <summary>
        /// Draws handles for the selected shape, or else the hovered one. A handle is highlighted
        /// while it is dragged or hovered. During a vertex drag both adjacent edges show their
        /// lengths, and the hovered edge of the selected free stirrup shows an insert marker.
        /// </summary>
        private void DrawShapeHandles(Canvas canvas)
        {
            StirrupShape shape = _selectedShape ?? _hoverShape;
            if (shape == null)
            {
                return;
            }
            List<Point> points = GetEditPoints(shape);
            for (int i = 0; i < points.Count; i++)
            {
                bool hot = (_isDragging && i == _dragVertex)
                    || (_isDraggingTie && i == _dragTieEnd)
                    || (ReferenceEquals(_hoverShape, shape) && i == _hoverVertex);
                AddHandle(canvas, ToScreen(points[i]), hot);
            }
            if (_isDragging && _dragVertex >= 0 && points.Count > 1)
            {
                LabelEdge(canvas, points[(_dragVertex - 1 + points.Count) % points.Count], points[_dragVertex]);
                LabelEdge(canvas, points[_dragVertex], points[(_dragVertex + 1) % points.Count]);
            }
            if (!_isDragging && _hoverEdge >= 0 && shape.IsFree && ReferenceEquals(shape, _selectedShape))
            {
                DrawInsertMarker(canvas, ToScreen(_hoverEdgePoint));
            }
        }

        /// <summary>
        /// Draws the open draft at stirrup width, at least 1.5 px, with a dashed segment to the
        /// cursor and its length. From two vertices on, a faint line runs back to the first vertex.
        /// The first vertex dot grows to 14 px while closing is offered.
        /// </summary>
        private void DrawStirrupDraft(Canvas canvas)
        {
            if (_draft.Count == 0)
            {
                return;
            }
            double thickness = Math.Max(1.5, _vm.StirrupDiameter * _scale);
            List<Point> screenPoints = _draft.Select(ToScreen).ToList();
            if (screenPoints.Count > 1)
            {
                AddPolyline(canvas, screenPoints, PendingBrush, thickness, false, false);
            }
            if (_sketchCursor.HasValue)
            {
                Point cursor = ToScreen(_sketchCursor.Value);
                AddLine(canvas, screenPoints[screenPoints.Count - 1], cursor, PendingBrush, 1.5, true);
                if (_draft.Count >= 2 && _snapKind != SnapKind.Close)
                {
                    AddLine(canvas, cursor, screenPoints[0], CoverStroke, 1.0, true);
                }
                if (_snapKind != SnapKind.Close)
                {
                    LabelEdge(canvas, _draft[_draft.Count - 1], _sketchCursor.Value);
                }
            }
            for (int i = 0; i < screenPoints.Count; i++)
            {
                bool closing = i == 0 && _snapKind == SnapKind.Close;
                AddEllipse(canvas, screenPoints[i], closing ? 14 : 7, closing ? CloseBrush : PendingBrush, true);
            }
        }

        /// <summary>
        /// Draws the line of a tie being created or re-ended. It starts at the start bar, or at the
        /// fixed end of a dragged tie. It ends at the target bar when one is hovered, else at the
        /// snapped cursor, else at the raw mouse point.
        /// </summary>
        private void DrawTieRubberBand(Canvas canvas)
        {
            List<Point> bars = _vm.GetBarPositions();
            int fromBar;
            int toBar;
            if (_tieStartBar >= 0 && _tieStartBar < bars.Count)
            {
                fromBar = _tieStartBar;
                toBar = _hoverBar != _tieStartBar ? _hoverBar : -1;
            }
            else if (_isDraggingTie && _selectedShape != null && _selectedShape.IsTie)
            {
                fromBar = _selectedShape.BarIndices[1 - _dragTieEnd];
                toBar = _tieDragTargetBar;
            }
            else
            {
                return;
            }
            if (fromBar < 0 || fromBar >= bars.Count)
            {
                return;
            }
            Point from = ToScreen(bars[fromBar]);
            Point to = toBar >= 0 && toBar < bars.Count
                ? ToScreen(bars[toBar])
                : _sketchCursor.HasValue ? ToScreen(_sketchCursor.Value) : _mouse;
            // Drawn at the stirrup's on-screen width, at least 1.5 px, so the preview matches real
            // ties.
            AddLine(canvas, from, to, PendingBrush, Math.Max(1.5, _vm.StirrupDiameter * _scale), true);
            DrawBarRing(canvas, from, PendingBrush);
            if (toBar >= 0 && toBar < bars.Count)
            {
                DrawBarRing(canvas, to, CloseBrush);
                LabelEdge(canvas, bars[fromBar], bars[toBar]);
            }
        }

        private void DrawBarRing(Canvas canvas, Point center, Brush brush)
        {
            // The ring leaves 4 px of clearance around the drawn bar.
            double size = _barRadiusPx * 2.0 + 8.0;
            var ring = new Ellipse
            {
                Width = size,
                Height = size,
                Stroke = brush,
                StrokeThickness = 2.0,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(ring, center.X - size / 2.0);
            Canvas.SetTop(ring, center.Y - size / 2.0);
            canvas.Children.Add(ring);
        }

        /// <summary>
        /// Labels a model segment with its length beside the midpoint, skipping segments under 1
        /// mm. The white background keeps the text readable over lines.
        /// </summary>
        private void LabelEdge(Canvas canvas, Point aMm, Point bMm)
        {
            double length = (bMm - aMm).Length;
            if (length < 1.0)
            {
                return;
            }
            Point a = ToScreen(aMm);
            Point b = ToScreen(bMm);
            var middle = new Point((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
            AddText(canvas, _vm.FormatLengthWithUnit(length), middle.X + 6.0, middle.Y - 18.0, GuideBrush, 11.0, FontWeights.SemiBold).Background = Brushes.White;
        }

        private static void AddHandle(Canvas canvas, Point center, bool hot)
        {
            var handle = new Rectangle
            {
                Width = HandleSizePx,
                Height = HandleSizePx,
                Fill = hot ? HoverFill : Brushes.White,
                Stroke = hot ? HoverFill : PendingBrush,
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(handle, center.X - HandleSizePx / 2.0);
            Canvas.SetTop(handle, center.Y - HandleSizePx / 2.0);
            canvas.Children.Add(handle);
        }

        /// <summary>
        /// Small filled circle with a white plus, marking where a click inserts a vertex.
        /// </summary>
        private static void DrawInsertMarker(Canvas canvas, Point center)
        {
            AddEllipse(canvas, center, 12.0, HoverFill, true);
            AddLine(canvas, new Point(center.X - 3.0, center.Y), new Point(center.X + 3.0, center.Y), Brushes.White, 1.5);
            AddLine(canvas, new Point(center.X, center.Y - 3.0), new Point(center.X, center.Y + 3.0), Brushes.White, 1.5);
        }

        /// <summary>
        /// Marker per snap kind: a ring for a bar, a square for alignment or ortho, a small cross
        /// for the grid, nothing for None and Close.
        /// </summary>
        private static void DrawSnapMarker(Canvas canvas, Point center, SnapKind kind)
        {
            switch (kind)
            {
                case SnapKind.Bar:
                    var ring = new Ellipse
                    {
                        Width = 16.0,
                        Height = 16.0,
                        Stroke = GuideBrush,
                        StrokeThickness = 2.0,
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(ring, center.X - 8.0);
                    Canvas.SetTop(ring, center.Y - 8.0);
                    canvas.Children.Add(ring);
                    return;
                case SnapKind.Align:
                case SnapKind.Ortho:
                    var square = new Rectangle
                    {
                        Width = 10.0,
                        Height = 10.0,
                        Stroke = GuideBrush,
                        StrokeThickness = 1.5,
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(square, center.X - 5.0);
                    Canvas.SetTop(square, center.Y - 5.0);
                    canvas.Children.Add(square);
                    return;
                case SnapKind.Grid:
                    AddLine(canvas, new Point(center.X - 5.0, center.Y), new Point(center.X + 5.0, center.Y), DimBrush, 1.0);
                    AddLine(canvas, new Point(center.X, center.Y - 5.0), new Point(center.X, center.Y + 5.0), DimBrush, 1.0);
                    return;
                default:
                    return;
            }
        }

        // ----- Section -----

        private Point WallToSection(Point wall)
        {
            // Converts wall coordinates (X along the wall from its start, Y from 0 to the
            // thickness) to section coordinates centred on the boundary element. For the end
            // boundary X is mirrored: with L = 3000 and Lb = 400, wall X 2900 gives 3000 − 200 −
            // 2900 = −100, the same as wall X 100 at the start.
            double boundaryLength = _vm.BoundaryLength;
            double y = wall.Y - _vm.Thickness / 2.0;
            if (!ShowsEnd)
            {
                return new Point(wall.X - boundaryLength / 2.0, y);
            }
            return new Point(_vm.WallLength - boundaryLength / 2.0 - wall.X, y);
        }

        /// <summary>
        /// Rebuilds the section canvas. It fits scale and origin, then draws back to front:
        /// concrete, cover line, web horizontals, boundary stirrups and ties, web verticals and web
        /// ties, pick line, bars, dimensions, sketch overlay. It also refreshes the fields that
        /// input handling reads.
        /// </summary>
        private void DrawSection()
        {
            Canvas canvas = SectionCanvas;
            canvas.Children.Clear();
            // Bar positions are cleared first, so an early return below leaves no bar to hit.
            _barsOnScreen.Clear();
            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;
            double boundaryLength = _vm.BoundaryLength;
            double thickness = _vm.Thickness;
            double wallLength = _vm.WallLength;
            // 132 px is the two 56 px margins plus 20 px of drawing room.
            if (width < 132.0 || height < 132.0 || thickness <= 0.0)
            {
                return;
            }
            // A boundary length of zero counts as no boundary, even when a boundary is enabled.
            bool hasBoundary = _vm.HasAnyBoundary && boundaryLength > 0.0;
            SectionTitle.Text = !hasBoundary
                ? "Extremo del muro (sin elemento de borde)"
                : ShowsEnd
                    ? "Sección del elemento de borde · extremo final"
                    : "Sección del elemento de borde" + (_vm.HasEndBoundary ? " (el final es simétrico)" : string.Empty);

            // The web beside the boundary is the largest of the boundary length, three vertical
            // spacings and twice the thickness. Lb 400, spacing 200 and t 250 give 600, so 1000 mm
            // is shown. Without a boundary only the web part is shown.
            double webShown = Math.Max(Math.Max(boundaryLength, 3.0 * _vm.VerticalSpacing), 2.0 * thickness);
            double shownLength = hasBoundary ? boundaryLength + webShown : webShown;
            // When the shown length reaches the wall length, the whole wall fits. Its far end is
            // then drawn closed, with cover, instead of a break line.
            bool wholeWall = wallLength > 0.0 && shownLength >= wallLength - 1e-6;
            if (wallLength > 0.0)
            {
                shownLength = Math.Min(shownLength, wallLength);
            }
            if (shownLength <= 0.0)
            {
                return;
            }
            // Section X starts at the wall end, which lies at −Lb/2 because section X is centred
            // on the boundary element.
            double xLeft = -boundaryLength / 2.0;
            double xRight = xLeft + shownLength;
            // The scale fits both directions inside the margins. A 712 × 400 canvas with 1200 mm
            // shown and a 200 mm thickness gives min(600/1200, 288/200) = 0.5 px/mm. The origin
            // centres the shown length horizontally and the thickness vertically.
            _scale = Math.Min((width - 2.0 * SectionMargin) / shownLength, (height - 2.0 * SectionMargin) / thickness);
            double xMiddle = (xLeft + xRight) / 2.0;
            _origin = new Point(width / 2.0 - xMiddle * _scale, height / 2.0);

            DrawWallOutline(canvas, xLeft, xRight, thickness, wholeWall);

            double cover = _vm.Cover;
            // The cover line is drawn only when both covers fit inside the thickness. It stays
            // open on the right unless the whole wall is shown.
            if (cover > 0.0 && 2.0 * cover < thickness)
            {
                var coverLine = new List<Point>
                {
                    new Point(xRight - (wholeWall ? cover : 0.0), -thickness / 2.0 + cover),
                    new Point(xLeft + cover, -thickness / 2.0 + cover),
                    new Point(xLeft + cover, thickness / 2.0 - cover),
                    new Point(xRight - (wholeWall ? cover : 0.0), thickness / 2.0 - cover)
                };
                AddPolyline(canvas, coverLine.Select(ToScreen), CoverStroke, 1.0, wholeWall, true);
            }

            // When the wall continues past the break line, web bars stop 2 mm short of it.
            double clipRight = wholeWall ? xRight : xRight - 2.0;
            DrawWebHorizontals(canvas, xLeft, clipRight);

            double stirrupPx = Math.Max(1.5, _vm.StirrupDiameter * _scale);
            // Without a boundary the bar list is empty, so no bars are drawn, picked or snapped
            // to.
            List<Point> bars = hasBoundary ? _vm.GetBarPositions() : new List<Point>();
            if (hasBoundary)
            {
                List<Point> perimeter = _vm.GetPerimeterStirrup();
                // The perimeter stirrup is drawn only when the view model returns exactly four
                // corners.
                if (perimeter.Count == 4)
                {
                    AddPolyline(canvas, perimeter.Select(ToScreen), StirrupStroke, stirrupPx, true, false);
                    DrawClosedHooks(canvas, perimeter, StirrupStroke, stirrupPx);
                }
                // Shapes the view model no longer lists, e.g. after undo, clear or reset, must not
                // stay selected or hovered.
                if (_selectedShape != null && !_vm.InteriorStirrups.Contains(_selectedShape))
                {
                    _selectedShape = null;
                }
                if (_hoverShape != null && !_vm.InteriorStirrups.Contains(_hoverShape))
                {
                    _hoverShape = null;
                    _hoverVertex = -1;
                    _hoverEdge = -1;
                }
                foreach (StirrupShape shape in _vm.InteriorStirrups)
                {
                    // Outlines with fewer than two points are skipped. Ties are drawn as open
                    // segments with wrapping hooks at the bars named by BarIndices; closed
                    // stirrups as polygons with corner hooks. The selected shape uses the pending
                    // colour.
                    List<Point> outline = _vm.GetStirrupOutline(shape, bars);
                    if (outline.Count < 2)
                    {
                        continue;
                    }
                    Brush brush = ReferenceEquals(shape, _selectedShape) ? PendingBrush : InteriorStroke;
                    if (shape.IsTie)
                    {
                        AddPolyline(canvas, outline.Select(ToScreen), brush, stirrupPx, false, false);
                        DrawTieHooks(canvas, outline[0], outline[1], bars[shape.BarIndices[0]], bars[shape.BarIndices[1]], brush, stirrupPx);
                    }
                    else
                    {
                        AddPolyline(canvas, outline.Select(ToScreen), brush, stirrupPx, true, false);
                        DrawClosedHooks(canvas, outline, brush, stirrupPx);
                    }
                }
            }

            DrawWebVerticalsAndTies(canvas, xLeft, clipRight);

            // The pick line runs from the picked bar to the hovered bar or the mouse. The index
            // check skips it when the picked bar is no longer in the bar list.
            if (_pendingBars.Count > 0 && _pendingBars.All(i => i < bars.Count))
            {
                List<Point> pendingLine = _pendingBars.Select(i => ToScreen(bars[i])).ToList();
                pendingLine.Add(_hoverBar >= 0 && _hoverBar < bars.Count ? ToScreen(bars[_hoverBar]) : _mouse);
                AddPolyline(canvas, pendingLine, PendingBrush, 1.5, false, true);
            }

            // Bars are drawn at least 7 px wide so small diameters stay clickable. The radius is
            // kept for hit testing and snapping.
            double barPx = Math.Max(7.0, _vm.LongitudinalDiameter * _scale);
            _barRadiusPx = barPx / 2.0;
            for (int i = 0; i < bars.Count; i++)
            {
                Point screen = ToScreen(bars[i]);
                _barsOnScreen.Add(screen);
                // Colour priority: picked bar or tie start bar, then the hovered bar, then the
                // normal fill.
                Brush fill = _pendingBars.Contains(i) || i == _tieStartBar
                    ? PendingBrush
                    : i == _hoverBar ? HoverFill : BarFill;
                AddEllipse(canvas, screen, barPx, fill, true);
            }
            // The hovered bar is labelled with its one-based number, the same numbering used in
            // the status messages.
            if (_hoverBar >= 0 && _hoverBar < _barsOnScreen.Count)
            {
                Point hovered = _barsOnScreen[_hoverBar];
                AddText(canvas, $"#{_hoverBar + 1}", hovered.X + _barRadiusPx + 3.0, hovered.Y - _barRadiusPx - 14.0, HoverFill, 11.0, FontWeights.SemiBold);
            }

            DrawSectionDimensions(canvas, xLeft, hasBoundary);
            // The sketch overlay works on bars, so it is drawn only when a boundary exists.
            if (hasBoundary)
            {
                DrawSketchOverlay(canvas);
            }
        }

        /// <summary>
        /// Draws the concrete from xLeft to xRight. When the wall continues, the right side becomes
        /// a zig-zag of seven points at eighths of the thickness, alternating ±amplitude. The
        /// amplitude is 12% of the thickness but at most 8 px: t = 200 at 0.5 px/mm gives min(24,
        /// 16) = 16 mm.
        /// </summary>
        private void DrawWallOutline(Canvas canvas, double xLeft, double xRight, double t, bool wholeWall)
        {
            var points = new List<Point> { new Point(xLeft, -t / 2.0), new Point(xRight, -t / 2.0) };
            if (!wholeWall)
            {
                // Zig-zag break line where the wall continues.
                double amplitude = Math.Min(t * 0.12, 8.0 / Math.Max(_scale, 1e-6));
                for (int i = 1; i < 8; i++)
                {
                    double y = -t / 2.0 + t * i / 8.0;
                    points.Add(new Point(xRight + (i % 2 == 1 ? amplitude : -amplitude), y));
                }
            }
            points.Add(new Point(xRight, t / 2.0));
            points.Add(new Point(xLeft, t / 2.0));
            var outline = new Polygon
            {
                Points = new PointCollection(points.Select(ToScreen)),
                Fill = ConcreteFill,
                Stroke = ConcreteStroke,
                StrokeThickness = 1.5,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false
            };
            canvas.Children.Add(outline);
        }

        /// <summary>
        /// Draws one horizontal web bar per curtain across the shown part. When the end boundary is
        /// shown, near and far anchors swap because WallToSection mirrors X. With a positive leg
        /// length there is a leg at the near end, and at the far end only when the bar reaches it
        /// within 0.5 mm instead of being cut at the break line.
        /// </summary>
        private void DrawWebHorizontals(Canvas canvas, double xLeft, double clipRight)
        {
            double wallLength = _vm.WallLength;
            double thickness = Math.Max(1.5, _vm.HorizontalDiameter * _scale);
            double leg = _vm.EffectiveLegLength;
            double nearWallX = ShowsEnd ? _vm.HorizontalEndX(wallLength) : _vm.HorizontalStartX;
            double farWallX = ShowsEnd ? _vm.HorizontalStartX : _vm.HorizontalEndX(wallLength);
            double xNear = WallToSection(new Point(nearWallX, 0.0)).X;
            double xFar = WallToSection(new Point(farWallX, 0.0)).X;
            for (int i = 0; i < _vm.CurtainCount; i++)
            {
                double layerY = _vm.GetHorizontalLayerY(i);
                double y = WallToSection(new Point(0.0, layerY)).Y;
                var points = new List<Point>();
                if (leg > 0.0)
                {
                    // The leg of curtain 0 points toward increasing wall Y, and every other
                    // curtain's leg toward decreasing wall Y.
                    double legY = WallToSection(new Point(0.0, i == 0 ? layerY + leg : layerY - leg)).Y;
                    points.Add(new Point(xNear, legY));
                }
                points.Add(new Point(xNear, y));
                double xEnd = Math.Min(clipRight, xFar);
                // A bar that would start beyond the visible range is not drawn; the near leg
                // already added goes with it.
                if (xEnd <= xNear)
                {
                    continue;
                }
                points.Add(new Point(xEnd, y));
                bool reachesEnd = Math.Abs(xEnd - xFar) < 0.5;
                if (leg > 0.0 && reachesEnd)
                {
                    double legY = WallToSection(new Point(0.0, i == 0 ? layerY + leg : layerY - leg)).Y;
                    points.Add(new Point(xEnd, legY));
                }
                AddPolyline(canvas, points.Select(ToScreen), HorizontalStroke, thickness, false, false);
            }
        }

        private void DrawWebVerticalsAndTies(Canvas canvas, double xLeft, double clipRight)
        {
            // Allows 1 mm of slack on either side of the shown range.
            bool Visible(double wallX)
            {
                double x = WallToSection(new Point(wallX, 0.0)).X;
                return x >= xLeft - 1.0 && x <= clipRight + 1.0;
            }

            double wallLength = _vm.WallLength;
            List<double> xs = _vm.GetWebVerticalXs(wallLength);
            if (xs.Count == 0)
            {
                return;
            }
            // Web ties are drawn before the vertical bars, so the bar dots sit on top of the tie
            // ends.
            if (_vm.WebTiesActive)
            {
                double tiePx = Math.Max(1.5, _vm.WebTieDiameter * _scale);
                foreach (int column in _vm.GetWebTieColumns(xs.Count))
                {
                    if (!Visible(xs[column]))
                    {
                        continue;
                    }
                    // The view model gives the tie ends and the centres of the bars they wrap in
                    // wall coordinates. All four are mapped into the section.
                    _vm.GetWebTieGeometry(xs[column], wallLength, out Point start, out Point end, out Point barStart, out Point barEnd);
                    Point sectionStart = WallToSection(start);
                    Point sectionEnd = WallToSection(end);
                    AddPolyline(canvas, new[] { ToScreen(sectionStart), ToScreen(sectionEnd) }, InteriorStroke, tiePx, false, false);
                    DrawTieHooks(canvas, sectionStart, sectionEnd, WallToSection(barStart), WallToSection(barEnd), InteriorStroke, tiePx);
                }
            }
            // Vertical web bars are drawn at least 5 px wide, one dot per curtain at each visible
            // X.
            double barPx = Math.Max(5.0, _vm.VerticalDiameter * _scale);
            foreach (double x in xs)
            {
                if (!Visible(x))
                {
                    continue;
                }
                for (int layer = 0; layer < _vm.CurtainCount; layer++)
                {
                    AddEllipse(canvas, ToScreen(WallToSection(new Point(x, _vm.GetVerticalLayerY(layer)))), barPx, WebBarFill, true);
                }
            }
        }

        /// <summary>
        /// Draws the boundary length dimension 22 px below the section when a boundary exists, and
        /// the thickness dimension 22 px to its left.
        /// </summary>
        private void DrawSectionDimensions(Canvas canvas, double xLeft, bool hasBoundary)
        {
            double thickness = _vm.Thickness;
            Point bottomLeft = ToScreen(new Point(xLeft, -thickness / 2.0));
            Point topLeft = ToScreen(new Point(xLeft, thickness / 2.0));
            if (hasBoundary)
            {
                Point bottomRight = ToScreen(new Point(xLeft + _vm.BoundaryLength, -thickness / 2.0));
                double y = bottomLeft.Y + 22.0;
                AddLine(canvas, new Point(bottomLeft.X, y), new Point(bottomRight.X, y), DimBrush, 1.0);
                AddLine(canvas, new Point(bottomLeft.X, y - 5.0), new Point(bottomLeft.X, y + 5.0), DimBrush, 1.0);
                AddLine(canvas, new Point(bottomRight.X, y - 5.0), new Point(bottomRight.X, y + 5.0), DimBrush, 1.0);
                AddText(canvas, "Lb = " + _vm.FormatLengthWithUnit(_vm.BoundaryLength), (bottomLeft.X + bottomRight.X) / 2.0, y + 4.0, DimBrush, 11.0, null, true);
            }
            double x = bottomLeft.X - 22.0;
            AddLine(canvas, new Point(x, topLeft.Y), new Point(x, bottomLeft.Y), DimBrush, 1.0);
            AddLine(canvas, new Point(x - 5.0, topLeft.Y), new Point(x + 5.0, topLeft.Y), DimBrush, 1.0);
            AddLine(canvas, new Point(x - 5.0, bottomLeft.Y), new Point(x + 5.0, bottomLeft.Y), DimBrush, 1.0);
            TextBlock label = AddText(canvas, "t = " + _vm.FormatLengthWithUnit(thickness), 0.0, 0.0, DimBrush, 11.0);
            // The label is measured before it is rotated. A −90° RenderTransform turns it about
            // its top-left corner, so it extends upward from there. Moving Left by its height and
            // Top by half its width centres it along the dimension line, 6 px to its left.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            label.RenderTransform = new RotateTransform(-90.0);
            Canvas.SetLeft(label, x - 6.0 - label.DesiredSize.Height);
            Canvas.SetTop(label, (topLeft.Y + bottomLeft.Y) / 2.0 + label.DesiredSize.Width / 2.0);
        }

        /// <summary>
        /// Draws the two hook legs of a closed stirrup at the corner with the largest Y − X, the
        /// top-left in model space. For (−100,−50), (100,−50), (100,50), (−100,50) the values are
        /// 50, −150, −50 and 150, so (−100, 50) is chosen. dx and dy then point toward the
        /// centroid, here +1 and −1.
        /// </summary>
        private void DrawClosedHooks(Canvas canvas, IReadOnlyList<Point> outline, Brush brush, double thickness)
        {
            double hook = _vm.HookLength;
            if (hook <= 0.0 || outline.Count < 3)
            {
                return;
            }
            Point corner = outline.OrderByDescending(p => p.Y - p.X).First();
            var center = new Point(outline.Average(p => p.X), outline.Average(p => p.Y));
            double dx = center.X >= corner.X ? 1 : -1;
            double dy = center.Y >= corner.Y ? 1 : -1;
            // The hook starts sit 0.6 bar diameters from the corner, but at least 4 mm.
            double offset = Math.Max(_vm.LongitudinalDiameter * 0.6, 4.0);
            Point firstStart;
            Point secondStart;
            Vector firstDirection;
            Vector secondDirection;
            // 90° legs start on each side near the corner and run parallel to the other side. 180°
            // legs start further inside and run parallel to the sides. Any other angle gives two
            // legs along the inward corner diagonal.
            switch (_vm.HookAngle)
            {
                case 90:
                    firstStart = corner + new Vector(dx * offset, 0.0);
                    firstDirection = new Vector(0.0, dy);
                    secondStart = corner + new Vector(0.0, dy * offset);
                    secondDirection = new Vector(dx, 0.0);
                    break;
                case 180:
                    firstStart = corner + new Vector(dx * offset, dy * 2.0 * offset);
                    firstDirection = new Vector(dx, 0.0);
                    secondStart = corner + new Vector(dx * 2.0 * offset, dy * offset);
                    secondDirection = new Vector(0.0, dy);
                    break;
                default:
                    var diagonal = new Vector(dx, dy);
                    diagonal.Normalize();
                    firstStart = corner + new Vector(dx * offset, 0.0);
                    secondStart = corner + new Vector(0.0, dy * offset);
                    firstDirection = secondDirection = diagonal;
                    break;
            }
            AddLine(canvas, ToScreen(firstStart), ToScreen(firstStart + firstDirection * hook), brush, thickness);
            AddLine(canvas, ToScreen(secondStart), ToScreen(secondStart + secondDirection * hook), brush, thickness);
        }

        /// <summary>
        /// Draws hooks at both ends of a straight tie. Each bar centre is moved onto the
        /// perpendicular through its tie end, so each hook is an arc around that point through the
        /// tie end, bending outward away from the tie's middle.
        /// </summary>
        private void DrawTieHooks(Canvas canvas, Point start, Point end, Point barStart, Point barEnd, Brush brush, double thickness)
        {
            Vector axis = end - start;
            if (axis.Length < 1e-6)
            {
                return;
            }
            axis.Normalize();
            Point startCenter = start + Lateral(barStart - start, axis);
            Point endCenter = end + Lateral(barEnd - end, axis);
            Point middle = start + (end - start) / 2.0;
            DrawWrappingHook(canvas, startCenter, start - startCenter, -axis, brush, thickness, middle);
            DrawWrappingHook(canvas, endCenter, end - endCenter, axis, brush, thickness, middle);
        }

        /// <summary>
        /// Removes the component of v along the unit axis: v (3, 4) with axis (1, 0) gives (0, 4).
        /// </summary>
        private static Vector Lateral(Vector v, Vector axis)
        {
            return v - axis * (v * axis);
        }

        /// <summary>
        /// Draws a hook around a bar: 13 points sweep the circle of the given radius from the tie
        /// end through HookAngle toward outward, then a straight tail runs along the tangent at the
        /// tip.
        /// </summary>
        private void DrawWrappingHook(Canvas canvas, Point barCenter, Vector radial, Vector outward, Brush brush, double thickness, Point middle)
        {
            double radius = radial.Length;
            if (radius < 1e-6)
            {
                return;
            }
            Vector unit = radial / radius;
            double angle = _vm.HookAngle * Math.PI / 180.0;
            var points = new List<Point>(14);
            for (int i = 0; i <= 12; i++)
            {
                double a = angle * i / 12.0;
                points.Add(ToScreen(barCenter + (unit * Math.Cos(a) + outward * Math.Sin(a)) * radius));
            }
            Point tip = barCenter + (unit * Math.Cos(angle) + outward * Math.Sin(angle)) * radius;
            Vector tangent = -unit * Math.Sin(angle) + outward * Math.Cos(angle);
            double length = Math.Max(0.0, _vm.HookLength);
            Vector inward = -outward;
            // approach measures how far the tail heads back toward the tie's middle. At 180° the
            // tangent equals −outward, so approach is 1 and the tail is capped at the distance to
            // the middle minus 5 mm: 195 mm when the tip is 200 mm away. The tail is never shorter
            // than 5 mm.
            double approach = tangent * inward;
            if (approach > 1e-9)
            {
                // Keep the hook tail from crossing the middle of the tie.
                length = Math.Max(5.0, Math.Min(length, ((middle - tip) * inward - 5.0) / approach));
            }
            points.Add(ToScreen(tip + tangent * length));
            AddPolyline(canvas, points, brush, thickness, false, false);
        }

        // ----- Elevation -----

        private void ElevationCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A resize changes the elevation's fit, so it is redrawn and the story bands used for
            // clicks are refreshed.
            DrawElevation();
        }

        /// <summary>
        /// Selects the first story band containing the click. Bands span the whole canvas width, so
        /// clicks on level labels count too.
        /// </summary>
        private void ElevationCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(ElevationCanvas);
            for (int i = 0; i < _storyBands.Count; i++)
            {
                if (_storyBands[i].Contains(position))
                {
                    _vm.SelectedStoryIndex = i;
                    _vm.StatusText = "Tramo " + _vm.Levels[i].Name + " seleccionado.";
                    return;
                }
            }
        }

        /// <summary>
        /// Rebuilds the elevation in this z-order: story bands, wall, slab joints, boundary zones
        /// and stirrups, horizontals, web verticals, boundary bars, web tie marks, openings, level
        /// marks, extension labels, length dimension.
        /// </summary>
        private void DrawElevation()
        {
            Canvas canvas = ElevationCanvas;
            canvas.Children.Clear();
            _storyBands.Clear();
            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;
            double wallLength = _vm.WallLength;
            double wallHeight = _vm.WallHeight;
            IReadOnlyList<LevelMark> levels = _vm.Levels;
            if (width < 160.0 || height < 120.0 || wallLength <= 0.0 || wallHeight <= 0.0)
            {
                return;
            }
            // Vertical room is kept for the larger of the boundary and web extensions. Without
            // boundaries only the web extensions count.
            double below = Math.Max(0.0, Math.Max(_vm.BottomExtension, _vm.WebBottomExtension));
            double above = Math.Max(0.0, Math.Max(_vm.TopExtension, _vm.WebTopExtension));
            if (!_vm.HasAnyBoundary)
            {
                below = Math.Max(0.0, _vm.WebBottomExtension);
                above = Math.Max(0.0, _vm.WebTopExtension);
            }
            // Margins are 104 px on the left for level labels, 64 px on the right, 30 px on top
            // and 34 px at the bottom. A 768 × 500 canvas with L = 6000, H = 3000 and 600 above
            // gives min(600/6000, 436/3600) = 0.1 px/mm.
            double s = Math.Min((width - 104.0 - 64.0) / wallLength, (height - 30.0 - 34.0) / (wallHeight + below + above));
            if (s <= 0.0)
            {
                return;
            }
            double wallWidthPx = wallLength * s;
            // x0 centres the wall between the margins. baseY is the pixel row of height 0, below
            // the top margin, top extension and wall height.
            double x0 = 104.0 + (width - 104.0 - 64.0 - wallWidthPx) / 2.0;
            double baseY = 30.0 + above * s + wallHeight * s;
            double X(double mm) => x0 + mm * s;
            double Y(double mm) => baseY - mm * s;

            // Elevations are drawn relative to the first level.
            double baseElevation = levels.Count > 0 ? levels[0].Elevation : 0.0;
            // Story i spans levels i and i + 1, so Levels must hold at least StoryCount + 1
            // entries. Band indices match story indices, which click selection relies on.
            for (int i = 0; i < _vm.StoryCount; i++)
            {
                double bottom = Y(levels[i].Elevation - baseElevation);
                double top = Y(levels[i + 1].Elevation - baseElevation);
                var band = new Rect(0.0, top, width, Math.Max(0.0, bottom - top));
                _storyBands.Add(band);
                if (i == _vm.SelectedStoryIndex)
                {
                    AddRect(canvas, band, SelectedStoryFill, null, 0.0);
                }
            }

            AddRect(canvas, new Rect(X(0.0), Y(wallHeight), wallWidthPx, wallHeight * s), ConcreteFill, ConcreteStroke, 1.0);
            double jointPx = Math.Max(2.0, _vm.JointDepth * s);
            // Slab joints are drawn at every level above the first, overhanging the wall by 14 px
            // on each side and at least 2 px thick.
            for (int i = 1; i < levels.Count; i++)
            {
                double y = Y(levels[i].Elevation - baseElevation);
                AddRect(canvas, new Rect(X(0.0) - 14.0, y, wallWidthPx + 28.0, jointPx), SlabFill, ConcreteStroke, 1.0);
            }

            double boundaryLength = _vm.BoundaryLength;
            var zones = new List<Tuple<double, double>>();
            // Boundary zones in wall X, clamped to the wall: the start zone is 0..min(Lb, L) and
            // the end zone max(0, L − Lb)..L.
            if (_vm.HasStartBoundary && boundaryLength > 0.0)
            {
                zones.Add(Tuple.Create(0.0, Math.Min(boundaryLength, wallLength)));
            }
            if (_vm.HasEndBoundary && boundaryLength > 0.0)
            {
                zones.Add(Tuple.Create(Math.Max(0.0, wallLength - boundaryLength), wallLength));
            }
            foreach (Tuple<double, double> zone in zones)
            {
                AddRect(canvas, new Rect(X(zone.Item1), Y(wallHeight), (zone.Item2 - zone.Item1) * s, wallHeight * s), ConfinedFill, null, 0.0);
            }
            if (zones.Count > 0)
            {
                DrawBoundaryStirrups(canvas, zones, levels, baseElevation, X, Y, s, width);
            }

            List<double> zs = _vm.GetHorizontalZs(wallHeight, null);
            // Bars closer than 3 px are thinned: a first gap of 1.2 px draws every ceil(2.5) = 3rd
            // bar. The gap between the first two bars stands for the whole list.
            double zGap = zs.Count > 1 ? (zs[1] - zs[0]) * s : double.MaxValue;
            int zStep = zGap < 3.0 ? (int)Math.Ceiling(3.0 / zGap) : 1;
            double horizontalStart = X(_vm.HorizontalStartX);
            double horizontalEnd = X(_vm.HorizontalEndX(wallLength));
            for (int i = 0; i < zs.Count; i += zStep)
            {
                AddLine(canvas, new Point(horizontalStart, Y(zs[i])), new Point(horizontalEnd, Y(zs[i])), HorizontalStroke, 1.0);
            }

            List<double> xs = _vm.GetWebVerticalXs(wallLength);
            double xGap = xs.Count > 1 ? (xs[1] - xs[0]) * s : double.MaxValue;
            int xStep = xGap < 3.0 ? (int)Math.Ceiling(3.0 / xGap) : 1;
            // A positive extension carries the web bars below the base or above the top; otherwise
            // they stop at cover inside the wall.
            double webBottom = _vm.WebBottomExtension > 0.0 ? -_vm.WebBottomExtension : _vm.Cover;
            double webTop = _vm.WebTopExtension > 0.0 ? wallHeight + _vm.WebTopExtension : wallHeight - _vm.Cover;
            for (int i = 0; i < xs.Count; i += xStep)
            {
                AddLine(canvas, new Point(X(xs[i]), Y(webBottom)), new Point(X(xs[i]), Y(webTop)), WebBarFill, 1.0);
            }

            if (zones.Count > 0)
            {
                // Bars in one section column share an X, so X values within 0.5 mm collapse into
                // one line. Each line is mapped to wall X for the start boundary and, mirrored,
                // for the end boundary.
                List<double> barXs = _vm.GetBarPositions().Select(p => p.X).Distinct(new ToleranceComparer()).ToList();
                double barBottom = _vm.BottomExtension > 0.0 ? -_vm.BottomExtension : _vm.Cover;
                double barTop = _vm.TopExtension > 0.0 ? wallHeight + _vm.TopExtension : wallHeight - _vm.Cover;
                foreach (bool atEnd in new[] { false, true })
                {
                    if (atEnd ? !_vm.HasEndBoundary : !_vm.HasStartBoundary)
                    {
                        continue;
                    }
                    foreach (double barX in barXs)
                    {
                        double wallX = ConcreteWallRebarViewModel.SectionToWall(new Point(barX, 0.0), atEnd, wallLength, boundaryLength, _vm.Thickness).X;
                        AddLine(canvas, new Point(X(wallX), Y(barBottom)), new Point(X(wallX), Y(barTop)), BarFill, 1.5);
                    }
                }
            }

            // Tie dots mark every WebTieEveryHorizontal-th horizontal at each tie column. They are
            // skipped when rows or columns would be closer than 4 px.
            if (_vm.WebTiesActive && xs.Count > 0 && zs.Count > 0)
            {
                int every = Math.Max(1, _vm.WebTieEveryHorizontal);
                List<int> columns = _vm.GetWebTieColumns(xs.Count);
                double rowGap = zs.Count > every ? (zs[every] - zs[0]) * s : double.MaxValue;
                double columnGap = columns.Count > 1 ? (xs[columns[1]] - xs[columns[0]]) * s : double.MaxValue;
                if (rowGap >= 4.0 && columnGap >= 4.0)
                {
                    foreach (int column in columns)
                    {
                        for (int i = 0; i < zs.Count; i += every)
                        {
                            AddEllipse(canvas, new Point(X(xs[column]), Y(_vm.WebTieZ(zs[i]))), 4.0, InteriorStroke, false);
                        }
                    }
                }
            }

            // Openings are painted white over the wall and crossed by both diagonals.
            foreach (WallOpening opening in _vm.Openings)
            {
                AddRect(canvas, new Rect(X(opening.X0), Y(opening.Z1), opening.Width * s, opening.Height * s), OpeningFill, ConcreteStroke, 1.0);
                var topLeft = new Point(X(opening.X0), Y(opening.Z1));
                var bottomRight = new Point(X(opening.X1), Y(opening.Z0));
                AddLine(canvas, topLeft, bottomRight, CoverStroke, 1.0);
                AddLine(canvas, new Point(topLeft.X, bottomRight.Y), new Point(bottomRight.X, topLeft.Y), CoverStroke, 1.0);
            }

            for (int i = 0; i < levels.Count; i++)
            {
                DrawLevelMark(canvas, levels[i], Y(levels[i].Elevation - baseElevation), width, 104.0);
            }

            // Extension labels sit right of the wall, centred on the bottom and top extension
            // ranges. They count the same extensions as the vertical room above.
            double bottomExtension = _vm.HasAnyBoundary ? Math.Max(_vm.BottomExtension, _vm.WebBottomExtension) : _vm.WebBottomExtension;
            double topExtension = _vm.HasAnyBoundary ? Math.Max(_vm.TopExtension, _vm.WebTopExtension) : _vm.WebTopExtension;
            double labelX = X(wallLength) + 6.0;
            double labelWidth = Math.Max(20.0, width - labelX - 2.0);
            if (bottomExtension > 0.0)
            {
                AddText(canvas, "Inf. " + _vm.FormatLength(bottomExtension), labelX, Y(-bottomExtension / 2.0) - 8.0, ConfinedStroke, 11.0, FontWeights.SemiBold, false, labelWidth);
            }
            if (topExtension > 0.0)
            {
                AddText(canvas, "Sup. " + _vm.FormatLength(topExtension), labelX, Y(wallHeight + topExtension / 2.0) - 8.0, ConfinedStroke, 11.0, FontWeights.SemiBold, false, labelWidth);
            }

            // The overall length dimension is drawn 12 px below the lowest extension.
            double dimY = Y(-below) + 12.0;
            AddLine(canvas, new Point(X(0.0), dimY), new Point(X(wallLength), dimY), DimBrush, 1.0);
            AddLine(canvas, new Point(X(0.0), dimY - 4.0), new Point(X(0.0), dimY + 4.0), DimBrush, 1.0);
            AddLine(canvas, new Point(X(wallLength), dimY - 4.0), new Point(X(wallLength), dimY + 4.0), DimBrush, 1.0);
            AddText(canvas, "L = " + _vm.FormatLengthWithUnit(wallLength), (X(0.0) + X(wallLength)) / 2.0, dimY + 2.0, DimBrush, 11.0, null, true);
        }

        /// <summary>
        /// Draws boundary stirrups story by story. Each run from GetStirrupRuns places Count lines
        /// from Start at Spacing, inset by cover in every zone, with confined runs in their own
        /// colour. For the selected story, each run is labelled Count@Spacing right of the outer
        /// zone, with a dash for a single stirrup.
        /// </summary>
        private void DrawBoundaryStirrups(Canvas canvas, List<Tuple<double, double>> zones, IReadOnlyList<LevelMark> levels, double baseElevation, Func<double, double> X, Func<double, double> Y, double s, double canvasWidth)
        {
            double cover = _vm.Cover;
            for (int story = 0; story < _vm.StoryCount; story++)
            {
                double storyBase = levels[story].Elevation - baseElevation;
                List<StirrupRun> runs = _vm.GetStirrupRuns(_vm.GetStoryHeight(story));
                bool selected = story == _vm.SelectedStoryIndex;
                foreach (StirrupRun run in runs)
                {
                    Brush brush = run.IsConfined ? ConfinedStroke : StirrupStroke;
                    double gapPx = run.Spacing * s;
                    // A single-stirrup run is never thinned, whatever its spacing. Denser runs
                    // keep roughly one drawn line per 3 px.
                    int step = run.Count > 1 && gapPx < 3.0 ? (int)Math.Ceiling(3.0 / gapPx) : 1;
                    for (int i = 0; i < run.Count; i += step)
                    {
                        double y = Y(storyBase + run.Start + i * run.Spacing);
                        foreach (Tuple<double, double> zone in zones)
                        {
                            AddLine(canvas, new Point(X(zone.Item1 + cover), y), new Point(X(zone.Item2 - cover), y), brush, 1.0);
                        }
                    }
                    if (selected)
                    {
                        string spacing = run.Count > 1 ? _vm.FormatLength(run.Spacing) : "—";
                        double labelY = (Y(storyBase + run.Start) + Y(storyBase + run.End)) / 2.0 - 8.0;
                        double labelX = X(zones.Max(z => z.Item2)) + 6.0;
                        AddText(canvas, $"{run.Count}@{spacing}", labelX, labelY, brush, 11.0, FontWeights.SemiBold, false, Math.Max(20.0, canvasWidth - labelX - 2.0));
                    }
                }
            }
        }

        /// <summary>
        /// Draws a dashed level line across the canvas, with the name above it and the formatted
        /// elevation below, both trimmed to the label column.
        /// </summary>
        private void DrawLevelMark(Canvas canvas, LevelMark level, double y, double canvasWidth, double labelWidth)
        {
            AddLine(canvas, new Point(0.0, y), new Point(canvasWidth, y), LevelStroke, 1.0, true);
            AddText(canvas, level.Name, 8.0, y - 18.0, TextFill, 12.0, FontWeights.SemiBold, false, labelWidth - 8.0);
            AddText(canvas, _vm.FormatElevation(level.Elevation), 8.0, y + 2.0, DimBrush, 11.0, null, false, labelWidth - 8.0);
        }

        // ----- Drawing helpers -----

        private static Brush MakeBrush(byte r, byte g, byte b)
        {
            // Freezing makes the brush immutable, so a single static instance is shared by all
            // shapes without change tracking.
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Every element drawn by these helpers sets IsHitTestVisible to false. Mouse events then
        /// reach the canvas itself, and all hit testing is done from geometry in code.
        /// </summary>
        private static void AddRect(Canvas canvas, Rect rect, Brush fill, Brush stroke, double thickness, bool dashed = false)
        {
            var rectangle = new Rectangle
            {
                Width = rect.Width,
                Height = rect.Height,
                Fill = fill,
                Stroke = stroke,
                StrokeThickness = thickness,
                IsHitTestVisible = false
            };
            if (dashed)
            {
                rectangle.StrokeDashArray = new DoubleCollection { 4.0, 3.0 };
            }
            Canvas.SetLeft(rectangle, rect.X);
            Canvas.SetTop(rectangle, rect.Y);
            canvas.Children.Add(rectangle);
        }

        /// <summary>
        /// closed picks a Polygon, which joins the last point back to the first; otherwise a
        /// Polyline. The dash pattern is in multiples of the stroke thickness.
        /// </summary>
        private static void AddPolyline(Canvas canvas, IEnumerable<Point> points, Brush stroke, double thickness, bool closed, bool dashed = false)
        {
            Shape shape;
            if (closed)
            {
                shape = new Polygon { Points = new PointCollection(points) };
            }
            else
            {
                shape = new Polyline { Points = new PointCollection(points) };
            }
            shape.Stroke = stroke;
            shape.StrokeThickness = thickness;
            shape.StrokeLineJoin = PenLineJoin.Round;
            shape.StrokeStartLineCap = PenLineCap.Round;
            shape.StrokeEndLineCap = PenLineCap.Round;
            shape.IsHitTestVisible = false;
            if (dashed)
            {
                shape.StrokeDashArray = new DoubleCollection { 4.0, 3.0 };
            }
            canvas.Children.Add(shape);
        }

        private static void AddLine(Canvas canvas, Point a, Point b, Brush stroke, double thickness, bool dashed = false)
        {
            var line = new Line
            {
                X1 = a.X,
                Y1 = a.Y,
                X2 = b.X,
                Y2 = b.Y,
                Stroke = stroke,
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            // Lines use a longer 6/4 dash than rectangles and polylines.
            if (dashed)
            {
                line.StrokeDashArray = new DoubleCollection { 6.0, 4.0 };
            }
            canvas.Children.Add(line);
        }

        /// <summary>
        /// An optional white outline separates overlapping dots.
        /// </summary>
        private static void AddEllipse(Canvas canvas, Point center, double diameter, Brush fill, bool stroke = true)
        {
            var ellipse = new Ellipse
            {
                Width = diameter,
                Height = diameter,
                Fill = fill,
                Stroke = stroke ? Brushes.White : null,
                StrokeThickness = stroke ? 1.0 : 0.0,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(ellipse, center.X - diameter / 2.0);
            Canvas.SetTop(ellipse, center.Y - diameter / 2.0);
            canvas.Children.Add(ellipse);
        }

        /// <summary>
        /// Centred text is measured first and shifted left by half its width. Text wider than
        /// maxWidth is trimmed with an ellipsis. The block is returned so callers can add a
        /// background or a rotation.
        /// </summary>
        private static TextBlock AddText(Canvas canvas, string text, double x, double y, Brush foreground, double size, FontWeight? weight = null, bool centerX = false, double maxWidth = double.PositiveInfinity)
        {
            var block = new TextBlock
            {
                Text = text,
                Foreground = foreground,
                FontSize = size,
                FontWeight = weight ?? FontWeights.Normal,
                MaxWidth = maxWidth,
                TextTrimming = TextTrimming.CharacterEllipsis,
                IsHitTestVisible = false
            };
            if (centerX)
            {
                block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                x -= block.DesiredSize.Width / 2.0;
            }
            Canvas.SetLeft(block, x);
            Canvas.SetTop(block, y);
            canvas.Children.Add(block);
            return block;
        }

        /// <summary>
        /// Treats bar coordinates closer than half a millimetre as the same position.
        /// </summary>
        private sealed class ToleranceComparer : IEqualityComparer<double>
        {
            /// <summary>
            /// Two coordinates within half a millimetre compare equal.
            /// </summary>
            public bool Equals(double a, double b)
            {
                return Math.Abs(a - b) < 0.5;
            }

            /// <summary>
            /// A constant hash puts every value in one bucket, so Distinct compares each value with
            /// Equals against those already kept. Any other hash could separate values that Equals
            /// treats as equal.
            /// </summary>
            public int GetHashCode(double value)
            {
                return 0;
            }
        }
    }
}
