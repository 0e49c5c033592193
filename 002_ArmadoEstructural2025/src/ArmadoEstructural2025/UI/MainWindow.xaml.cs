/*
 * Edits a column's reinforcement in a WPF window. It draws a scaled cross-section on SectionCanvas
 * and a story-by-story elevation on ElevationCanvas, and turns mouse and key input into calls on
 * the view model. Each draw clears its canvas and rebuilds every shape. DrawSection also refreshes
 * _scale, _origin, _barsOnScreen and _barRadiusPx, which every hit test and ToModel read, so
 * picking always uses the geometry of the last section draw. Input runs either as two-bar picking
 * or as a sketch mode (polygon drafting, vertex drag and insertion, ties between bars); both share
 * the private state fields that ResetSketchState and the End/Cancel methods return to rest.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ArmadoEstructural2025.ViewModels;
using Shapes = System.Windows.Shapes;

namespace ArmadoEstructural2025.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Screen-space pixel tolerances and sizes; SnapSketchPoint divides SnapPx by _scale to get a
    /// tolerance in model units.
    /// </summary>
    private const double VertexHitPx = 8;
    private const double EdgeHitPx = 6;
    private const double SnapPx = 8;
    private const double HandleSizePx = 9;
    /// <summary>
    /// Pixels kept free around the section on every side when DrawSection fits it to the canvas.
    /// </summary>
    private const double SectionMargin = 72;
    /// <summary>
    /// Floor for the bar hit radius in HitTestBar, and the radius within which a click on the first
    /// draft vertex closes the polygon.
    /// </summary>
    private const double MinHitTolerance = 10;

    /// <summary>
    /// Records which rule produced the current sketch cursor. DrawSnapMarker picks its marker from
    /// it; None and Close draw no marker, and Close instead enlarges the first draft vertex.
    /// </summary>
    private enum SnapKind
    {
        None,
        Grid,
        Bar,
        Align,
        Ortho,
        Close
    }

    private readonly ColumnRebarViewModel _vm;
    /// <summary>
    /// Screen centres of the bars, rebuilt on every DrawSection in the same index order as
    /// GetBarPositions, so an index from HitTestBar is a bar index.
    /// </summary>
    private readonly List<Point> _barsOnScreen = new();
    /// <summary>
    /// First bar of a two-bar pick; HandleTwoPointsClick only adds to it while it is empty, so it
    /// holds at most one entry.
    /// </summary>
    private readonly List<int> _pendingBars = new();
    /// <summary>
    /// Screen band of each story on the elevation canvas, indexed by story, used to map clicks to
    /// SelectedStoryIndex.
    /// </summary>
    private readonly List<Rect> _storyBands = new();
    private Point _mouse;
    private int _hoverBar = -1;
    /// <summary>
    /// Pixels per model unit; zero until DrawSection first fits the section, which is why the
    /// sketch handlers return early while it is not positive.
    /// </summary>
    private double _scale;
    private Point _origin;
    /// <summary>
    /// Largest drawn bar radius in pixels from the last DrawSection; it widens the bar hit and bar
    /// snap tolerances.
    /// </summary>
    private double _barRadiusPx;

    /// <summary>
    /// Model-space vertices of the polygon being drafted; it becomes a free stirrup once closed
    /// with three or more points.
    /// </summary>
    private readonly List<Point> _draft = new();
    /// <summary>
    /// Pairs of model points drawn as dashed alignment or ortho guides; SnapSketchPoint clears and
    /// refills it on every call.
    /// </summary>
    private readonly List<Tuple<Point, Point>> _guides = new();
    private StirrupShape? _selectedShape;
    private StirrupShape? _hoverShape;
    private int _hoverVertex = -1;
    private int _hoverEdge = -1;
    /// <summary>
    /// Model point on an edge of the selected free shape where a click would insert a new vertex.
    /// </summary>
    private Point _hoverEdgePoint;
    private bool _isDragging;
    private int _dragVertex = -1;
    /// <summary>
    /// Vertex position before a drag, put back by EndDrag on cancel or when the result is
    /// degenerate.
    /// </summary>
    private Point _dragOriginal;
    private bool _isDraggingTie;
    /// <summary>
    /// Index into the tie's BarIndices of the end being dragged; 1 - _dragTieEnd is the end that
    /// stays fixed.
    /// </summary>
    private int _dragTieEnd = -1;
    private int _tieDragTargetBar = -1;
    /// <summary>
    /// Bar chosen as the first end of a new tie; -1 while no tie is being started.
    /// </summary>
    private int _tieStartBar = -1;
    /// <summary>
    /// Snapped model point shown as the sketch cursor; null hides the cursor marker and the draft's
    /// rubber band.
    /// </summary>
    private Point? _sketchCursor;
    private SnapKind _snapKind;

    /// <summary>
    /// All brushes come from MakeBrush, which freezes them so these static instances can be shared
    /// by every shape drawn.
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
    private static readonly Brush HoverFill = MakeBrush(30, 111, 217);
    private static readonly Brush DimBrush = MakeBrush(107, 114, 128);
    private static readonly Brush LevelStroke = MakeBrush(156, 163, 175);
    private static readonly Brush SlabFill = MakeBrush(209, 213, 219);
    private static readonly Brush SelectedStoryFill = MakeBrush(232, 241, 252);
    private static readonly Brush TextFill = MakeBrush(31, 41, 55);
    private static readonly Brush ConfinedStroke = MakeBrush(217, 119, 6);
    private static readonly Brush ConfinedFill = MakeBrush(254, 243, 199);

    public MainWindow(ColumnRebarViewModel viewModel)
    {
        // InitializeComponent must run before the canvas event is hooked, because SectionCanvas is
        // only set once the markup loads.
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = _vm;

        _vm.PreviewChanged += ViewModel_PreviewChanged;
        _vm.PropertyChanged += ViewModel_PropertyChanged;
        SectionCanvas.LostMouseCapture += SectionCanvas_LostMouseCapture;

        // RedrawAll does nothing until IsLoaded, so Loaded triggers the first full draw once
        // canvas sizes are known.
        Loaded += (_, _) => RedrawAll();
        Closed += (_, _) =>
        {
            // Unhooking on Closed drops the view model's references to this window's handlers.
            _vm.PreviewChanged -= ViewModel_PreviewChanged;
            _vm.PropertyChanged -= ViewModel_PropertyChanged;
        };
    }

    private void ViewModel_PreviewChanged(object? sender, EventArgs e)
    {
        RedrawAll();
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Switching tool or mode clears hover, any pending pick and all sketch state, cancelling a
        // drag in progress, so no half-done action carries into the new tool. A change in bar
        // layout only cancels the pending pick, because its stored index may now point at another
        // bar.
        switch (e.PropertyName)
        {
            case nameof(ColumnRebarViewModel.IsTwoPointsMode):
            case nameof(ColumnRebarViewModel.IsSketchMode):
            case nameof(ColumnRebarViewModel.IsDiameterMode):
            case nameof(ColumnRebarViewModel.IsClosedStirrupTool):
            case nameof(ColumnRebarViewModel.IsTieTool):
                _hoverBar = -1;
                _pendingBars.Clear();
                ResetSketchState();
                DrawSection();
                break;
            case nameof(ColumnRebarViewModel.BarsCircular):
            case nameof(ColumnRebarViewModel.BarsAlongX):
            case nameof(ColumnRebarViewModel.BarsAlongY):
                CancelPending(null);
                break;
        }
    }

    private void RedrawAll()
    {
        // Skipped before load, since the canvases have no size yet and would draw nothing.
        if (!IsLoaded)
        {
            return;
        }

        DrawSection();
        DrawElevation();
    }

    // ------------------------------------------------------------------ stirrup builder

    private void UndoStirrup_Click(object sender, RoutedEventArgs e)
    {
        // While a sketch draft is open, Undo removes its last vertex instead of a stored stirrup.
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
        CancelPending(null);
        ResetSketchState();
        _vm.ClearInteriorStirrups();
    }

    private void ClearDiameterOverrides_Click(object sender, RoutedEventArgs e)
    {
        _vm.ClearAllDiameterOverrides();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        CancelPending(null);
        ResetSketchState();
        _vm.Reset();
        _vm.StatusText = "Valores de armado restablecidos.";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Validate reports its message through error; the message goes to both the status line and
        // a warning box, and the window stays open.
        if (!_vm.Validate(out string? error))
        {
            _vm.StatusText = error!;
            MessageBox.Show(this, error, "Armado Estructural", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The preview (tunnelling) event lets sketch keys be handled before the focused control
        // sees them; HandleSketchKey declines Enter, Backspace and Delete while a TextBox has
        // focus so typing still works.
        if (_vm.IsSketchMode)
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

    // ------------------------------------------------------------------ both sketches

    private void SectionCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        DrawSection();
    }

    private void SectionCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        _mouse = e.GetPosition(SectionCanvas);

        if (_vm.IsSketchMode)
        {
            SketchMouseMove(_mouse);
            return;
        }

        int hit = HitTestBar(_mouse);
        // Redraws when the hovered bar changes, and on every move while a pick is pending, because
        // the dashed rubber band follows the mouse.
        if (hit != _hoverBar || _pendingBars.Count > 0)
        {
            _hoverBar = hit;
            DrawSection();
        }
    }

    private void SectionCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        _hoverBar = -1;
        // Sketch hover state is kept while a drag runs, since mouse capture still delivers moves
        // from outside the canvas.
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
        Point screen = e.GetPosition(SectionCanvas);

        if (_vm.IsSketchMode)
        {
            SketchMouseDown(screen, e.ClickCount);
            e.Handled = true;
            return;
        }

        int hit = HitTestBar(screen);
        if (hit < 0)
        {
            // The hint is shown only with no pick pending, so the "choose the second bar" message
            // stays up after a miss.
            if (_pendingBars.Count == 0)
            {
                _vm.StatusText = "Haz clic sobre una barra longitudinal.";
            }

            return;
        }

        // In diameter mode a left click applies the current diameter to the clicked bar; a right
        // click clears that bar's override.
        if (_vm.IsDiameterMode)
        {
            _vm.ApplyDiameter(hit);
            e.Handled = true;
            return;
        }

        HandleTwoPointsClick(hit);
        DrawSection();
        e.Handled = true;
    }

    private void SectionCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_vm.IsSketchMode)
        {
            SketchMouseUp();
            e.Handled = true;
        }
    }

    private void SectionCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_vm.IsSketchMode)
        {
            SketchRightClick(e.GetPosition(SectionCanvas));
            e.Handled = true;
            return;
        }

        if (_vm.IsDiameterMode)
        {
            int hit = HitTestBar(e.GetPosition(SectionCanvas));
            if (hit >= 0)
            {
                _vm.ClearDiameterOverride(hit);
            }

            e.Handled = true;
            return;
        }

        if (_pendingBars.Count > 0)
        {
            CancelPending("Selección cancelada.");
            e.Handled = true;
        }
    }

    /// <summary>
    /// Losing capture in the middle of a drag commits it, as a mouse-up would. The End methods
    /// clear their drag flag before releasing capture, so the capture loss their own release causes
    /// returns early here.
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
    /// Pick flow: click bar index 2, then 2 stays pending; clicking 2 again cancels; clicking 5
    /// instead sends [2, 5] to TryAddStirrup and empties the pending list. Status messages show
    /// indices plus one.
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

        List<int> pair = new() { _pendingBars[0], bar };
        _pendingBars.Clear();
        _vm.TryAddStirrup(pair);
    }

    private void CancelPending(string? status)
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

    private int HitTestBar(Point screenPoint)
    {
        // The hit radius grows with the drawn bar size: a radius of 12 px gives max(10, 15) = 15
        // px. The nearest bar inside it wins, with ties kept by the lower index because of the
        // strict comparison; an empty list returns -1.
        double tolerance = Math.Max(MinHitTolerance, _barRadiusPx + 3);
        int best = -1;
        double bestDist = double.MaxValue;

        for (int i = 0; i < _barsOnScreen.Count; i++)
        {
            double dist = (_barsOnScreen[i] - screenPoint).Length;
            if (dist <= tolerance && dist < bestDist)
            {
                best = i;
                bestDist = dist;
            }
        }

        return best;
    }

    // ------------------------------------------------------------------ free sketch and ties

    private void SketchMouseDown(Point screen, int clickCount)
    {
        // Without a scale, ToModel would divide by zero. Precedence is: tie tool, open draft,
        // vertex hit (drag), edge of selected free shape (insert then drag), any edge (select),
        // deselect, and finally start a new draft.
        if (_scale <= 0)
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
            // The draft closes once it has at least three vertices and either a double click
            // arrives or the click lands within MinHitTolerance of the first vertex.
            if (_draft.Count >= 3 && (clickCount >= 2 || IsNearFirstDraftVertex(screen)))
            {
                FinishDraft();
                return;
            }

            Point last = _draft[^1];
            Point next = SnapSketchPoint(ToModel(screen), _draft, last);
            // Points within 0.5 model units of the last vertex are not added, so a repeated click
            // on one spot adds no zero-length edge.
            if ((next - last).Length > 0.5)
            {
                _draft.Add(next);
            }

            UpdateDraftStatus();
            DrawSection();
            return;
        }

        if (HitVertexAny(screen, out StirrupShape? hitShape, out int hitVertex))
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

        if (_selectedShape != null && _selectedShape.IsFree &&
            HitEdge(_selectedShape, screen, out int edge, out Point onEdge))
        {
            // Edge i runs from vertex i to i + 1, so the new vertex goes in at i + 1; edge 2 of a
            // four-vertex shape inserts at 3. The drag starts only if InsertVertex accepted it.
            int insertAt = edge + 1;
            if (_vm.InsertVertex(_selectedShape, insertAt, onEdge))
            {
                BeginDrag(insertAt);
            }

            return;
        }

        if (HitEdgeAny(screen, out StirrupShape? edgeShape))
        {
            SelectShape(edgeShape);
            return;
        }

        if (_selectedShape != null)
        {
            _selectedShape = null;
            _vm.StatusText = "Selección quitada. Haz clic para empezar un estribo nuevo.";
            DrawSection();
            return;
        }

        // The first draft vertex snaps with no alignment references and no ortho origin, so only
        // bar and grid snapping apply.
        _draft.Add(SnapSketchPoint(ToModel(screen), Enumerable.Empty<Point>(), null));
        UpdateDraftStatus();
        DrawSection();
    }

    private void TieMouseDown(Point screen)
    {
        int bar = HitTestBar(screen);

        // Second stage of a new tie: a miss only repeats the hint, the same bar cancels, and any
        // other bar calls AddTie. The start is cleared whatever AddTie returns, and the selection
        // moves only when a tie came back.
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

            StirrupShape? tie = _vm.AddTie(_tieStartBar, bar);
            _tieStartBar = -1;
            if (tie != null)
            {
                _selectedShape = tie;
            }

            DrawSection();
            return;
        }

        // The ends of a selected tie sit on bars, so they are checked before the bar hit;
        // otherwise clicking an end would start a new tie instead of dragging it.
        if (_selectedShape != null && _selectedShape.IsTie && HitVertex(_selectedShape, screen, out int end))
        {
            BeginTieDrag(end);
            return;
        }

        if (bar >= 0)
        {
            _selectedShape = null;
            _tieStartBar = bar;
            _vm.StatusText = $"Barra {bar + 1} elegida. Haz clic en la segunda barra.";
            DrawSection();
            return;
        }

        if (HitVertexAny(screen, out StirrupShape? hitShape, out int hitVertex))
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

        if (HitEdgeAny(screen, out StirrupShape? edgeShape))
        {
            SelectShape(edgeShape);
            return;
        }

        _selectedShape = null;
        _vm.StatusText = "Haz clic sobre una barra longitudinal para empezar la grapa.";
        DrawSection();
    }

    private void SketchMouseMove(Point screen)
    {
        if (_scale <= 0)
        {
            return;
        }

        Point model = ToModel(screen);

        if (_isDraggingTie && _selectedShape != null)
        {
            // The target excludes the bar at the fixed end, so a drag can never join both ends to
            // one bar.
            int fixedBar = _selectedShape.BarIndices[1 - _dragTieEnd];
            int hit = HitTestBar(screen);
            _tieDragTargetBar = hit == fixedBar ? -1 : hit;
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
            // Neighbour indices wrap around the closed shape: dragging vertex 0 of 4 uses vertices
            // 3 and 1 as alignment references and 3 as the Shift ortho origin. MoveVertex is
            // applied live on every move, and _dragOriginal keeps the start for cancel.
            List<Point> vertices = _selectedShape.Vertices;
            int count = vertices.Count;
            Point previous = vertices[(_dragVertex - 1 + count) % count];
            Point following = vertices[(_dragVertex + 1) % count];
            Point snapped = SnapSketchPoint(model, new[] { previous, following }, previous);
            _sketchCursor = snapped;
            _vm.StatusText = $"Vértice {_dragVertex + 1}: {FormatPoint(snapped)}";
            _vm.MoveVertex(_selectedShape, _dragVertex, snapped);
            return;
        }

        if (_tieStartBar >= 0)
        {
            _hoverBar = HitTestBar(screen);
            _sketchCursor = model;
            _snapKind = _hoverBar >= 0 && _hoverBar != _tieStartBar ? SnapKind.Bar : SnapKind.None;
            DrawSection();
            return;
        }

        if (_draft.Count > 0)
        {
            // Near the first vertex the cursor jumps onto it and Close is shown. Otherwise the
            // cursor snaps against all draft vertices, with the last one as ortho origin, and the
            // status shows the segment length and position.
            if (_draft.Count >= 3 && IsNearFirstDraftVertex(screen))
            {
                _guides.Clear();
                _snapKind = SnapKind.Close;
                _sketchCursor = _draft[0];
                _vm.StatusText = "Haz clic para cerrar el estribo.";
            }
            else
            {
                Point last = _draft[^1];
                Point cursor = SnapSketchPoint(model, _draft, last);
                _sketchCursor = cursor;
                _vm.StatusText = "Tramo " + _vm.FormatLengthWithUnit((cursor - last).Length) + " · " +
                                 FormatPoint(cursor);
            }

            DrawSection();
            return;
        }

        // Idle hover: clear every hover state, then test in order: a selected tie's ends, bars
        // (tie tool), any editable vertex, and the selected free shape's edges. The cursor shape
        // reflects the first match.
        _guides.Clear();
        _hoverShape = null;
        _hoverVertex = -1;
        _hoverEdge = -1;
        _hoverBar = -1;

        bool tieTool = _vm.IsTieTool;
        if (tieTool && _selectedShape != null && _selectedShape.IsTie &&
            HitVertex(_selectedShape, screen, out int tieEnd))
        {
            _hoverShape = _selectedShape;
            _hoverVertex = tieEnd;
            SectionCanvas.Cursor = Cursors.SizeAll;
        }
        else if (tieTool && (_hoverBar = HitTestBar(screen)) >= 0)
        {
            SectionCanvas.Cursor = Cursors.Hand;
        }
        else if (HitVertexAny(screen, out StirrupShape? hitShape, out int hitVertex))
        {
            _hoverShape = hitShape;
            _hoverVertex = hitVertex;
            SectionCanvas.Cursor = Cursors.SizeAll;
        }
        else if (!tieTool && _selectedShape != null && _selectedShape.IsFree &&
                 HitEdge(_selectedShape, screen, out int edge, out Point onEdge))
        {
            _hoverShape = _selectedShape;
            _hoverEdge = edge;
            _hoverEdgePoint = onEdge;
            SectionCanvas.Cursor = Cursors.Hand;
        }
        else
        {
            SectionCanvas.Cursor = Cursors.Cross;
        }

        // The snapped preview cursor appears only where a click would start a new draft: not in
        // the tie tool, nothing selected and no vertex under the mouse.
        if (tieTool || _selectedShape != null || _hoverVertex >= 0)
        {
            _sketchCursor = null;
        }
        else
        {
            _sketchCursor = SnapSketchPoint(model, Enumerable.Empty<Point>(), null);
        }

        DrawSection();
    }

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

    private void SketchRightClick(Point screen)
    {
        // Right click unwinds one level: cancel a tie drag, cancel a vertex drag, drop a tie
        // start, remove the last draft vertex. Otherwise, on a vertex, it selects a tie or deletes
        // that vertex of a free shape.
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

        if (HitVertexAny(screen, out StirrupShape? hitShape, out int hitVertex))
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
        // The return value becomes e.Handled; returning false lets the key reach the focused
        // control.
        bool typing = Keyboard.FocusedElement is TextBox;

        switch (key)
        {
            // Escape undoes the innermost pending action only, in the same order as a right click,
            // ending with deselection.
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

            case Key.Delete:
                if (typing || _selectedShape == null || _isDragging || _isDraggingTie)
                {
                    return false;
                }

                // Delete removes only the hovered vertex when it belongs to the selected free
                // shape; otherwise it deletes the whole selected stirrup or tie.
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
    /// Expects _selectedShape to be set by the caller. Capturing the mouse keeps move and release
    /// events coming from outside the canvas.
    /// </summary>
    private void BeginDrag(int vertex)
    {
        _isDragging = true;
        _dragVertex = vertex;
        _dragOriginal = _selectedShape!.Vertices[vertex];
        _hoverVertex = -1;
        _hoverEdge = -1;
        SectionCanvas.CaptureMouse();
        _vm.StatusText = $"Arrastrando vértice {vertex + 1}. Suelta para confirmar; Esc o clic derecho cancela.";
        DrawSection();
    }

    private void EndDrag(bool commit)
    {
        if (!_isDragging)
        {
            return;
        }

        // Cleared before the capture release below, so the LostMouseCapture that release can raise
        // finds no drag to end.
        _isDragging = false;
        StirrupShape? shape = _selectedShape;
        // The bounds check guards against a vertex list that no longer holds the dragged index.
        if (shape != null && _dragVertex >= 0 && _dragVertex < shape.Vertices.Count)
        {
            // An absolute area under 100 square model units counts as degenerate whatever the
            // winding, and the vertex is put back even on commit. Dragging a triangle's vertex
            // onto a neighbour gives an area near zero.
            bool degenerate = Math.Abs(ColumnRebarViewModel.PolygonArea(shape.Vertices)) < 100;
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

    private void FinishDraft()
    {
        // If AddFreeStirrup returns null the draft is kept, so the user can keep editing it.
        StirrupShape? shape = _vm.AddFreeStirrup(_draft);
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

    private void CancelDraft(string? status)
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

    private void RemoveLastDraftVertex()
    {
        if (_draft.Count == 0)
        {
            return;
        }

        _draft.RemoveAt(_draft.Count - 1);
        // Removing the only vertex cancels the draft completely, which also clears guides and the
        // cursor.
        if (_draft.Count == 0)
        {
            CancelDraft("Boceto cancelado.");
            return;
        }

        UpdateDraftStatus();
        DrawSection();
    }

    private void UpdateDraftStatus()
    {
        _vm.StatusText = _draft.Count >= 3
            ? $"Boceto: {_draft.Count} vértices. Clic en el primero, doble clic o Enter para cerrar."
            : $"Boceto: {_draft.Count} vértice(s). Sigue añadiendo vértices (Retroceso borra el último).";
    }

    /// <summary>
    /// No original position is stored: a tie end only changes on release, through MoveTieEnd.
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

    private void EndTieDrag(bool commit)
    {
        if (!_isDraggingTie)
        {
            return;
        }

        _isDraggingTie = false;
        StirrupShape? shape = _selectedShape;
        if (shape != null && shape.IsTie)
        {
            // The end moves only if a target bar was found and differs from the current one.
            // MoveTieEnd may return a shape, which then becomes the selection. A click on an end
            // with no movement just reports the selection.
            int currentBar = shape.BarIndices[_dragTieEnd];
            if (!commit)
            {
                _vm.StatusText = "Movimiento cancelado.";
            }
            else if (_tieDragTargetBar >= 0 && _tieDragTargetBar != currentBar)
            {
                StirrupShape? moved = _vm.MoveTieEnd(shape, _dragTieEnd, _tieDragTargetBar);
                if (moved != null)
                {
                    _selectedShape = moved;
                }
            }
            else
            {
                _vm.StatusText =
                    $"Grapa entre las barras {shape.BarIndices[0] + 1} y {shape.BarIndices[1] + 1} seleccionada. " +
                    "Arrastra un extremo a otra barra o pulsa Supr para borrarla.";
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

    private void CancelTieStart(string? status)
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

    private void SelectShape(StirrupShape shape)
    {
        _selectedShape = shape;
        _vm.StatusText = shape.IsTie
            ? "Grapa seleccionada. Arrastra un extremo a otra barra (herramienta Grapa) o pulsa Supr para borrarla."
            : $"Estribo seleccionado ({shape.Vertices.Count} vértices). Arrastra sus vértices o pulsa Supr para borrarlo.";
        DrawSection();
    }

    private void ResetSketchState()
    {
        // Drags are cancelled first, while _selectedShape is still set, so EndDrag can put the
        // vertex back and capture is released before the selection is cleared.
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
    /// Snap priority: a bar (returns its wrap point), then Shift ortho, then per-axis alignment to
    /// references, then grid rounding; the result is finally clamped to the stirrup zone. Side
    /// effects: _snapKind and _guides describe the outcome for drawing.
    /// </summary>
    private Point SnapSketchPoint(Point raw, IEnumerable<Point> references, Point? orthoFrom)
    {
        _guides.Clear();
        // Pixel tolerances become model tolerances: at 0.5 px per unit, SnapPx 8 gives 16 units,
        // and a bar radius of 10 px gives (10 + 8) / 0.5 = 36 units around the bar centre.
        double snapMm = SnapPx / _scale;
        double barSnapMm = (_barRadiusPx + SnapPx) / _scale;

        List<Point> bars = _vm.GetBarPositions();
        // The first bar in index order inside either tolerance wins, not the nearest one.
        for (int i = 0; i < bars.Count; i++)
        {
            Point bar = bars[i];
            Point wrap = _vm.GetBarWrapPoint(bar, i);
            if ((raw - bar).Length <= barSnapMm || (raw - wrap).Length <= snapMm)
            {
                _snapKind = SnapKind.Bar;
                return _vm.ClampToStirrupZone(wrap);
            }
        }

        Point result = raw;
        bool lockedX = false;
        bool lockedY = false;
        _snapKind = SnapKind.Grid;

        if (orthoFrom.HasValue && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            // The larger delta picks the direction: (30, -5) from the origin is horizontal, so Y
            // is locked to the origin's Y; (4, -20) locks X instead.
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
        // For each axis, the first reference within tolerance fixes that coordinate. An axis
        // already locked by ortho is skipped.
        foreach (Point reference in references)
        {
            if (!lockedX && Math.Abs(result.X - reference.X) <= snapMm)
            {
                result.X = reference.X;
                lockedX = true;
                alignX = reference;
            }

            if (!lockedY && Math.Abs(result.Y - reference.Y) <= snapMm)
            {
                result.Y = reference.Y;
                lockedY = true;
                alignY = reference;
            }
        }

        // Align replaces Ortho as the snap kind, so the ortho guide below is only drawn when no
        // alignment happened.
        if (alignX.HasValue || alignY.HasValue)
        {
            _snapKind = SnapKind.Align;
        }

        double grid = _vm.SnapGridMm;
        // Only free axes are rounded to the grid. With grid 25, x = 37 gives 37 / 25 = 1.48, which
        // rounds to 1 and yields 25; Math.Round rounds halves to even, so 62.5 gives 50.
        if (!lockedX)
        {
            result.X = Math.Round(result.X / grid) * grid;
        }

        if (!lockedY)
        {
            result.Y = Math.Round(result.Y / grid) * grid;
        }

        result = _vm.ClampToStirrupZone(result);

        if (alignX.HasValue)
        {
            // Guides run from the matching reference to the final clamped point, so they show the
            // alignment actually kept.
            _guides.Add(Tuple.Create(alignX.Value, result));
        }

        if (alignY.HasValue)
        {
            _guides.Add(Tuple.Create(alignY.Value, result));
        }

        if (_snapKind == SnapKind.Ortho && orthoFrom.HasValue)
        {
            _guides.Add(Tuple.Create(orthoFrom.Value, result));
        }

        return result;
    }

    private IEnumerable<StirrupShape> EditableShapes()
    {
        // Free shapes are always editable; ties only with the tie tool or when already selected.
        // The selected shape is sorted first so its handles win where shapes overlap, and ToList
        // takes a snapshot.
        return _vm.InteriorStirrups
            .Where(s => s.IsFree || (s.IsTie && (_vm.IsTieTool || ReferenceEquals(s, _selectedShape))))
            .OrderByDescending(s => ReferenceEquals(s, _selectedShape))
            .ToList();
    }

    private IEnumerable<StirrupShape> SelectableShapes()
    {
        // Unlike EditableShapes, every tie can be picked by its edge here, with the selected shape
        // still tested first.
        return _vm.InteriorStirrups
            .Where(s => s.IsFree || s.IsTie)
            .OrderByDescending(s => ReferenceEquals(s, _selectedShape))
            .ToList();
    }

    private List<Point> GetEditPoints(StirrupShape shape)
    {
        // Free shapes edit their own vertex list. A tie's handles are the positions of its bars,
        // empty if any index is out of range. Other shapes have no handles.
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

    private bool HitVertex(StirrupShape shape, Point screen, out int index)
    {
        List<Point> points = GetEditPoints(shape);
        // Returns the first point within VertexHitPx in list order, not the nearest.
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

    private bool HitVertexAny(Point screen, [NotNullWhen(true)] out StirrupShape? shape, out int index)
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

    private bool HitEdge(StirrupShape shape, Point screen, out int edge, out Point pointMm)
    {
        edge = -1;
        pointMm = default;
        double best = EdgeHitPx;

        List<Point> points = GetEditPoints(shape);
        // Free shapes are closed, so the edge from the last vertex back to the first counts; tie
        // paths are open and have one edge fewer than points.
        int edgeCount = shape.IsFree ? points.Count : points.Count - 1;
        for (int i = 0; i < edgeCount; i++)
        {
            Point a = points[i];
            Point b = points[(i + 1) % points.Count];
            double dist = DistanceToSegment(screen, ToScreen(a), ToScreen(b), out double t);
            // t between 0.05 and 0.95 leaves out the ends of each edge, so a click near a vertex
            // is not taken as an edge hit. The closest edge within EdgeHitPx wins. ToScreen is a
            // uniform scale with a flip, so the screen parameter t maps back to the same model
            // point.
            if (dist <= best && t > 0.05 && t < 0.95)
            {
                best = dist;
                edge = i;
                pointMm = a + (b - a) * t;
            }
        }

        return edge >= 0;
    }

    private bool HitEdgeAny(Point screen, [NotNullWhen(true)] out StirrupShape? shape)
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

    private bool IsNearFirstDraftVertex(Point screen)
    {
        return _draft.Count > 0 && (ToScreen(_draft[0]) - screen).Length <= MinHitTolerance;
    }

    /// <summary>
    /// Projects p onto ab and clamps the parameter to the segment; a zero-length segment uses a.
    /// Example: p (5, 3), a (0, 0), b (10, 0) gives t = 0.5 and a distance of 3.
    /// </summary>
    private static double DistanceToSegment(Point p, Point a, Point b, out double t)
    {
        Vector ab = b - a;
        double lengthSquared = ab.LengthSquared;
        t = lengthSquared < 1e-9 ? 0 : Math.Clamp((p - a) * ab / lengthSquared, 0, 1);
        return (p - (a + ab * t)).Length;
    }

    private Point ToModel(Point screen)
    {
        // Inverse of ToScreen; Y is flipped because screen Y grows downward. At scale 2 with
        // origin (300, 200), screen (320, 180) maps to model (10, 10).
        return new Point((screen.X - _origin.X) / _scale, (_origin.Y - screen.Y) / _scale);
    }

    private string FormatPoint(Point mm)
    {
        return $"x = {_vm.FormatLength(mm.X)}, y = {_vm.FormatLength(mm.Y)} {_vm.UnitSymbol}";
    }

    private void DrawSketchOverlay(Canvas canvas)
    {
        if (!_vm.IsSketchMode || _scale <= 0)
        {
            return;
        }

        // Drawing order puts guides under the handles, draft and tie band, with the snap marker
        // added last so it sits on top.
        foreach (Tuple<Point, Point> guide in _guides)
        {
            AddLine(canvas, ToScreen(guide.Item1), ToScreen(guide.Item2), GuideBrush, 1, dashed: true);
        }

        DrawShapeHandles(canvas);
        DrawStirrupDraft(canvas);
        DrawTieRubberBand(canvas);

        // The marker is hidden while a tie is being started or dragged, and on Close, where the
        // enlarged first vertex serves as the cue.
        if (_sketchCursor.HasValue && !_isDraggingTie && _tieStartBar < 0 && _snapKind != SnapKind.Close)
        {
            DrawSnapMarker(canvas, ToScreen(_sketchCursor.Value), _snapKind);
        }
    }

    private void DrawShapeHandles(Canvas canvas)
    {
        // Handles follow the selection if there is one, otherwise the hovered shape.
        StirrupShape? shape = _selectedShape ?? _hoverShape;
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

        // During a drag both edges touching the dragged vertex show their lengths, with indices
        // wrapping around the closed shape.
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

    private void DrawStirrupDraft(Canvas canvas)
    {
        if (_draft.Count == 0)
        {
            return;
        }

        // Stroke width follows the stirrup diameter at scale but never drops below 1.5 px.
        double stirrupPx = Math.Max(1.5, _vm.StirrupDiameter * _scale);
        List<Point> screenPoints = _draft.Select(ToScreen).ToList();
        if (screenPoints.Count > 1)
        {
            AddPolyline(canvas, screenPoints, PendingBrush, stirrupPx);
        }

        if (_sketchCursor.HasValue)
        {
            Point cursor = ToScreen(_sketchCursor.Value);
            AddLine(canvas, screenPoints[^1], cursor, PendingBrush, 1.5, dashed: true);

            // From two vertices on, a faint dashed line back to the first vertex previews the
            // closing edge.
            if (_draft.Count >= 2 && _snapKind != SnapKind.Close)
            {
                AddLine(canvas, cursor, screenPoints[0], CoverStroke, 1, dashed: true);
            }

            if (_snapKind != SnapKind.Close)
            {
                LabelEdge(canvas, _draft[^1], _sketchCursor.Value);
            }
        }

        for (int i = 0; i < screenPoints.Count; i++)
        {
            // When the cursor is on the closing snap, the first vertex is drawn twice as large in
            // the close brush.
            bool closing = i == 0 && _snapKind == SnapKind.Close;
            AddEllipse(canvas, screenPoints[i], closing ? 14 : 7, closing ? CloseBrush : PendingBrush);
        }
    }

    private void DrawTieRubberBand(Canvas canvas)
    {
        List<Point> bars = _vm.GetBarPositions();
        int fromBar;
        int toBar;

        // Two cases draw a band: starting a tie, from the start bar to the hovered bar unless it
        // is the start bar itself; or dragging a tie end, from the fixed end to the target bar.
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

        bool hasTarget = toBar >= 0 && toBar < bars.Count;
        Point from = ToScreen(bars[fromBar]);
        // Without a target the band ends at the sketch cursor, or at the raw mouse position if
        // there is none.
        Point to = hasTarget ? ToScreen(bars[toBar])
                 : _sketchCursor.HasValue ? ToScreen(_sketchCursor.Value)
                 : _mouse;

        AddLine(canvas, from, to, PendingBrush, Math.Max(1.5, _vm.StirrupDiameter * _scale), dashed: true);
        DrawBarRing(canvas, from, PendingBrush);

        if (hasTarget)
        {
            DrawBarRing(canvas, to, CloseBrush);
            LabelEdge(canvas, bars[fromBar], bars[toBar]);
        }
    }

    private void DrawBarRing(Canvas canvas, Point center, Brush brush)
    {
        // The ring is 8 px wider than the largest drawn bar, so it circles any bar.
        double size = _barRadiusPx * 2 + 8;
        Shapes.Ellipse ring = new()
        {
            Width = size,
            Height = size,
            Stroke = brush,
            StrokeThickness = 2,
            IsHitTestVisible = false
        };

        Canvas.SetLeft(ring, center.X - size / 2);
        Canvas.SetTop(ring, center.Y - size / 2);
        canvas.Children.Add(ring);
    }

    private void LabelEdge(Canvas canvas, Point aMm, Point bMm)
    {
        double length = (bMm - aMm).Length;
        // Lengths under one model unit get no label.
        if (length < 1)
        {
            return;
        }

        Point a = ToScreen(aMm);
        Point b = ToScreen(bMm);
        Point mid = new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        TextBlock label = AddText(canvas, _vm.FormatLengthWithUnit(length), mid.X + 6, mid.Y - 18, GuideBrush, 11,
            FontWeights.SemiBold);
        label.Background = Brushes.White;
    }

    private static void AddHandle(Canvas canvas, Point center, bool hot)
    {
        Shapes.Rectangle handle = new()
        {
            Width = HandleSizePx,
            Height = HandleSizePx,
            Fill = hot ? HoverFill : Brushes.White,
            Stroke = hot ? HoverFill : PendingBrush,
            StrokeThickness = 1.5,
            IsHitTestVisible = false
        };

        Canvas.SetLeft(handle, center.X - HandleSizePx / 2);
        Canvas.SetTop(handle, center.Y - HandleSizePx / 2);
        canvas.Children.Add(handle);
    }

    private static void DrawInsertMarker(Canvas canvas, Point center)
    {
        AddEllipse(canvas, center, 12, HoverFill);
        AddLine(canvas, new Point(center.X - 3, center.Y), new Point(center.X + 3, center.Y), Brushes.White, 1.5);
        AddLine(canvas, new Point(center.X, center.Y - 3), new Point(center.X, center.Y + 3), Brushes.White, 1.5);
    }

    private static void DrawSnapMarker(Canvas canvas, Point center, SnapKind kind)
    {
        // None and Close fall through with no marker.
        switch (kind)
        {
            case SnapKind.Bar:
            {
                Shapes.Ellipse ring = new()
                {
                    Width = 16,
                    Height = 16,
                    Stroke = GuideBrush,
                    StrokeThickness = 2,
                    IsHitTestVisible = false
                };

                Canvas.SetLeft(ring, center.X - 8);
                Canvas.SetTop(ring, center.Y - 8);
                canvas.Children.Add(ring);
                break;
            }
            case SnapKind.Align:
            case SnapKind.Ortho:
            {
                Shapes.Rectangle square = new()
                {
                    Width = 10,
                    Height = 10,
                    Stroke = GuideBrush,
                    StrokeThickness = 1.5,
                    IsHitTestVisible = false
                };

                Canvas.SetLeft(square, center.X - 5);
                Canvas.SetTop(square, center.Y - 5);
                canvas.Children.Add(square);
                break;
            }
            case SnapKind.Grid:
                AddLine(canvas, new Point(center.X - 5, center.Y), new Point(center.X + 5, center.Y), DimBrush, 1);
                AddLine(canvas, new Point(center.X, center.Y - 5), new Point(center.X, center.Y + 5), DimBrush, 1);
                break;
        }
    }

    // ------------------------------------------------------------------ section sketch

    private void DrawSection()
    {
        Canvas canvas = SectionCanvas;
        // Both the shapes and the bar screen positions are cleared first, so hit tests never see
        // stale bars.
        canvas.Children.Clear();
        _barsOnScreen.Clear();

        double cw = canvas.ActualWidth;
        double ch = canvas.ActualHeight;
        double b = _vm.Width;
        double h = _vm.Depth;

        // Too small a canvas (under 2 × 72 + 20 = 164 px either way) or a non-positive section
        // draws nothing and leaves the previous _scale in place.
        if (cw < 2 * SectionMargin + 20 || ch < 2 * SectionMargin + 20 || b <= 0 || h <= 0)
        {
            return;
        }

        // The section fits the tighter axis: a 500 × 400 canvas with b 400 and h 300 gives min(356
        // / 400, 256 / 300) ≈ 0.853 px per unit. Model (0, 0) is the canvas centre.
        _scale = Math.Min((cw - 2 * SectionMargin) / b, (ch - 2 * SectionMargin) / h);
        _origin = new Point(cw / 2, ch / 2);

        // Because ToScreen flips Y, tl, the image of corner (-b/2, -h/2), lies bottom-left on
        // screen and br top-right.
        Point tl = ToScreen(new Point(-b / 2, -h / 2));
        Point br = ToScreen(new Point(b / 2, h / 2));
        double cover = _vm.Cover;
        double stirrupPx = Math.Max(1.5, _vm.StirrupDiameter * _scale);

        if (_vm.IsCircular)
        {
            DrawCircularSection(canvas, b, cover, stirrupPx);
        }
        else
        {
            AddRect(canvas, new Rect(tl, br), ConcreteFill, ConcreteStroke, 1.5);

            // The cover outline is drawn only when it leaves a positive inner rectangle.
            if (cover > 0 && 2 * cover < Math.Min(b, h))
            {
                AddRect(canvas,
                    new Rect(ToScreen(new Point(-b / 2 + cover, -h / 2 + cover)),
                             ToScreen(new Point(b / 2 - cover, h / 2 - cover))),
                    null, CoverStroke, 1, dashed: true);
            }

            List<Point> peri = _vm.GetPerimeterStirrup();
            // The perimeter stirrup is drawn only when it comes back with exactly four corners.
            if (peri.Count == 4)
            {
                AddPolyline(canvas, peri.Select(ToScreen), StirrupStroke, stirrupPx, closed: true);
                DrawClosedHooks(canvas, peri, StirrupStroke, stirrupPx);
            }
        }

        // A selection or hover pointing at a stirrup no longer in the view model is dropped, so
        // later handlers never edit a removed shape.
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

        List<Point> bars = _vm.GetBarPositions();
        // Stirrups are drawn before the bars so the bars sit on top. Ties are open paths with
        // hooks wrapped around both end bars; other shapes are closed polygons with hooks at one
        // corner.
        foreach (StirrupShape shape in _vm.InteriorStirrups)
        {
            List<Point> outline = _vm.GetStirrupOutline(shape, bars);
            if (outline.Count < 2)
            {
                continue;
            }

            Brush brush = ReferenceEquals(shape, _selectedShape) ? PendingBrush : InteriorStroke;
            if (shape.IsTie)
            {
                AddPolyline(canvas, outline.Select(ToScreen), brush, stirrupPx);
                DrawTieHooks(canvas, outline[0], outline[1],
                    bars[shape.BarIndices[0]], bars[shape.BarIndices[1]], brush, stirrupPx);
            }
            else
            {
                AddPolyline(canvas, outline.Select(ToScreen), brush, stirrupPx, closed: true);
                DrawClosedHooks(canvas, outline, brush, stirrupPx);
            }
        }

        // The pending rubber band runs from the picked bar to the hovered bar, or else to the
        // mouse.
        if (_pendingBars.Count > 0 && _pendingBars.All(i => i < bars.Count))
        {
            List<Point> pending = _pendingBars.Select(i => ToScreen(bars[i])).ToList();
            pending.Add(_hoverBar >= 0 ? ToScreen(bars[_hoverBar]) : _mouse);
            AddPolyline(canvas, pending, PendingBrush, 1.5, dashed: true);
        }

        List<RebarOption> distinct = _vm.DistinctBarTypes();
        // Reset here and grown to the largest drawn radius, with every bar drawn at least 7 px
        // across.
        _barRadiusPx = 0;

        for (int i = 0; i < bars.Count; i++)
        {
            Point p = ToScreen(bars[i]);
            _barsOnScreen.Add(p);

            RebarOption type = _vm.BarTypeAt(i);
            double diameter = Math.Max(7, _vm.BarDiameterAt(i) * _scale);
            _barRadiusPx = Math.Max(_barRadiusPx, diameter / 2);

            // Fill priority: pending or tie-start bar, then hover, then a colour by the bar type's
            // index in distinct, cycling through DiameterFills. A type not found (index -1) uses
            // the first colour.
            Brush fill = _pendingBars.Contains(i) || i == _tieStartBar ? PendingBrush
                       : i == _hoverBar ? HoverFill
                       : DiameterFills[Math.Max(0, distinct.IndexOf(type)) % DiameterFills.Length];
            AddEllipse(canvas, p, diameter, fill);
        }

        if (_hoverBar >= 0 && _hoverBar < _barsOnScreen.Count)
        {
            Point p = _barsOnScreen[_hoverBar];
            string info = $"#{_hoverBar + 1} · {_vm.BarTypeAt(_hoverBar)?.Label}" +
                          (_vm.HasOverride(_hoverBar) ? " (individual)" : string.Empty);
            AddText(canvas, info, p.X + _barRadiusPx + 3, p.Y - _barRadiusPx - 14, HoverFill, 11,
                FontWeights.SemiBold);
        }

        // The legend uses the same index formula, so its swatches match the bar colours.
        UpdateBarLegend(distinct);

        DrawSectionDimensions(canvas, tl, br);
        // Dimensions and the sketch overlay come last so they draw over the section.
        DrawSketchOverlay(canvas);
    }

    private void UpdateBarLegend(List<RebarOption> distinct)
    {
        BarLegend.Children.Clear();
        List<RebarOption> all = _vm.GetBarTypesInOrder();

        foreach (RebarOption type in distinct)
        {
            BarLegend.Children.Add(new Shapes.Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = DiameterFills[Math.Max(0, distinct.IndexOf(type)) % DiameterFills.Length],
                VerticalAlignment = VerticalAlignment.Center
            });

            // With one bar type the legend names it; with several, each type shows its count from
            // GetBarTypesInOrder, matched by reference.
            string text = distinct.Count == 1
                ? $"Barra longitudinal {type.Label}"
                : $"{all.Count(t => ReferenceEquals(t, type))} × {type.Label}";

            BarLegend.Children.Add(new TextBlock
            {
                Text = text,
                Style = (Style)FindResource("HintText"),
                Margin = new Thickness(6, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
    }

    private void DrawSectionDimensions(Canvas canvas, Point tl, Point br)
    {
        // The width dimension sits 22 px below the section's bottom edge on screen.
        double y = tl.Y + 22;
        AddLine(canvas, new Point(tl.X, y), new Point(br.X, y), DimBrush, 1);
        AddLine(canvas, new Point(tl.X, y - 5), new Point(tl.X, y + 5), DimBrush, 1);
        AddLine(canvas, new Point(br.X, y - 5), new Point(br.X, y + 5), DimBrush, 1);
        string dimension = _vm.IsCircular ? "Ø" : "b";
        AddText(canvas, dimension + " = " + _vm.FormatLengthWithUnit(_vm.Width),
            (tl.X + br.X) / 2, y + 4, DimBrush, 11, centerX: true);

        if (_vm.IsCircular)
        {
            return;
        }

        double x = br.X + 22;
        AddLine(canvas, new Point(x, tl.Y), new Point(x, br.Y), DimBrush, 1);
        AddLine(canvas, new Point(x - 5, tl.Y), new Point(x + 5, tl.Y), DimBrush, 1);
        AddLine(canvas, new Point(x - 5, br.Y), new Point(x + 5, br.Y), DimBrush, 1);
        TextBlock depthText = AddText(canvas, "h = " + _vm.FormatLengthWithUnit(_vm.Depth), x + 6, 0, DimBrush, 11);
        // Measured first because, after a 90° turn about its top-left corner, the text spans its
        // height to the left. Shifting Left by that height puts it 6 px right of the line, and
        // subtracting half its width from the middle centres it vertically.
        depthText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        depthText.RenderTransform = new RotateTransform(90);
        Canvas.SetLeft(depthText, x + 6 + depthText.DesiredSize.Height);
        Canvas.SetTop(depthText, (tl.Y + br.Y) / 2 - depthText.DesiredSize.Width / 2);
    }

    private void DrawCircularSection(Canvas canvas, double diameter, double cover, double stirrupPx)
    {
        Point center = ToScreen(new Point(0, 0));
        double r = diameter / 2;
        AddCircle(canvas, center, r * _scale, ConcreteFill, ConcreteStroke, 1.5);

        if (cover > 0 && 2 * cover < diameter)
        {
            AddCircle(canvas, center, (r - cover) * _scale, null, CoverStroke, 1, dashed: true);
        }

        // With no positive hoop radius, neither the hoop nor its hooks are drawn.
        double rh = _vm.CircularHoopRadius;
        if (rh <= 0)
        {
            return;
        }

        AddCircle(canvas, center, rh * _scale, null, StirrupStroke, stirrupPx);

        double hook = _vm.HookLength;
        if (hook <= 0)
        {
            return;
        }

        // The two hook joints sit symmetric about the vertical axis, near the top of the hoop.
        // With hoop radius 200 and largest bar 20: xJoin = min(100, max(16, 6)) = 16, and yJoin =
        // √(40000 − 256) ≈ 199.4.
        double xJoin = Math.Min(rh * 0.5, Math.Max(_vm.MaxLongitudinalDiameter * 0.8, 6));
        double yJoin = Math.Sqrt(Math.Max(0, rh * rh - xJoin * xJoin));
        Point j1 = new(-xJoin, yJoin);
        Point j2 = new(xJoin, yJoin);

        double s = Math.Sqrt(0.5);
        Vector p135 = new(s, -s);
        Vector p45 = new(-s, -s);
        Vector p90 = new(0, -1);

        // In model space Y points up, so at 135 the left hook runs down-right and the right one
        // down-left; any other angle sends both straight down.
        Vector dir1 = _vm.HookAngle == 135 ? p135 : p90;
        Vector dir2 = _vm.HookAngle == 135 ? p45 : p90;

        AddLine(canvas, ToScreen(j1), ToScreen(j1 + dir1 * hook), StirrupStroke, stirrupPx);
        AddLine(canvas, ToScreen(j2), ToScreen(j2 + dir2 * hook), StirrupStroke, stirrupPx);
    }

    private static void AddCircle(Canvas canvas, Point center, double radiusPx, Brush? fill, Brush? stroke,
        double thickness, bool dashed = false)
    {
        // An Ellipse paints its stroke inside its bounds, so growing it by half the stroke centres
        // the stroke on radiusPx.
        double outer = radiusPx + (stroke != null ? thickness / 2 : 0);
        Shapes.Ellipse circle = new()
        {
            Width = 2 * outer,
            Height = 2 * outer,
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = thickness,
            IsHitTestVisible = false
        };

        if (dashed)
        {
            circle.StrokeDashArray = new DoubleCollection { 4, 3 };
        }

        Canvas.SetLeft(circle, center.X - outer);
        Canvas.SetTop(circle, center.Y - outer);
        canvas.Children.Add(circle);
    }

    private void DrawClosedHooks(Canvas canvas, IReadOnlyList<Point> outline, Brush brush, double thickness)
    {
        double hook = _vm.HookLength;
        if (hook <= 0 || outline.Count < 3)
        {
            return;
        }

        // The corner is the vertex with the largest Y − X, toward the top-left in model space. sx
        // and sy point from it toward the vertex average, so for that corner sx = +1 and sy = -1.
        Point corner = outline.OrderByDescending(p => p.Y - p.X).First();
        Point center = new(outline.Average(p => p.X), outline.Average(p => p.Y));
        double sx = center.X >= corner.X ? 1 : -1;
        double sy = center.Y >= corner.Y ? 1 : -1;
        // Hook starts are offset from the corner by lead = max(0.6 × largest bar diameter, 4); a
        // 20 mm bar gives 12.
        double lead = Math.Max(_vm.MaxLongitudinalDiameter * 0.6, 4);

        Point lineStart, runEnd;
        Vector hookDir, dirAtRunEnd;

        // 90: each start lies lead along one side and its hook runs along the other axis. 180:
        // both starts move further in and the hooks run parallel to the sides. Any other angle:
        // both hooks follow the inward diagonal; with lead 12 at corner (-150, 150) they start at
        // (-138, 150) and (-150, 138).
        switch (_vm.HookAngle)
        {
            case 90:
                lineStart = corner + new Vector(sx * lead, 0);
                hookDir = new Vector(0, sy);
                runEnd = corner + new Vector(0, sy * lead);
                dirAtRunEnd = new Vector(sx, 0);
                break;
            case 180:
                lineStart = corner + new Vector(sx * lead, sy * 2 * lead);
                hookDir = new Vector(sx, 0);
                runEnd = corner + new Vector(sx * 2 * lead, sy * lead);
                dirAtRunEnd = new Vector(0, sy);
                break;
            default:
                Vector diagonal = new(sx, sy);
                diagonal.Normalize();
                lineStart = corner + new Vector(sx * lead, 0);
                runEnd = corner + new Vector(0, sy * lead);
                hookDir = diagonal;
                dirAtRunEnd = diagonal;
                break;
        }

        AddLine(canvas, ToScreen(lineStart), ToScreen(lineStart + hookDir * hook), brush, thickness);
        AddLine(canvas, ToScreen(runEnd), ToScreen(runEnd + dirAtRunEnd * hook), brush, thickness);
    }

    private void DrawTieHooks(Canvas canvas, Point start, Point end, Point barStart, Point barEnd, Brush brush,
        double thickness)
    {
        Vector axis = end - start;
        if (axis.Length < 1e-6)
        {
            return;
        }

        axis.Normalize();
        // Each join point is the outline end moved sideways to line up with its bar centre, so the
        // wrap arc is centred beside the bar and starts at the tie end.
        Point join1 = start + Lateral(barStart - start, axis);
        Point join2 = end + Lateral(barEnd - end, axis);

        // The start hook bends away along -axis and the end hook along +axis, both away from the
        // tie's middle.
        DrawWrappingHook(canvas, join1, start - join1, -axis, brush, thickness);
        DrawWrappingHook(canvas, join2, end - join2, axis, brush, thickness);
    }

    private static Vector Lateral(Vector v, Vector axis)
    {
        // Removes the component along a unit axis: v (3, 4) with axis (1, 0) leaves (0, 4).
        return v - axis * (v * axis);
    }

    private void DrawWrappingHook(Canvas canvas, Point barCenter, Vector radial, Vector outward, Brush brush,
        double thickness)
    {
        double r = radial.Length;
        if (r < 1e-6)
        {
            return;
        }

        // Sweeps HookAngle degrees from direction u toward outward in 12 steps at radius r,
        // starting at the tie end. It then adds a straight tail of HookLength, floored at zero,
        // along the tangent at the arc's end.
        Vector u = radial / r;
        double phi = _vm.HookAngle * Math.PI / 180.0;
        const int segments = 12;

        List<Point> arc = new(segments + 2);
        for (int i = 0; i <= segments; i++)
        {
            double a = phi * i / segments;
            arc.Add(ToScreen(barCenter + (u * Math.Cos(a) + outward * Math.Sin(a)) * r));
        }

        Point arcEnd = barCenter + (u * Math.Cos(phi) + outward * Math.Sin(phi)) * r;
        Vector tangent = -u * Math.Sin(phi) + outward * Math.Cos(phi);
        arc.Add(ToScreen(arcEnd + tangent * Math.Max(0, _vm.HookLength)));

        AddPolyline(canvas, arc, brush, thickness);
    }

    private Point ToScreen(Point mm)
    {
        // Scales model units to pixels around _origin and flips Y so model Y points up on screen.
        return new Point(_origin.X + mm.X * _scale, _origin.Y - mm.Y * _scale);
    }

    // ------------------------------------------------------------------ elevation

    private void ElevationCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        DrawElevation();
    }

    private void ElevationCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Point p = e.GetPosition(ElevationCanvas);
        // Bands span the full canvas width, so any click at a story's height selects it; the first
        // matching band wins.
        for (int i = 0; i < _storyBands.Count; i++)
        {
            if (_storyBands[i].Contains(p))
            {
                _vm.SelectedStoryIndex = i;
                _vm.StatusText = $"Tramo {_vm.Levels[i].Name} seleccionado.";
                break;
            }
        }
    }

    private void DrawElevation()
    {
        Canvas canvas = ElevationCanvas;
        canvas.Children.Clear();
        _storyBands.Clear();

        double cw = canvas.ActualWidth;
        double ch = canvas.ActualHeight;
        IReadOnlyList<LevelMark> levels = _vm.Levels;
        double totalHeight = _vm.TotalHeight;

        // Needs both canvas sides of at least 120 px, two or more levels and a positive total
        // height.
        if (cw < 120 || ch < 120 || levels.Count < 2 || totalHeight <= 0)
        {
            return;
        }

        const double margin = 36;
        const double labelWidth = 110;

        double below = Math.Max(0, _vm.BottomExtension);
        double above = Math.Max(0, _vm.TopExtension);
        // The height plus both bar extensions fit in the canvas minus 36 px at the top and 28 at
        // the bottom. A 400 px canvas with 9000 + 600 + 400 units gives 336 / 10000 = 0.0336 px
        // per unit.
        double scale = (ch - margin - 28) / (totalHeight + below + above);

        // Column width is 35% of the space beside the label column, held between 36 and 110 px,
        // and centred in that space.
        double colW = Math.Min(110, Math.Max(36, (cw - labelWidth - 40) * 0.35));
        double colX = labelWidth + (cw - labelWidth - colW) / 2;
        double slabH = Math.Max(2, _vm.JointDepth * scale);
        // Screen Y of the lowest level, raised by the bottom extension so the extension fits below
        // it.
        double baseY = ch - 28 - below * scale;
        int nx = _vm.ElevationBarCount;

        double bottomZ = levels[0].Elevation;

        for (int s = 0; s < _vm.StoryCount; s++)
        {
            LevelMark level = levels[s];
            double storyH = _vm.GetStoryHeight(s);
            double yBottom = baseY - (level.Elevation - bottomZ) * scale;
            // Story s spans levels s and s + 1, so Levels must hold at least StoryCount + 1 marks.
            double yTop = baseY - (levels[s + 1].Elevation - bottomZ) * scale;

            Rect band = new(0, yTop, cw, Math.Max(0, yBottom - yTop));
            _storyBands.Add(band);

            if (s == _vm.SelectedStoryIndex)
            {
                AddRect(canvas, band, SelectedStoryFill, null, 0);
            }

            // Each story gets a slab strip at its top, 40 px wider than the column on both sides,
            // with the column body below it down to the story's base.
            AddRect(canvas, new Rect(colX - 40, yTop, colW + 80, slabH), SlabFill, ConcreteStroke, 1);
            double colBottom = yTop + slabH;
            AddRect(canvas, new Rect(colX, colBottom, colW, Math.Max(0, yBottom - colBottom)), ConcreteFill, ConcreteStroke, 1);

            DrawStoryStirrups(canvas, colX, colW, yBottom, storyH, scale, cw);

            for (int i = 0; i < nx; i++)
            {
                // Bars are spread evenly from 8 px inside each column face: colW 100 with 4 bars
                // gives offsets 8, 36, 64 and 92.
                double bx = colX + 8 + i * (colW - 16) / (nx - 1);
                AddLine(canvas, new Point(bx, yBottom), new Point(bx, yTop), BarFill, 1.5);
            }

            DrawLevelMark(canvas, level, yBottom, cw, labelWidth);
        }

        // The last level is marked at the top of the total height, above the loop's
        // bottom-of-story marks.
        double yRoof = baseY - totalHeight * scale;
        DrawLevelMark(canvas, levels[^1], yRoof, cw, labelWidth);

        if (below > 0)
        {
            DrawBarExtension(canvas, colX, colW, nx, baseY, baseY + below * scale,
                "Inf. " + _vm.FormatLengthWithUnit(below), cw);
        }

        if (above > 0)
        {
            DrawBarExtension(canvas, colX, colW, nx, yRoof, yRoof - above * scale,
                "Sup. " + _vm.FormatLengthWithUnit(above), cw);
        }
    }

    /// <summary>
    /// Continues the bars past a column face in the confined colour, with a bracket to the left and
    /// a label to the right showing the extension length.
    /// </summary>
    private void DrawBarExtension(Canvas canvas, double colX, double colW, int nx, double yFace, double yEnd, string label, double canvasWidth)
    {
        for (int i = 0; i < nx; i++)
        {
            double bx = colX + 8 + i * (colW - 16) / (nx - 1);
            AddLine(canvas, new Point(bx, yFace), new Point(bx, yEnd), ConfinedStroke, 2);
        }

        double bracketX = colX - 14;
        AddLine(canvas, new Point(bracketX, yFace), new Point(bracketX, yEnd), DimBrush, 1);
        AddLine(canvas, new Point(bracketX - 4, yFace), new Point(bracketX + 4, yFace), DimBrush, 1);
        AddLine(canvas, new Point(bracketX - 4, yEnd), new Point(bracketX + 4, yEnd), DimBrush, 1);

        double labelX = colX + colW + 46;
        AddText(canvas, label, labelX, (yFace + yEnd) / 2 - 8, ConfinedStroke, 11, FontWeights.SemiBold,
            maxWidth: Math.Max(20, canvasWidth - labelX - 4));
    }

    /// <summary>
    /// A dashed line across the canvas, with the level name above it and the formatted elevation
    /// below, both kept to the label column.
    /// </summary>
    private void DrawLevelMark(Canvas canvas, LevelMark level, double y, double canvasWidth, double labelWidth)
    {
        AddLine(canvas, new Point(0, y), new Point(canvasWidth, y), LevelStroke, 1, dashed: true);
        AddText(canvas, level.Name, 8, y - 18, TextFill, 12, FontWeights.SemiBold, maxWidth: labelWidth - 8);
        AddText(canvas, _vm.FormatElevation(level.Elevation), 8, y + 2, DimBrush, 11, maxWidth: labelWidth - 8);
    }

    private void DrawStoryStirrups(Canvas canvas, double colX, double colW, double yBottom, double storyHeight, double scale, double canvasWidth)
    {
        // Run Start and End are distances up from the story's base, turned into screen Y from
        // yBottom.
        IReadOnlyList<StirrupRun> runs = _vm.GetStirrupRuns(storyHeight);

        double labelX = colX + colW + 46;
        double labelWidth = Math.Max(20, canvasWidth - labelX - 4);

        foreach (StirrupRun run in runs)
        {
            double yStart = yBottom - run.Start * scale;
            double yEnd = yBottom - run.End * scale;
            Brush brush = run.IsConfined ? ConfinedStroke : StirrupStroke;

            if (run.IsConfined)
            {
                // Confined runs get a tinted band, padded by half a spacing beyond their first and
                // last stirrups.
                double pad = Math.Max(2, run.Spacing * scale / 2);
                AddRect(canvas, new Rect(colX - 6, yEnd - pad, colW + 12, Math.Max(2, yStart - yEnd + 2 * pad)), ConfinedFill, null, 0);
            }

            double pxPerStirrup = run.Spacing * scale;
            // Lines are thinned so they are never closer than about 3 px: a spacing of 50 at
            // 0.0336 px per unit is 1.68 px, giving a stride of ceil(1.79) = 2.
            int stride = run.Count > 1 && pxPerStirrup < 3 ? (int)Math.Ceiling(3 / pxPerStirrup) : 1;
            for (int i = 0; i < run.Count; i += stride)
            {
                double y = yBottom - (run.Start + i * run.Spacing) * scale;
                AddLine(canvas, new Point(colX + 2, y), new Point(colX + colW - 2, y), brush, 1);
            }

            // Labels read count@spacing, with a dash for a single stirrup, where spacing has no
            // meaning.
            string spacingText = run.Count > 1 ? _vm.FormatLength(run.Spacing) : "—";
            AddText(canvas, $"{run.Count}@{spacingText}", labelX, (yStart + yEnd) / 2 - 8,
                brush, 11, run.IsConfined ? FontWeights.SemiBold : FontWeights.Normal, maxWidth: labelWidth);
        }
    }

    // ------------------------------------------------------------------ drawing primitives

    private static Brush MakeBrush(byte r, byte g, byte b)
    {
        SolidColorBrush brush = new(Color.FromRgb(r, g, b));
        // A frozen brush is immutable, so these shared static instances are never changed through
        // any shape that uses them.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Static initialisers run in textual order, and BarFill is declared above, so the first entry
    /// is already set when this array is built.
    /// </summary>
    private static readonly Brush[] DiameterFills =
    {
        BarFill,
        MakeBrush(124, 58, 237),
        MakeBrush(190, 18, 60),
        MakeBrush(146, 64, 14),
        MakeBrush(162, 28, 175)
    };

    private static void AddRect(Canvas canvas, Rect rect, Brush? fill, Brush? stroke, double thickness,
        bool dashed = false)
    {
        Shapes.Rectangle rectangle = new()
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
            rectangle.StrokeDashArray = new DoubleCollection { 4, 3 };
        }

        Canvas.SetLeft(rectangle, rect.X);
        Canvas.SetTop(rectangle, rect.Y);
        canvas.Children.Add(rectangle);
    }

    private static void AddPolyline(Canvas canvas, IEnumerable<Point> points, Brush stroke, double thickness,
        bool closed = false, bool dashed = false)
    {
        // closed picks a Polygon, which joins the last point back to the first; otherwise the path
        // stays open.
        Shape shape = closed
            ? new Polygon { Points = new PointCollection(points) }
            : new Polyline { Points = new PointCollection(points) };

        shape.Stroke = stroke;
        shape.StrokeThickness = thickness;
        shape.StrokeLineJoin = PenLineJoin.Round;
        shape.StrokeStartLineCap = PenLineCap.Round;
        shape.StrokeEndLineCap = PenLineCap.Round;
        shape.IsHitTestVisible = false;

        if (dashed)
        {
            shape.StrokeDashArray = new DoubleCollection { 4, 3 };
        }

        canvas.Children.Add(shape);
    }

    private static void AddLine(Canvas canvas, Point a, Point b, Brush stroke, double thickness, bool dashed = false)
    {
        Shapes.Line line = new()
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

        if (dashed)
        {
            // Lines use a longer dash than the 4-3 pattern of rectangles, circles and polylines.
            line.StrokeDashArray = new DoubleCollection { 6, 4 };
        }

        canvas.Children.Add(line);
    }

    private static void AddEllipse(Canvas canvas, Point center, double diameter, Brush fill)
    {
        Shapes.Ellipse ellipse = new()
        {
            Width = diameter,
            Height = diameter,
            Fill = fill,
            Stroke = Brushes.White,
            StrokeThickness = 1,
            IsHitTestVisible = false
        };

        Canvas.SetLeft(ellipse, center.X - diameter / 2);
        Canvas.SetTop(ellipse, center.Y - diameter / 2);
        canvas.Children.Add(ellipse);
    }

    private static TextBlock AddText(Canvas canvas, string text, double x, double y, Brush foreground, double size,
        FontWeight? weight = null, bool centerX = false, double maxWidth = double.PositiveInfinity)
    {
        TextBlock tb = new()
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
            // Centring needs the measured width, so the text is measured with unlimited space
            // before it is placed. The TextBlock is returned so callers can add a background or
            // rotate it.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            x -= tb.DesiredSize.Width / 2;
        }

        Canvas.SetLeft(tb, x);
        Canvas.SetTop(tb, y);
        canvas.Children.Add(tb);
        return tb;
    }
}
