/*
 * Runs an interactive WPF editor for beam reinforcement. It redraws a cross-section canvas and a
 * longitudinal elevation canvas from a BeamRebarViewModel whenever the view model raises
 * PreviewChanged or a watched property changes. Section-canvas input follows one of two paths: a
 * two-bars mode that collects a pair of bar indices for TryAddStirrup, or a sketch mode that
 * drafts free polygons, drags, inserts and removes vertices, and creates or re-targets ties
 * between bars. Edits are committed through view-model calls, while the window keeps only
 * transient draft, hover and drag state. DrawSection recomputes the scale, origin and on-screen
 * bar positions, so every hit test and snap uses the geometry of the most recent drawing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ArmadoEstructural2025.Placement;
using ArmadoEstructural2025.ViewModels;

namespace ArmadoEstructural2025.UI;

/// <summary>
/// Reinforcement editor for a concrete beam: the cross-section with its longitudinal bars,
/// perimeter stirrup and the interior stirrups and ties drawn over it, plus a live
/// longitudinal elevation with the stirrup zones and the bar anchorages.
/// </summary>
public partial class BeamWindow : Window
{
    /// <summary>
    /// Shared frozen brushes, one per drawing role (guides, closing vertex, concrete, cover,
    /// stirrups, pending selection, bars, dimensions, confined zones), reused by every redraw of
    /// both canvases.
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
    private static readonly Brush TextFill = MakeBrush(31, 41, 55);
    private static readonly Brush ConfinedStroke = MakeBrush(217, 119, 6);
    private static readonly Brush ConfinedFill = MakeBrush(254, 243, 199);

    // Margin (px) kept around the section drawing on each side.
    private const double SectionMargin = 72.0;
    // Minimum screen-pixel hit radius for bars and for closing a sketch.
    private const double MinHitTolerance = 10.0;
    /// <summary>
    /// Pixel tolerances for picking an edit point, for picking a side and for snapping to a vertex
    /// coordinate or a bar wrap point. The snapping code divides them by _scale to get millimetres,
    /// so picking feels the same at any zoom.
    /// </summary>
    private const double VertexHitPx = 8.0;
    private const double EdgeHitPx = 6.0;
    private const double SnapPx = 8.0;
    private const double HandleSizePx = 9.0;

    // Sketch editing state: the vertices of a new polygon while it is being drawn, the
    // snap guides, the selected/hovered shape and the vertex or tie end being dragged.
    private readonly List<Point> _draft = [];
    /// <summary>
    /// Pairs of model points drawn as dashed alignment or ortho guides. SnapSketchPoint clears and
    /// refills this list on each call, so it describes the latest snapped point.
    /// </summary>
    private readonly List<Tuple<Point, Point>> _guides = [];
    /// <summary>
    /// The shape that drags and Delete act on. DrawSection sets it to null once the view model no
    /// longer lists it among InteriorStirrups, so references left behind by undo or clear are
    /// discarded on the next redraw.
    /// </summary>
    private StirrupShape? _selectedShape;
    private StirrupShape? _hoverShape;
    /// <summary>
    /// Model-space point on the hovered side of the selected free polygon where a click would
    /// insert a vertex. It is only meaningful while _hoverEdge is not -1.
    /// </summary>
    private Point _hoverEdgePoint;
    /// <summary>
    /// Index fields in this block use -1 to mean "none".
    /// </summary>
    private int _hoverVertex = -1;
    private int _hoverEdge = -1;
    /// <summary>
    /// _dragVertex is the vertex being moved, and _dragOriginal is its position before the drag,
    /// which EndDrag puts back when the drag is cancelled or leaves the shape degenerate.
    /// </summary>
    private int _dragVertex = -1;
    private bool _isDragging;
    private Point _dragOriginal;
    /// <summary>
    /// Tie state: _dragTieEnd indexes the two-element BarIndices of the tie being re-targeted,
    /// _tieDragTargetBar is the bar it would land on, and _tieStartBar is the first bar picked when
    /// creating a new tie.
    /// </summary>
    private bool _isDraggingTie;
    private int _tieStartBar = -1;
    private int _dragTieEnd = -1;
    private int _tieDragTargetBar = -1;
    /// <summary>
    /// Snapped cursor position in model millimetres, drawn as a snap marker. Null hides the marker.
    /// </summary>
    private Point? _sketchCursor;
    private SnapKind _snapKind;

    private readonly BeamRebarViewModel _vm;
    // Two-bars mode state: bars already picked and their positions on screen for hit testing.
    private readonly List<int> _pendingBars = [];
    /// <summary>
    /// Rebuilt by DrawSection in the same order as GetBars, so a position index here is also the
    /// bar index used by the view model.
    /// </summary>
    private readonly List<Point> _barsOnScreen = [];
    /// <summary>
    /// Last mouse position in canvas pixels. Rubber bands end here when no bar or snapped cursor is
    /// available.
    /// </summary>
    private Point _mouse;
    /// <summary>
    /// _scale is pixels per millimetre and _origin is the canvas centre in pixels, both set by
    /// DrawSection. _scale stays 0 until a drawing fits the canvas, and the sketch handlers check
    /// it before converting coordinates.
    /// </summary>
    private double _scale;
    private Point _origin;
    /// <summary>
    /// Largest drawn bar radius in pixels. It widens both the bar hit tolerance and the bar snap
    /// tolerance.
    /// </summary>
    private double _barRadiusPx;
    private int _hoverBar = -1;

    public BeamWindow(BeamRebarViewModel viewModel)
    {
        // The null check runs before InitializeComponent and the event subscriptions, so a missing
        // view model fails before any handler is attached.
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = _vm;
        _vm.PreviewChanged += ViewModel_PreviewChanged;
        _vm.PropertyChanged += ViewModel_PropertyChanged;
        // A drag whose capture is lost without a mouse-up (for example, the window losing
        // focus mid-drag) commits the position reached, exactly as a mouse-up would.
        SectionCanvas.LostMouseCapture += SectionCanvas_LostMouseCapture;
        // The first drawing waits for Loaded because both canvases need their ActualWidth and
        // ActualHeight. RedrawAll also ignores notifications that arrive earlier.
        Loaded += (_, _) => RedrawAll();
        // Customization windows can be reopened repeatedly: never leave listeners behind.
        Closed += (_, _) =>
        {
            _vm.PreviewChanged -= ViewModel_PreviewChanged;
            _vm.PropertyChanged -= ViewModel_PropertyChanged;
        };
    }

    private void ViewModel_PreviewChanged(object? sender, EventArgs e) => RedrawAll();

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Switching tools drops hover, any pending bar pick and all sketch state, because indices
        // and drafts started with one tool do not apply to another. Changing a bar count can
        // renumber bars, so a tie start and a pending two-bar pick are dropped rather than left
        // pointing at different bars.
        switch (e.PropertyName)
        {
            case nameof(BeamRebarViewModel.IsTwoPointsMode):
            case nameof(BeamRebarViewModel.IsSketchMode):
            case nameof(BeamRebarViewModel.IsClosedStirrupTool):
            case nameof(BeamRebarViewModel.IsTieTool):
                _hoverBar = -1;
                _pendingBars.Clear();
                ResetSketchState();
                DrawSection();
                break;
            case nameof(BeamRebarViewModel.SideBarsPerFace):
            case nameof(BeamRebarViewModel.TopBarCount):
            case nameof(BeamRebarViewModel.BottomBarCount):
                _tieStartBar = -1;
                CancelPending(null);
                break;
        }
    }

    private void RedrawAll()
    {
        // Before Loaded the canvases have no size, so drawing is skipped.
        if (!IsLoaded) return;
        DrawSection();
        DrawElevation();
    }

    private void UndoStirrup_Click(object sender, RoutedEventArgs e)
    {
        // While a sketch is open, undo removes the last draft vertex. Only with an empty draft
        // does it cancel a pending pick and undo the last committed stirrup.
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
        // Pending picks and sketch state are cleared before the stirrups, so no selection or drag
        // is left referring to a removed shape.
        CancelPending(null);
        ResetSketchState();
        _vm.ClearInteriorStirrups();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Local state is dropped first so the reset view model is not redrawn with a stale
        // selection or a half-built draft.
        CancelPending(null);
        ResetSketchState();
        _vm.Reset();
        _vm.StatusText = "Valores de armado restablecidos.";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The dialog closes with true only when Validate passes. Otherwise the message goes to
        // both the status line and a warning box, and the window stays open.
        if (!_vm.Validate(out string message))
        {
            _vm.StatusText = message;
            MessageBox.Show(this, message, "Armado Estructural", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // In sketch mode every key goes through HandleSketchKey, which decides whether to mark it
        // handled. Outside sketch mode, only Escape with a pending first bar is consumed.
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

    private void SectionCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawSection();

    private void SectionCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        _mouse = e.GetPosition(SectionCanvas);
        if (_vm.IsSketchMode)
        {
            SketchMouseMove(_mouse);
            return;
        }
        int hover = HitTestBar(_mouse);
        // Outside sketch mode the canvas is rebuilt only when the hovered bar changes or a pick is
        // pending, not on every mouse move.
        if (hover != _hoverBar || _pendingBars.Count > 0)
        {
            _hoverBar = hover;
            // With a pending first bar the rubber band to the cursor must track the mouse.
            DrawSection();
        }
    }

    private void SectionCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        _hoverBar = -1;
        // Sketch hover and guides are kept during a drag because mouse capture keeps delivering
        // moves after the pointer leaves the canvas.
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
        int bar = HitTestBar(screen);
        // A click that misses every bar shows a hint only when nothing is pending, so a stray
        // click after the first bar keeps that selection.
        if (bar < 0)
        {
            if (_pendingBars.Count == 0)
                _vm.StatusText = "Haz clic sobre una barra longitudinal.";
            return;
        }
        HandleTwoPointsClick(bar);
        DrawSection();
        e.Handled = true;
    }

    private void SectionCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Button release only matters in sketch mode, where it commits a vertex or tie drag.
        if (!_vm.IsSketchMode) return;
        SketchMouseUp();
        e.Handled = true;
    }

    private void SectionCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Outside sketch mode a right click only cancels a pending first bar; otherwise the event
        // is left unhandled.
        if (_vm.IsSketchMode)
        {
            SketchRightClick(e.GetPosition(SectionCanvas));
            e.Handled = true;
            return;
        }
        if (_pendingBars.Count > 0)
        {
            CancelPending("Selección cancelada.");
            e.Handled = true;
        }
    }

    private void HandleTwoPointsClick(int bar)
    {
        // The first click stores the bar, and clicking that same bar again cancels. A different
        // bar forms the ordered pair (first, second). The pending list is cleared before
        // TryAddStirrup, so the next click starts a fresh pair whatever the view model decides.
        // Messages are 1-based, so index 2 is reported as "Barra 3".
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
        _pendingBars.Clear();
        _vm.TryAddStirrup(pair);
    }

    private void CancelPending(string? status)
    {
        // Returns without redrawing when nothing is pending, so callers can invoke it
        // unconditionally.
        if (_pendingBars.Count == 0) return;
        _pendingBars.Clear();
        if (status != null) _vm.StatusText = status;
        DrawSection();
    }

    // ------------------------------------------------------------------
    // Interactive stirrup editor: free drawing of closed polygons, with
    // snap to the longitudinal bars, to existing vertices (alignment) and
    // ortho with Shift, plus vertex/edge editing and ties between bars.
    // ------------------------------------------------------------------

    /// <summary>Kind of snap currently shown as the sketch cursor.</summary>
    private enum SnapKind { None, Grid, Bar, Align, Ortho, Close }

    /// <summary>
    /// The order of checks sets the priority. The tie tool comes first, then an open draft, then a
    /// vertex of any editable shape, then a side of the selected free polygon (insert), then any
    /// selectable side (select), then deselection. Only with nothing selected does a click start a
    /// new draft, so clicking empty space with a selection first deselects, and a second click
    /// begins drawing.
    /// </summary>
    private void SketchMouseDown(Point screen, int clickCount)
    {
        // Until a drawing has set a scale there is no screen-to-model mapping, so clicks are
        // ignored.
        if (_scale <= 0) return;
        if (_vm.IsTieTool)
        {
            TieMouseDown(screen);
            return;
        }
        if (_draft.Count > 0)
        {
            // Drawing a new polygon: clicking near the first vertex closes it, a double
            // click anywhere after at least three vertices is the classic "double click to
            // close", otherwise it appends a vertex.
            if (_draft.Count >= 3 && (clickCount >= 2 || IsNearFirstDraftVertex(screen)))
            {
                FinishDraft();
                return;
            }
            // The new point snaps with the draft vertices as alignment references and the last
            // vertex as the ortho anchor. A point within 0.5 mm of the last vertex is not added,
            // so repeated clicks on one snapped spot create no zero-length side.
            Point anchor = _draft[^1];
            Point p = SnapSketchPoint(ToModel(screen), _draft, anchor);
            if ((p - anchor).Length > 0.5)
                _draft.Add(p);
            UpdateDraftStatus();
            DrawSection();
            return;
        }
        // A press near a vertex selects its shape and starts moving that vertex (or tie end).
        if (HitVertexAny(screen, out StirrupShape? picked, out int pickedVertex))
        {
            _selectedShape = picked;
            if (picked.IsTie)
            {
                BeginTieDrag(pickedVertex);
                return;
            }
            BeginDrag(pickedVertex);
            return;
        }
        // A press on a side of the selected polygon adds a vertex at that spot and drags it.
        if (_selectedShape != null && _selectedShape.IsFree
            && HitEdge(_selectedShape, screen, out int edge, out Point hitMm))
        {
            // Side i runs from vertex i to vertex i + 1, so the new vertex is inserted at i + 1.
            // On a square, clicking side 2 inserts at index 3, between vertices 2 and 3. The drag
            // starts only if the view model accepted the insert.
            int insertAt = edge + 1;
            if (_vm.InsertVertex(_selectedShape, insertAt, hitMm))
                BeginDrag(insertAt);
            return;
        }
        if (HitEdgeAny(screen, out StirrupShape? target))
        {
            SelectShape(target);
            return;
        }
        if (_selectedShape != null)
        {
            _selectedShape = null;
            _vm.StatusText = "Selección quitada. Haz clic para empezar un estribo nuevo.";
            DrawSection();
            return;
        }
        // The first vertex of a new draft has no references and no ortho anchor, so it snaps only
        // to a bar or to the grid.
        _draft.Add(SnapSketchPoint(ToModel(screen), [], null));
        UpdateDraftStatus();
        DrawSection();
    }

    private void TieMouseDown(Point screen)
    {
        // With a start bar already chosen, the next click must hit a different bar, and AddTie
        // then creates the tie, which becomes the selection when one is returned. Without a start
        // bar, the order is: an end of the selected tie, then a bar (starts a new tie), then
        // vertices and sides of other shapes, and finally a miss that clears the selection.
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
            StirrupShape? tie = _vm.AddTie(_tieStartBar, bar);
            _tieStartBar = -1;
            if (tie != null)
                _selectedShape = tie;
            DrawSection();
            return;
        }
        // Checked before the bar test because a tie's edit points are its bar centres, so without
        // this order grabbing an end would always start a new tie instead.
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
        if (HitVertexAny(screen, out StirrupShape? picked, out int pickedVertex))
        {
            _selectedShape = picked;
            if (picked.IsTie)
            {
                BeginTieDrag(pickedVertex);
                return;
            }
            BeginDrag(pickedVertex);
            return;
        }
        if (HitEdgeAny(screen, out StirrupShape? target))
        {
            SelectShape(target);
            return;
        }
        _selectedShape = null;
        _vm.StatusText = "Haz clic sobre una barra longitudinal para empezar la grapa.";
        DrawSection();
    }

    private void SketchMouseMove(Point screen)
    {
        // Branches are tried in priority order: tie-end drag, vertex drag, pending tie start, open
        // draft, then plain hovering. Each returns after updating its own state, so only one
        // applies per move.
        if (_scale <= 0) return;
        Point model = ToModel(screen);
        if (_isDraggingTie && _selectedShape != null)
        {
            // The end not being dragged stays fixed, and 1 - _dragTieEnd picks the other element
            // of BarIndices, so dragging end 0 keeps BarIndices[1]. Hovering the fixed bar clears
            // the target, so a tie cannot collapse onto a single bar.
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
            List<Point> vertices = _selectedShape.Vertices;
            int n = vertices.Count;
            // Neighbours wrap around, so dragging vertex 0 of a four-vertex polygon aligns with
            // vertices 3 and 1, and Shift-ortho is measured from vertex 3.
            Point previous = vertices[(_dragVertex - 1 + n) % n];
            Point next = vertices[(_dragVertex + 1) % n];
            Point snapped = SnapSketchPoint(model, [previous, next], previous);
            _sketchCursor = snapped;
            _vm.StatusText = $"Vértice {_dragVertex + 1}: {FormatPoint(snapped)}";
            // The vertex is moved in the view model on every mouse move. This branch does not call
            // DrawSection itself, and EndDrag restores _dragOriginal when the drag is cancelled or
            // the result is degenerate.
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
            // With three or more vertices and the pointer within MinHitTolerance of the first
            // vertex, the cursor locks onto that vertex and the status invites closing, mirroring
            // the close test in SketchMouseDown.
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
                _sketchCursor = SnapSketchPoint(model, _draft, last);
                // The status shows the length of the side that the next click would add, followed
                // by the snapped coordinates.
                _vm.StatusText = "Tramo " + _vm.FormatLengthWithUnit((_sketchCursor.Value - last).Length) + " · " + FormatPoint(_sketchCursor.Value);
            }
            DrawSection();
            return;
        }
        // Plain hover resets every hover field first. The else-if chain then assigns at most one
        // highlight and picks a matching cursor.
        _guides.Clear();
        _hoverShape = null;
        _hoverVertex = -1;
        _hoverEdge = -1;
        _hoverBar = -1;
        bool tieTool = _vm.IsTieTool;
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
        else if (HitVertexAny(screen, out StirrupShape? hovered, out int vertex))
        {
            _hoverShape = hovered;
            _hoverVertex = vertex;
            SectionCanvas.Cursor = Cursors.SizeAll;
        }
        else if (!tieTool && _selectedShape != null && _selectedShape.IsFree
                 && HitEdge(_selectedShape, screen, out int edge, out Point edgePoint))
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
        // The free snap cursor appears only when drawing stirrups with nothing selected and no
        // vertex hovered. The tie tool and any selection hide it.
        _sketchCursor = tieTool || _selectedShape != null || _hoverVertex >= 0
            ? null
            : SnapSketchPoint(model, [], null);
        DrawSection();
    }

    private void SketchMouseUp()
    {
        // Releasing the button commits whichever drag is active. A tie drag is checked first; only
        // one of the two can be active.
        if (_isDraggingTie)
        {
            EndTieDrag(commit: true);
            return;
        }
        if (_isDragging)
            EndDrag(commit: true);
    }

    private void SketchRightClick(Point screen)
    {
        // A right click cancels the innermost action in progress: a tie drag, then a vertex drag,
        // then a tie start, then the last draft vertex. Only when idle does it act on a vertex
        // under the pointer. A free polygon loses that vertex, while a tie is only selected.
        if (_isDraggingTie)
        {
            EndTieDrag(commit: false);
            return;
        }
        if (_isDragging)
        {
            EndDrag(commit: false);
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
        if (HitVertexAny(screen, out StirrupShape? shape, out int vertex))
        {
            _selectedShape = shape;
            if (shape.IsTie)
            {
                _vm.StatusText = "Grapa seleccionada. Pulsa Supr para borrarla.";
            }
            else
            {
                _vm.RemoveVertex(shape, vertex);
                _hoverVertex = -1;
            }
            DrawSection();
        }
    }

    /// <summary>Escape/Enter/Back/Delete behaviour while the sketch editor is active. (Returns true if used.)</summary>
    private bool HandleSketchKey(Key key)
    {
        // Never steal the keystrokes intended for the numeric boxes.
        bool typing = Keyboard.FocusedElement is TextBox;
        // Escape unwinds one level per press, in the same order as a right click, except that it
        // cancels the whole draft. Enter, Backspace and Delete return false while a TextBox has
        // focus, so the key reaches the box.
        switch (key)
        {
            case Key.Escape:
                if (_isDraggingTie)
                {
                    EndTieDrag(commit: false);
                    return true;
                }
                if (_isDragging)
                {
                    EndDrag(commit: false);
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
                    return false;
                FinishDraft();
                return true;
            case Key.Back:
                if (typing || _draft.Count == 0)
                    return false;
                RemoveLastDraftVertex();
                return true;
            case Key.Delete:
                // Delete is ignored during a drag and returns false, leaving the key to other
                // handlers.
                if (typing || _selectedShape == null || _isDragging || _isDraggingTie)
                    return false;
                // A single vertex gets deleted when it is hovered; otherwise the whole shape.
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

    // ----- drag of a vertex / tie endpoint ------------------------------

    /// <summary>Starts dragging <paramref name="vertex"/> of the selected shape.</summary>
    private void BeginDrag(int vertex)
    {
        _isDragging = true;
        _dragVertex = vertex;
        // The starting position is saved for restoring. Capturing the mouse keeps moves and the
        // button release coming to the canvas even outside its bounds.
        _dragOriginal = _selectedShape!.Vertices[vertex];
        _hoverVertex = -1;
        _hoverEdge = -1;
        SectionCanvas.CaptureMouse();
        _vm.StatusText = $"Arrastrando vértice {vertex + 1}. Suelta para confirmar; Esc o clic derecho cancela.";
        DrawSection();
    }

    private void EndDrag(bool commit)
    {
        if (!_isDragging) return;
        // The flag is cleared first, so the LostMouseCapture raised by ReleaseMouseCapture below
        // finds no drag and does nothing.
        _isDragging = false;
        ArmadoEstructural2025.ViewModels.StirrupShape? shape = _selectedShape;
        if (shape != null && _dragVertex >= 0 && _dragVertex < shape.Vertices.Count)
        {
            // A shape whose absolute PolygonArea is under 100 counts as degenerate. Its committed
            // move is undone exactly like a cancelled one, and only the status text differs.
            bool degenerate = Math.Abs(BeamRebarViewModel.PolygonArea(shape.Vertices)) < 100;
            if (!commit || degenerate)
            {
                _vm.MoveVertex(shape, _dragVertex, _dragOriginal);
                _vm.StatusText = commit ? "La forma quedaría degenerada; se restauró el vértice." : "Movimiento cancelado.";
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
        // Capture is released only when held, which also covers drags ended after capture was
        // already lost.
        if (SectionCanvas.IsMouseCaptured) SectionCanvas.ReleaseMouseCapture();
        DrawSection();
    }

    private void FinishDraft()
    {
        // The draft is cleared and the new shape selected only when AddFreeStirrup returns one. On
        // null the vertices stay, so the drawing can continue.
        if (_vm.AddFreeStirrup(_draft) is { } shape)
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
        if (status != null) _vm.StatusText = status;
        DrawSection();
    }

    private void RemoveLastDraftVertex()
    {
        // Removing the only remaining vertex cancels the whole draft with its own status message.
        if (_draft.Count == 0) return;
        _draft.RemoveAt(_draft.Count - 1);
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
        // The message switches at three vertices, the minimum at which Enter, a double click or a
        // click on the first vertex can close the polygon.
        _vm.StatusText = _draft.Count >= 3
            ? $"Boceto: {_draft.Count} vértices. Clic en el primero, doble clic o Enter para cerrar."
            : $"Boceto: {_draft.Count} vértice(s). Sigue añadiendo vértices (Retroceso borra el último).";
    }

    private void BeginTieDrag(int end)
    {
        // No original position is stored because a tie end refers to a bar index. Nothing changes
        // in the view model until EndTieDrag commits.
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
        if (!_isDraggingTie) return;
        // As in EndDrag, the flag is cleared before releasing capture, so the resulting
        // LostMouseCapture does nothing.
        _isDraggingTie = false;
        ArmadoEstructural2025.ViewModels.StirrupShape? tie = _selectedShape;
        if (tie != null && tie.IsTie)
        {
            // start is the bar the dragged end began on. Dropping on that bar or on empty space
            // changes nothing and only restates the selection.
            int start = tie.BarIndices[_dragTieEnd];
            if (!commit)
            {
                _vm.StatusText = "Movimiento cancelado.";
            }
            else if (_tieDragTargetBar >= 0 && _tieDragTargetBar != start)
            {
                // The end is moved once, on release, to the bar it was dropped on.
                var moved = _vm.MoveTieEnd(tie, _dragTieEnd, _tieDragTargetBar);
                // The selection follows whatever shape MoveTieEnd returns. On null the previous
                // selection stays.
                if (moved != null)
                    _selectedShape = moved;
            }
            else
            {
                _vm.StatusText = $"Grapa entre las barras {tie.BarIndices[0] + 1} y {tie.BarIndices[1] + 1} seleccionada. " +
                                 "Arrastra un extremo a otra barra o pulsa Supr para borrarla.";
            }
        }
        _dragTieEnd = -1;
        _tieDragTargetBar = -1;
        _hoverBar = -1;
        _sketchCursor = null;
        _snapKind = SnapKind.None;
        if (SectionCanvas.IsMouseCaptured) SectionCanvas.ReleaseMouseCapture();
        DrawSection();
    }

    private void CancelTieStart(string? status)
    {
        // Clears only the tie start and its cursor marker; the current selection is left as is.
        _tieStartBar = -1;
        _sketchCursor = null;
        _snapKind = SnapKind.None;
        if (status != null) _vm.StatusText = status;
        DrawSection();
    }

    private void SelectShape(ArmadoEstructural2025.ViewModels.StirrupShape shape)
    {
        _selectedShape = shape;
        // Selecting never starts a drag; only a press on a vertex or a side of the selected free
        // polygon does.
        _vm.StatusText = shape.IsTie
            ? "Grapa seleccionada. Arrastra un extremo a otra barra (herramienta Grapa) o pulsa Supr para borrarla."
            : $"Estribo seleccionado ({shape.Vertices.Count} vértices). Arrastra sus vértices o pulsa Supr para borrarlo.";
        DrawSection();
    }

    private void SectionCanvas_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // The tie drag is checked first. Both end methods do nothing when their flag is already
        // clear.
        if (_isDraggingTie) EndTieDrag(commit: true);
        else if (_isDragging) EndDrag(commit: true);
    }

    /// <summary>Drops any in-progress sketch state (used when the tool changes or the beam resets).</summary>
    private void ResetSketchState()
    {
        // Drags end uncommitted before the selection is dropped, so a vertex being dragged returns
        // to its original position.
        if (_isDraggingTie) EndTieDrag(commit: false);
        if (_isDragging) EndDrag(commit: false);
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

    // ----- snapping ----------------------------------------------------

    /// <summary>
    /// Snaps a model-space point while sketching: bars (to the point the stirrup wraps around
    /// them), coordinates of existing vertices (alignment) and horizontal/vertical from a
    /// reference with Shift, falling back to the editor's grid step.
    /// </summary>
    private Point SnapSketchPoint(Point raw, IEnumerable<Point> references, Point? orthoFrom)
    {
        _guides.Clear();
        // Tolerances in millimetres: at 0.5 px/mm, SnapPx gives 16 mm. Around a bar centre, the
        // drawn radius is added, so a 6 px radius gives (6 + 8) / 0.5 = 28 mm. The first bar in
        // GetBarPositions order within range wins, and the result is its clamped wrap point,
        // bypassing grid and alignment.
        double tol = SnapPx / _scale;
        // Bars take priority over everything else.
        double barTolerance = (_barRadiusPx + SnapPx) / _scale;
        List<Point> bars = _vm.GetBarPositions();
        for (int i = 0; i < bars.Count; i++)
        {
            Point center = bars[i];
            Point wrap = _vm.GetBarWrapPoint(i);
            if ((raw - center).Length <= barTolerance || (raw - wrap).Length <= tol)
            {
                _snapKind = SnapKind.Bar;
                return _vm.ClampToStirrupZone(wrap);
            }
        }
        Point p = raw;
        bool fixedX = false;
        bool fixedY = false;
        _snapKind = SnapKind.Grid;
        // Shift locks the axis with the smaller movement to the anchor. From (0, 0), a raw point
        // (120, 30) keeps X and sets Y to 0, giving a horizontal side.
        if (orthoFrom.HasValue && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            Vector d = raw - orthoFrom.Value;
            if (Math.Abs(d.X) >= Math.Abs(d.Y)) { p.Y = orthoFrom.Value.Y; fixedY = true; }
            else { p.X = orthoFrom.Value.X; fixedX = true; }
            _snapKind = SnapKind.Ortho;
        }
        Point? alignX = null;
        Point? alignY = null;
        // Each axis takes the first reference within tol, and an axis already fixed by ortho is
        // not realigned. An alignment on the free axis relabels the snap as Align, which also
        // suppresses the ortho guide below.
        foreach (Point r in references)
        {
            if (!fixedX && Math.Abs(p.X - r.X) <= tol) { p.X = r.X; fixedX = true; alignX = r; }
            if (!fixedY && Math.Abs(p.Y - r.Y) <= tol) { p.Y = r.Y; fixedY = true; alignY = r; }
        }
        if (alignX != null || alignY != null) _snapKind = SnapKind.Align;
        // Axes still free round to the nearest grid multiple: with a 25 mm grid, 137 becomes 125,
        // since 137 / 25 = 5.48 rounds to 5.
        double g = _vm.SnapGridMm;
        if (!fixedX) p.X = Math.Round(p.X / g) * g;
        if (!fixedY) p.Y = Math.Round(p.Y / g) * g;
        // Clamping happens after rounding and alignment, so it can pull the point off the grid or
        // off an alignment. Guides are then drawn from each reference to the clamped point.
        p = _vm.ClampToStirrupZone(p);
        if (alignX != null) _guides.Add(Tuple.Create(alignX.Value, p));
        if (alignY != null) _guides.Add(Tuple.Create(alignY.Value, p));
        if (_snapKind == SnapKind.Ortho) _guides.Add(Tuple.Create(orthoFrom!.Value, p));
        return p;
    }

    /// <summary>Shapes whose vertices can be edited: free stirrups, and ties with the tie tool or when selected.</summary>
    private IEnumerable<StirrupShape> EditableShapes()
    {
        // The selected shape is sorted first, so where handles of several shapes overlap, the
        // selection wins the pick. ToList takes a snapshot of the sequence.
        return _vm.InteriorStirrups
            .Where(s => s.IsFree || (s.IsTie && (_vm.IsTieTool || ReferenceEquals(s, _selectedShape))))
            .OrderByDescending(s => ReferenceEquals(s, _selectedShape))
            .ToList();
    }

    /// <summary>Shapes that can be selected by clicking one of their sides.</summary>
    private IEnumerable<StirrupShape> SelectableShapes()
    {
        // Same ordering as EditableShapes, but ties are always included, so a tie can be selected
        // by its side without the tie tool.
        return _vm.InteriorStirrups
            .Where(s => s.IsFree || s.IsTie)
            .OrderByDescending(s => ReferenceEquals(s, _selectedShape))
            .ToList();
    }

    /// <summary>Edit points of a shape: a free stirrup's vertices or the positions of a tie's two bars.</summary>
    private List<Point> GetEditPoints(StirrupShape shape)
    {
        // Shapes that are neither free nor ties have no edit points, so they can be neither
        // dragged nor picked by a side.
        if (shape.IsFree)
            return shape.Vertices;
        if (!shape.IsTie)
            return [];
        List<Point> bars = _vm.GetBarPositions();
        // A tie whose bar indices fall outside the current bar list yields no edit points instead
        // of indexing past the end.
        if (!shape.BarIndices.All(i => i >= 0 && i < bars.Count))
            return [];
        return shape.BarIndices.Select(i => bars[i]).ToList();
    }

    /// <summary>Screen-space picking of an edit point of one shape.</summary>
    private bool HitVertex(StirrupShape shape, Point screen, out int index)
    {
        List<Point> points = GetEditPoints(shape);
        // The first point within VertexHitPx wins, not the nearest one.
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

    /// <summary>Screen-space picking of a vertex among all editable shapes.</summary>
    private bool HitVertexAny(Point screen, [NotNullWhen(true)] out StirrupShape? shape, out int index)
    {
        foreach (StirrupShape s in EditableShapes())
        {
            if (HitVertex(s, screen, out index))
            {
                shape = s;
                return true;
            }
        }
        shape = null;
        index = -1;
        return false;
    }

    /// <summary>Screen-space picking of a side of a shape.</summary>
    private bool HitEdge(StirrupShape shape, Point screen, out int edge, out Point pointMm)
    {
        edge = -1;
        pointMm = default;
        // Only the middle part of a side counts (t between 0.05 and 0.95), which leaves the ends
        // to vertex picking. The closest qualifying side within EdgeHitPx wins. Because ToScreen
        // is linear, the screen parameter t also locates the point in millimetres: a hit at t =
        // 0.5 on side (0,0)–(200,0) gives (100, 0).
        double best = EdgeHitPx;
        List<Point> points = GetEditPoints(shape);
        // A free polygon's last side joins its first vertex; a tie has a single side.
        int sides = shape.IsFree ? points.Count : points.Count - 1;
        for (int i = 0; i < sides; i++)
        {
            Point a = points[i], b = points[(i + 1) % points.Count];
            double d = DistanceToSegment(screen, ToScreen(a), ToScreen(b), out double t);
            if (d <= best && t > 0.05 && t < 0.95)
            {
                best = d;
                edge = i;
                pointMm = a + (b - a) * t;
            }
        }
        return edge >= 0;
    }

    /// <summary>Screen-space picking of a side among every selectable shape.</summary>
    private bool HitEdgeAny(Point screen, [NotNullWhen(true)] out StirrupShape? shape)
    {
        // The first selectable shape with any side in range wins, and the selected shape is
        // checked first.
        foreach (StirrupShape s in SelectableShapes())
        {
            if (HitEdge(s, screen, out _, out _))
            {
                shape = s;
                return true;
            }
        }
        shape = null;
        return false;
    }

    private bool IsNearFirstDraftVertex(Point screen)
    {
        // Uses the same radius as the minimum bar hit tolerance, in screen pixels, so closing
        // feels the same at any zoom.
        return _draft.Count > 0 && (ToScreen(_draft[0]) - screen).Length <= MinHitTolerance;
    }

    private int HitTestBar(Point screenPoint)
    {
        // The tolerance is at least MinHitTolerance, or the drawn radius plus 3 px for large bars:
        // a 12 px radius gives 15 px. The nearest bar within tolerance wins, and -1 means none.
        // When the last DrawSection returned early, _barsOnScreen is empty and nothing can be hit.
        double tolerance = Math.Max(MinHitTolerance, _barRadiusPx + 3);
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

    // ----- geometry helpers --------------------------------------------

    private static double DistanceToSegment(Point p, Point a, Point b, out double t)
    {
        // t is the projection of p onto ab, clamped to the segment. A zero-length segment uses t =
        // 0, the distance to a. For p = (5, 5), a = (0, 0), b = (10, 0): t = 0.5 and the distance
        // is 5.
        Vector ab = b - a;
        double lengthSquared = ab.LengthSquared;
        t = lengthSquared < 1e-9 ? 0 : Math.Clamp((p - a) * ab / lengthSquared, 0, 1);
        return (p - (a + ab * t)).Length;
    }

    /// <summary>Screen point to model coordinates in millimetres (y up, origin at the section centre).</summary>
    private Point ToModel(Point screen) =>
        new((screen.X - _origin.X) / _scale, (_origin.Y - screen.Y) / _scale);

    /// <summary>
    /// Inverse of ToModel, with y flipped: at origin (300, 200) and 0.5 px/mm, the model point
    /// (100, 40) maps to (350, 180).
    /// </summary>
    private Point ToScreen(Point mm) =>
        new(_origin.X + mm.X * _scale, _origin.Y - mm.Y * _scale);

    /// <summary>
    /// Both coordinates use the view model's display formatting, followed by a single unit symbol.
    /// </summary>
    private string FormatPoint(Point mm) =>
        $"x = {_vm.FormatLength(mm.X)}, y = {_vm.FormatLength(mm.Y)} {_vm.UnitSymbol}";

    // ----- section drawing ---------------------------------------------

    private void DrawSection()
    {
        // Rebuilds the section canvas from scratch on every call, also refreshing _scale, _origin,
        // _barsOnScreen and _barRadiusPx. It returns early when the canvas is no bigger than twice
        // the margin plus 20 px in either direction, or when the section has no width or depth. In
        // that case _barsOnScreen stays empty and _scale keeps its previous value.
        Canvas canvas = SectionCanvas;
        canvas.Children.Clear();
        _barsOnScreen.Clear();
        double canvasWidth = canvas.ActualWidth;
        double canvasHeight = canvas.ActualHeight;
        double width = _vm.Width;
        double depth = _vm.Depth;
        if (canvasWidth < 2 * SectionMargin + 20 || canvasHeight < 2 * SectionMargin + 20 || width <= 0 || depth <= 0)
            return;
        // The scale fits both directions inside the margins. On a 600 × 500 canvas with a 300 ×
        // 600 mm section, it is min(456 / 300, 356 / 600) ≈ 0.593 px/mm, so depth governs.
        _scale = Math.Min((canvasWidth - 2 * SectionMargin) / width, (canvasHeight - 2 * SectionMargin) / depth);
        _origin = new Point(canvasWidth / 2, canvasHeight / 2);
        Point bottomLeft = ToScreen(new Point(-width / 2, -depth / 2));
        Point topRight = ToScreen(new Point(width / 2, depth / 2));
        AddRect(canvas, new Rect(bottomLeft, topRight), ConcreteFill, ConcreteStroke, 1.5);
        double cover = _vm.Cover;
        // The dashed cover line is drawn only when twice the cover leaves a positive inner
        // rectangle.
        if (cover > 0 && 2 * cover < Math.Min(width, depth))
        {
            AddRect(canvas,
                new Rect(ToScreen(new Point(-width / 2 + cover, -depth / 2 + cover)), ToScreen(new Point(width / 2 - cover, depth / 2 - cover))),
                null, CoverStroke, 1, dashed: true);
        }
        // Stirrup lines use the real stirrup diameter at the current scale, never thinner than 1.5
        // px.
        double thickness = Math.Max(1.5, _vm.StirrupDiameter * _scale);
        List<Point> perimeter = _vm.GetPerimeterStirrup();
        // The perimeter stirrup is drawn only when the view model returns exactly four corners.
        if (perimeter.Count == 4)
        {
            AddPolyline(canvas, perimeter.Select(ToScreen), StirrupStroke, thickness, true);
            DrawClosedHooks(canvas, perimeter, StirrupStroke, thickness);
        }
        // Shapes removed by undo, clear or reset stop being selected or hovered here, before
        // anything is drawn with them.
        if (_selectedShape != null && !_vm.InteriorStirrups.Contains(_selectedShape))
            _selectedShape = null;
        if (_hoverShape != null && !_vm.InteriorStirrups.Contains(_hoverShape))
        {
            _hoverShape = null;
            _hoverVertex = -1;
            _hoverEdge = -1;
        }
        List<BeamBarSlot> slots = _vm.GetBars();
        List<Point> bars = slots.Select(s => s.Position).ToList();
        foreach (StirrupShape stirrup in _vm.InteriorStirrups)
        {
            List<Point> outline = _vm.GetStirrupOutline(stirrup, bars);
            if (outline.Count < 2)
                continue;
            // The selected interior shape is drawn with the pending brush; all others use the
            // interior stroke.
            Brush brush = ReferenceEquals(stirrup, _selectedShape) ? PendingBrush : InteriorStroke;
            if (stirrup.IsTie)
            {
                AddPolyline(canvas, outline.Select(ToScreen), brush, thickness, false);
                // A tie's hooks need both its outline end points and the centres of the bars it
                // wraps.
                DrawTieHooks(canvas, outline[0], outline[1], bars[stirrup.BarIndices[0]], bars[stirrup.BarIndices[1]], brush, thickness);
            }
            else
            {
                AddPolyline(canvas, outline.Select(ToScreen), brush, thickness, true);
                DrawClosedHooks(canvas, outline, brush, thickness);
            }
        }
        // The rubber band runs from each pending bar to the hovered bar, or to the mouse when no
        // bar is hovered. Pending indices beyond the current bar count suppress it.
        if (_pendingBars.Count > 0 && _pendingBars.All(i => i < bars.Count))
        {
            List<Point> band = _pendingBars.Select(i => ToScreen(bars[i])).ToList();
            band.Add(_hoverBar >= 0 && _hoverBar < bars.Count ? ToScreen(bars[_hoverBar]) : _mouse);
            AddPolyline(canvas, band, PendingBrush, 1.5, false, dashed: true);
        }
        // The radius is recomputed from the bars just drawn, each at least 7 px wide, so hit and
        // snap tolerances follow the zoom.
        _barRadiusPx = 0;
        for (int i = 0; i < slots.Count; i++)
        {
            Point center = ToScreen(slots[i].Position);
            _barsOnScreen.Add(center);
            double diameter = Math.Max(7, slots[i].Diameter * _scale);
            _barRadiusPx = Math.Max(_barRadiusPx, diameter / 2);
            // A pending or tie-start bar takes the pending fill ahead of the hover fill.
            Brush fill = _pendingBars.Contains(i) || i == _tieStartBar
                ? PendingBrush
                : i == _hoverBar ? HoverFill : BarFill;
            AddEllipse(canvas, center, diameter, fill);
        }
        if (_hoverBar >= 0 && _hoverBar < _barsOnScreen.Count)
        {
            Point hovered = _barsOnScreen[_hoverBar];
            AddText(canvas, $"#{_hoverBar + 1} · {slots[_hoverBar].Description}",
                hovered.X + _barRadiusPx + 3, hovered.Y - _barRadiusPx - 14, HoverFill, 11, FontWeights.SemiBold);
        }
        // Dimensions and the sketch overlay are added last, so they render above the section as
        // later canvas children.
        DrawSectionDimensions(canvas, bottomLeft, topRight);
        DrawSketchOverlay(canvas);
    }

    private void DrawSectionDimensions(Canvas canvas, Point bottomLeft, Point topRight)
    {
        // The width dimension sits 22 px below the section and the height dimension 22 px to its
        // right. RotateTransform(90) turns the label clockwise about its top-left corner, so it
        // would extend left by its height. Shifting it right by DesiredSize.Height and up by half
        // its width centres it beside the line.
        double y = bottomLeft.Y + 22;
        AddLine(canvas, new Point(bottomLeft.X, y), new Point(topRight.X, y), DimBrush, 1);
        AddLine(canvas, new Point(bottomLeft.X, y - 5), new Point(bottomLeft.X, y + 5), DimBrush, 1);
        AddLine(canvas, new Point(topRight.X, y - 5), new Point(topRight.X, y + 5), DimBrush, 1);
        AddText(canvas, "b = " + _vm.FormatLengthWithUnit(_vm.Width), (bottomLeft.X + topRight.X) / 2, y + 4, DimBrush, 11, centerX: true);
        double x = topRight.X + 22;
        AddLine(canvas, new Point(x, topRight.Y), new Point(x, bottomLeft.Y), DimBrush, 1);
        AddLine(canvas, new Point(x - 5, topRight.Y), new Point(x + 5, topRight.Y), DimBrush, 1);
        AddLine(canvas, new Point(x - 5, bottomLeft.Y), new Point(x + 5, bottomLeft.Y), DimBrush, 1);
        TextBlock label = AddText(canvas, "h = " + _vm.FormatLengthWithUnit(_vm.Depth), x + 6, 0, DimBrush, 11);
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        label.RenderTransform = new RotateTransform(90);
        Canvas.SetLeft(label, x + 6 + label.DesiredSize.Height);
        Canvas.SetTop(label, (topRight.Y + bottomLeft.Y) / 2 - label.DesiredSize.Width / 2);
    }

    private void DrawClosedHooks(Canvas canvas, IReadOnlyList<Point> outline, Brush brush, double thickness)
    {
        // Hooks need a positive length and at least three outline points.
        double hookLength = _vm.HookLength;
        if (hookLength <= 0 || outline.Count < 3) return;
        // Hooks sit at the top-left corner and point towards the inside of the outline.
        Point corner = outline.OrderByDescending(p => p.Y - p.X).First();
        Point centroid = new(outline.Average(p => p.X), outline.Average(p => p.Y));
        double sx = centroid.X >= corner.X ? 1 : -1;
        double sy = centroid.Y >= corner.Y ? 1 : -1;
        // Hooks start offset from the corner by 0.6 times the largest longitudinal diameter, at
        // least 4 mm. A 90° angle gives legs parallel to the two sides, 180° gives legs starting
        // further in, and any other angle sends both legs along the inward diagonal.
        double offset = Math.Max(_vm.MaxLongitudinalDiameter * 0.6, 4);
        Point startA, startB;
        Vector directionA, directionB;
        switch (_vm.HookAngle)
        {
            case 90:
                startA = corner + new Vector(sx * offset, 0);
                directionA = new Vector(0, sy);
                startB = corner + new Vector(0, sy * offset);
                directionB = new Vector(sx, 0);
                break;
            case 180:
                startA = corner + new Vector(sx * offset, sy * 2 * offset);
                directionA = new Vector(sx, 0);
                startB = corner + new Vector(sx * 2 * offset, sy * offset);
                directionB = new Vector(0, sy);
                break;
            default:
                Vector diagonal = new(sx, sy);
                diagonal.Normalize();
                startA = corner + new Vector(sx * offset, 0);
                startB = corner + new Vector(0, sy * offset);
                directionA = directionB = diagonal;
                break;
        }
        AddLine(canvas, ToScreen(startA), ToScreen(startA + directionA * hookLength), brush, thickness);
        AddLine(canvas, ToScreen(startB), ToScreen(startB + directionB * hookLength), brush, thickness);
    }

    private void DrawTieHooks(Canvas canvas, Point start, Point end, Point barStart, Point barEnd, Brush brush, double thickness)
    {
        // Each hook is drawn as an arc around a centre beside the tie end, shifted sideways to the
        // bar centre's line, so the hook wraps the bar. Arcs turn outward along the tie axis:
        // -axis at the start and +axis at the end.
        Vector axis = end - start;
        if (axis.Length < 1e-6) return;
        axis.Normalize();
        Point startCenter = start + Lateral(barStart - start, axis);
        Point endCenter = end + Lateral(barEnd - end, axis);
        DrawWrappingHook(canvas, startCenter, start - startCenter, -axis, brush, thickness);
        DrawWrappingHook(canvas, endCenter, end - endCenter, axis, brush, thickness);
    }

    /// <summary>
    /// Removes the component of v along the unit axis, leaving the perpendicular part: v = (3, 4)
    /// with axis (1, 0) gives (0, 4).
    /// </summary>
    private static Vector Lateral(Vector v, Vector axis) => v - axis * (v * axis);

    private void DrawWrappingHook(Canvas canvas, Point barCenter, Vector radial, Vector outward, Brush brush, double thickness)
    {
        // radial is perpendicular to outward by construction through Lateral, so the 13 points
        // sampled from angle 0 to HookAngle lie on a circle of that radius. A straight tail of
        // HookLength then continues along the tangent at the arc's end. At 135°, the sweep is
        // about 2.356 rad in twelve steps of about 0.196 rad.
        double radius = radial.Length;
        if (radius < 1e-6) return;
        Vector unit = radial / radius;
        double sweep = _vm.HookAngle * Math.PI / 180;
        var points = new List<Point>(14);
        for (int i = 0; i <= 12; i++)
        {
            double angle = sweep * i / 12;
            points.Add(ToScreen(barCenter + (unit * Math.Cos(angle) + outward * Math.Sin(angle)) * radius));
        }
        Point tip = barCenter + (unit * Math.Cos(sweep) + outward * Math.Sin(sweep)) * radius;
        Vector tangent = -unit * Math.Sin(sweep) + outward * Math.Cos(sweep);
        points.Add(ToScreen(tip + tangent * Math.Max(0, _vm.HookLength)));
        AddPolyline(canvas, points, brush, thickness, false);
    }

    // ----- sketch overlay ----------------------------------------------

    private void DrawSketchOverlay(Canvas canvas)
    {
        // Layer order, bottom to top: guides, edit handles, draft, tie rubber band, cursor marker.
        if (!_vm.IsSketchMode || _scale <= 0) return;
        foreach (var guide in _guides)
            AddLine(canvas, ToScreen(guide.Item1), ToScreen(guide.Item2), GuideBrush, 1, dashed: true);
        DrawShapeHandles(canvas);
        DrawStirrupDraft(canvas);
        DrawTieRubberBand(canvas);
        // The cursor marker hides behind a closing emphasis or the tie rubber band.
        if (_sketchCursor != null && !_isDraggingTie && _tieStartBar < 0 && _snapKind != SnapKind.Close)
            DrawSnapMarker(canvas, ToScreen(_sketchCursor.Value), _snapKind);
    }

    /// <summary>Edit handles of the selected (or hovered) shape, highlighted while grabbed or hovered.</summary>
    private void DrawShapeHandles(Canvas canvas)
    {
        // The selected shape's handles take precedence over those of a merely hovered shape.
        StirrupShape? shape = _selectedShape ?? _hoverShape;
        if (shape == null) return;
        List<Point> points = GetEditPoints(shape);
        for (int i = 0; i < points.Count; i++)
        {
            // A handle is hot while it is being dragged as a vertex or tie end, or while it is
            // hovered on the same shape.
            bool hot = (_isDragging && i == _dragVertex) ||
                       (_isDraggingTie && i == _dragTieEnd) ||
                       (ReferenceEquals(_hoverShape, shape) && i == _hoverVertex);
            AddHandle(canvas, ToScreen(points[i]), hot);
        }
        // While a vertex moves, its two neighbouring sides are labelled with their lengths.
        if (_isDragging && _dragVertex >= 0 && points.Count > 1)
        {
            int n = points.Count;
            LabelEdge(canvas, points[(_dragVertex - 1 + n) % n], points[_dragVertex]);
            LabelEdge(canvas, points[_dragVertex], points[(_dragVertex + 1) % n]);
        }
        // Marker at the spot where the hovered side would receive a new vertex.
        if (!_isDragging && _hoverEdge >= 0 && shape.IsFree && ReferenceEquals(shape, _selectedShape))
            DrawInsertMarker(canvas, ToScreen(_hoverEdgePoint));
    }

    private void DrawStirrupDraft(Canvas canvas)
    {
        if (_draft.Count == 0) return;
        // The draft uses the same stroke width as committed stirrups. Once there are two vertices,
        // a dashed cover-coloured line previews the closing side back to the first vertex; that
        // line and the length label are omitted while the cursor is locked onto the first vertex.
        double thickness = Math.Max(1.5, _vm.StirrupDiameter * _scale);
        List<Point> points = _draft.Select(ToScreen).ToList();
        if (points.Count > 1)
            AddPolyline(canvas, points, PendingBrush, thickness, false);
        if (_sketchCursor != null)
        {
            Point cursor = ToScreen(_sketchCursor.Value);
            AddLine(canvas, points[^1], cursor, PendingBrush, 1.5, dashed: true);
            if (_draft.Count >= 2 && _snapKind != SnapKind.Close)
                AddLine(canvas, cursor, points[0], CoverStroke, 1, dashed: true);
            if (_snapKind != SnapKind.Close)
                LabelEdge(canvas, _draft[^1], _sketchCursor.Value);
        }
        for (int i = 0; i < points.Count; i++)
        {
            // While closing, the first vertex grows from 7 to 14 px and takes the closing brush.
            bool closingVertex = i == 0 && _snapKind == SnapKind.Close;
            AddEllipse(canvas, points[i], closingVertex ? 14 : 7, closingVertex ? CloseBrush : PendingBrush);
        }
    }

    /// <summary>
    /// Rubber band with live length: from the start bar of a pending tie, or from the fixed
    /// end of a tie whose other end is being dragged.
    /// </summary>
    private void DrawTieRubberBand(Canvas canvas)
    {
        List<Point> bars = _vm.GetBarPositions();
        int fromBar;
        int toBar;
        if (_tieStartBar >= 0 && _tieStartBar < bars.Count)
        {
            fromBar = _tieStartBar;
            // Hovering the start bar itself gives no target, so the band follows the cursor
            // instead.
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
            return;
        Point startScreen = ToScreen(bars[fromBar]);
        // The band ends at the target bar centre if there is one, otherwise at the snapped cursor,
        // otherwise at the raw mouse position.
        Point endScreen = toBar >= 0 && toBar < bars.Count ? ToScreen(bars[toBar]) : _sketchCursor != null ? ToScreen(_sketchCursor.Value) : _mouse;
        AddLine(canvas, startScreen, endScreen, PendingBrush, Math.Max(1.5, _vm.StirrupDiameter * _scale), dashed: true);
        DrawBarRing(canvas, startScreen, PendingBrush);
        if (toBar >= 0 && toBar < bars.Count)
        {
            DrawBarRing(canvas, endScreen, CloseBrush);
            LabelEdge(canvas, bars[fromBar], bars[toBar]);
        }
    }

    private void DrawBarRing(Canvas canvas, Point center, Brush brush)
    {
        // The ring is 8 px wider than the largest drawn bar: a 6 px radius gives a 20 px ring.
        double diameterPx = _barRadiusPx * 2 + 8;
        var ring = new Ellipse { Width = diameterPx, Height = diameterPx, Stroke = brush, StrokeThickness = 2, IsHitTestVisible = false };
        Canvas.SetLeft(ring, center.X - diameterPx / 2);
        Canvas.SetTop(ring, center.Y - diameterPx / 2);
        canvas.Children.Add(ring);
    }

    /// <summary>Length read-out at the midpoint of a segment, in the model's display unit.</summary>
    private void LabelEdge(Canvas canvas, Point aMm, Point bMm)
    {
        double length = (bMm - aMm).Length;
        // Segments shorter than 1 mm get no label. The label sits 6 px right of and 18 px above
        // the midpoint, on a white background so it stays readable over lines.
        if (length < 1)
            return;
        Point a = ToScreen(aMm);
        Point b = ToScreen(bMm);
        Point mid = new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        var label = AddText(canvas, _vm.FormatLengthWithUnit(length), mid.X + 6, mid.Y - 18, GuideBrush, 11, FontWeights.SemiBold);
        label.Background = Brushes.White;
    }

    private static void AddHandle(Canvas canvas, Point center, bool hot)
    {
        // Handles are 9 px squares centred on the point, filled with the hover brush when hot.
        const double size = 9;
        var handle = new Rectangle
        {
            Width = size, Height = size,
            Fill = hot ? HoverFill : Brushes.White,
            Stroke = hot ? HoverFill : PendingBrush,
            StrokeThickness = 1.5,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(handle, center.X - size / 2);
        Canvas.SetTop(handle, center.Y - size / 2);
        canvas.Children.Add(handle);
    }

    private static void DrawInsertMarker(Canvas canvas, Point center)
    {
        // A 12 px disc with a white plus sign marks where a click would insert a vertex.
        AddEllipse(canvas, center, 12, HoverFill);
        AddLine(canvas, new Point(center.X - 3, center.Y), new Point(center.X + 3, center.Y), Brushes.White, 1.5);
        AddLine(canvas, new Point(center.X, center.Y - 3), new Point(center.X, center.Y + 3), Brushes.White, 1.5);
    }

    private static void DrawSnapMarker(Canvas canvas, Point center, SnapKind kind)
    {
        // Bar snaps show a 16 px ring, alignment and ortho a square MinHitTolerance wide, and grid
        // snaps a 10 px cross. None and Close draw nothing.
        switch (kind)
        {
            case SnapKind.Bar:
            {
                var ring = new Ellipse { Width = 16, Height = 16, Stroke = GuideBrush, StrokeThickness = 2, IsHitTestVisible = false };
                Canvas.SetLeft(ring, center.X - 8);
                Canvas.SetTop(ring, center.Y - 8);
                canvas.Children.Add(ring);
                break;
            }
            case SnapKind.Align:
            case SnapKind.Ortho:
            {
                var box = new Rectangle { Width = MinHitTolerance, Height = MinHitTolerance, Stroke = GuideBrush, StrokeThickness = 1.5, IsHitTestVisible = false };
                Canvas.SetLeft(box, center.X - MinHitTolerance / 2);
                Canvas.SetTop(box, center.Y - MinHitTolerance / 2);
                canvas.Children.Add(box);
                break;
            }
            case SnapKind.Grid:
                AddLine(canvas, new Point(center.X - 5, center.Y), new Point(center.X + 5, center.Y), DimBrush, 1);
                AddLine(canvas, new Point(center.X, center.Y - 5), new Point(center.X, center.Y + 5), DimBrush, 1);
                break;
        }
    }

    // ----- elevation drawing -------------------------------------------

    private void ElevationCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawElevation();

    private void DrawElevation()
    {
        // Nothing is drawn below 200 × 160 px or without length and depth. The horizontal scale sh
        // fits the beam and both supports into the width minus 16 px per side. Each support is at
        // least 6% of the length, or the bar extension plus a quarter of the depth. For L = 6000
        // and depth 500 with no extensions, each support is max(125, 360) = 360 mm, so an 800 px
        // canvas gives 768 / 6720 ≈ 0.114 px/mm.
        Canvas canvas = ElevationCanvas;
        canvas.Children.Clear();
        double canvasWidth = canvas.ActualWidth;
        double canvasHeight = canvas.ActualHeight;
        double length = _vm.Length;
        double depth = _vm.Depth;
        if (canvasWidth < 200 || canvasHeight < 160 || length <= 0 || depth <= 0)
            return;
        BeamBarEndResult startEnd = _vm.StartEnd;
        BeamBarEndResult endEnd = _vm.EndEnd;
        double startExtension = Math.Max(0, startEnd.Extension);
        double endExtension = Math.Max(0, endEnd.Extension);
        double startSupport = Math.Max(startExtension + 0.25 * depth, 0.06 * length);
        double endSupport = Math.Max(endExtension + 0.25 * depth, 0.06 * length);
        double sh = (canvasWidth - 32) / (length + startSupport + endSupport);
        // Height is scaled separately. 54 px above hold the run labels and 86 px below hold the
        // dimensions and anchorage text. Within what remains, the beam is drawn at least 150 px
        // tall when space allows. On a 300 px canvas, 160 px are available, depth × sh ≈ 57 px
        // grows to 150 px, and sv becomes 0.3 px/mm.
        double available = Math.Max(48, canvasHeight - 54 - 86);
        double beamHeight = Math.Min(available, Math.Max(depth * sh, Math.Min(150, available)));
        double sv = beamHeight / depth;
        double x0 = 16 + startSupport * sh;
        double x1 = x0 + length * sh;
        double beamTop = 54 + Math.Max(0, (canvasHeight - 54 - 86 - beamHeight) / 2);
        double beamBottom = beamTop + beamHeight;
        double centerY = (beamTop + beamBottom) / 2;

        // XAt measures from the start face, and YAt from the section centre with model y up.
        double XAt(double alongMm) => x0 + alongMm * sh;
        double YAt(double sectionYmm) => centerY - sectionYmm * sv;

        // The supports extend above and below the beam by up to 24 px, at most 35% of the drawn
        // beam height.
        double overhang = Math.Min(24, beamHeight * 0.35);
        AddRect(canvas, new Rect(16, beamTop - overhang, startSupport * sh, beamHeight + 2 * overhang), SlabFill, ConcreteStroke, 1);
        AddRect(canvas, new Rect(x1, beamTop - overhang, endSupport * sh, beamHeight + 2 * overhang), SlabFill, ConcreteStroke, 1);
        AddRect(canvas, new Rect(x0, beamTop, x1 - x0, beamHeight), ConcreteFill, ConcreteStroke, 1);
        DrawFaceMark(canvas, x0, "Cara inicial", canvasHeight, false);
        DrawFaceMark(canvas, x1, "Cara final", canvasHeight, true);

        List<StirrupRun> runs = _vm.GetStirrupRuns(length);
        DrawBeamStirrups(canvas, runs, XAt, beamTop, beamBottom);

        List<BeamBarSlot> slots = _vm.GetBars();
        double cover = _vm.Cover;
        if (slots.Count > 0)
        {
            // The top line uses the highest top-layer bar and the bottom line the lowest
            // bottom-layer bar. Each passes the other's y as the limit, so hook tails stop at the
            // opposite layer.
            double topY = YAt(slots.Where(s => s.Layer == BeamBarLayer.Top).Max(s => s.Position.Y));
            double bottomY = YAt(slots.Where(s => s.Layer == BeamBarLayer.Bottom).Min(s => s.Position.Y));
            DrawLongitudinalBar(canvas, topY, true, length, cover, startEnd, endEnd, XAt, sv, bottomY, 2);
            DrawLongitudinalBar(canvas, bottomY, false, length, cover, startEnd, endEnd, XAt, sv, topY, 2);
            // Side bars are drawn once per level, using only those at positive x, thinner and with
            // the same extensions but no hook tail.
            foreach (BeamBarSlot side in slots.Where(s => s.Layer == BeamBarLayer.Side && s.Position.X > 0))
            {
                var sideStart = new BeamBarEndResult(startEnd.Extension, 0, string.Empty);
                var sideEnd = new BeamBarEndResult(endEnd.Extension, 0, string.Empty);
                DrawLongitudinalBar(canvas, YAt(side.Position.Y), true, length, cover, sideStart, sideEnd, XAt, sv, 0, 1);
            }
        }

        double zoneDimY = beamBottom + overhang + 14;
        // Confined zones are found by exact zone names. The start dimension runs from the start
        // face to the end of its run; the end dimension runs from its run start to the end face
        // and is labelled with length minus that start.
        StirrupRun? confinedStart = runs.FirstOrDefault(r => r.Zone == "Confinada inicial");
        StirrupRun? confinedEnd = runs.FirstOrDefault(r => r.Zone == "Confinada final");
        if (confinedStart != null)
            DrawHorizontalDimension(canvas, x0, XAt(confinedStart.End), zoneDimY, _vm.FormatLengthWithUnit(confinedStart.End), ConfinedStroke);
        if (confinedEnd != null)
            DrawHorizontalDimension(canvas, XAt(confinedEnd.Start), x1, zoneDimY, _vm.FormatLengthWithUnit(length - confinedEnd.Start), ConfinedStroke);
        double lengthDimY = zoneDimY + 24;
        DrawHorizontalDimension(canvas, x0, x1, lengthDimY, "L = " + _vm.FormatLengthWithUnit(length), DimBrush);
        // The anchorage summary is clamped to stay inside the canvas and trimmed with an ellipsis
        // when too wide.
        AddText(canvas, "Anclaje inicial: " + DescribeEnd(startEnd) + "  ·  Anclaje final: " + DescribeEnd(endEnd),
            16, Math.Min(canvasHeight - 18, lengthDimY + 22), ConfinedStroke, 11, FontWeights.SemiBold, maxWidth: canvasWidth - 32);
    }

    private void DrawBeamStirrups(Canvas canvas, List<StirrupRun> runs, Func<double, double> xAt, double beamTop, double beamBottom)
    {
        foreach (StirrupRun run in runs)
        {
            // Confined runs get a filled band, padded by half a spacing on each side (at least 2
            // px), and use the confined stroke.
            double xa = xAt(run.Start);
            double xb = xAt(run.End);
            Brush brush = run.IsConfined ? ConfinedStroke : StirrupStroke;
            if (run.IsConfined)
            {
                double pad = Math.Max(2, (xAt(run.Spacing) - xAt(0)) / 2);
                AddRect(canvas, new Rect(xa - pad, beamTop - 6, Math.Max(2, xb - xa + 2 * pad), beamBottom - beamTop + 12), ConfinedFill, null, 0);
            }
            // Very dense runs draw only every n-th stirrup so lines stay at least 3 px apart.
            double spacingPx = xAt(run.Spacing) - xAt(0);
            // When stirrups fall closer than 3 px, only every n-th is drawn: a 1.2 px spacing
            // gives ceil(2.5) = 3, so every third stirrup. The label always states the full count,
            // with a dash instead of a spacing for a single stirrup.
            int step = run.Count > 1 && spacingPx < 3 ? (int)Math.Ceiling(3 / spacingPx) : 1;
            for (int i = 0; i < run.Count; i += step)
            {
                double x = xAt(run.Start + i * run.Spacing);
                AddLine(canvas, new Point(x, beamTop + 2), new Point(x, beamBottom - 2), brush, 1);
            }
            string spacing = run.Count > 1 ? _vm.FormatLength(run.Spacing) : "—";
            AddText(canvas, $"{run.Count}@{spacing}", (xa + xb) / 2, beamTop - 26, brush, 11,
                run.IsConfined ? FontWeights.SemiBold : FontWeights.Normal, centerX: true);
        }
    }

    private void DrawLongitudinalBar(Canvas canvas, double y, bool isTop, double length, double cover,
        BeamBarEndResult startEnd, BeamBarEndResult endEnd, Func<double, double> xAt, double sv, double yLimit, double thickness)
    {
        // With an extension, the bar starts at -extension inside the support; without one, it
        // stops at the cover from the face. With no extensions and a 40 mm cover, a 6000 mm beam
        // gets a bar from 40 to 5960. The span inside the beam uses the bar fill, and the parts
        // beyond the faces use the confined stroke.
        double start = startEnd.Extension > 0 ? -startEnd.Extension : cover;
        double end = endEnd.Extension > 0 ? length + endEnd.Extension : length - cover;
        double xa = xAt(Math.Max(0, start));
        double xb = xAt(Math.Min(length, end));
        AddLine(canvas, new Point(xa, y), new Point(xb, y), BarFill, thickness);
        double direction = isTop ? 1 : -1;
        if (startEnd.Extension > 0)
        {
            double x = xAt(start);
            AddLine(canvas, new Point(x, y), new Point(xAt(0), y), ConfinedStroke, thickness);
            DrawHookTail(canvas, x, y, direction, startEnd.HookTail * sv, yLimit, thickness);
        }
        if (endEnd.Extension > 0)
        {
            double x = xAt(end);
            AddLine(canvas, new Point(xAt(length), y), new Point(x, y), ConfinedStroke, thickness);
            DrawHookTail(canvas, x, y, direction, endEnd.HookTail * sv, yLimit, thickness);
        }
    }

    private static void DrawHookTail(Canvas canvas, double x, double y, double direction, double tailPx, double yLimit, double thickness)
    {
        // Screen y grows downward, so +1 for top bars turns the tail into the beam and -1 turns
        // bottom tails upward. A positive yLimit stops the tail at the opposite layer; 0 disables
        // that clamp.
        if (tailPx <= 0) return;
        double tipY = y + direction * tailPx;
        if (yLimit > 0)
            tipY = direction > 0 ? Math.Min(tipY, yLimit) : Math.Max(tipY, yLimit);
        AddLine(canvas, new Point(x, y), new Point(x, tipY), ConfinedStroke, thickness);
    }

    private string DescribeEnd(BeamBarEndResult result)
    {
        // The test !(HookTail > 0) also treats a NaN tail as a straight anchorage.
        if (result.Extension <= 0)
            return "ninguno";
        if (!(result.HookTail > 0))
            return _vm.FormatLengthWithUnit(result.Extension) + " recto";
        return _vm.FormatLengthWithUnit(result.Extension) + " + gancho 90° (" + _vm.FormatLengthWithUnit(result.HookTail) + ")";
    }

    private void DrawFaceMark(Canvas canvas, double x, string label, double canvasHeight, bool alignRight)
    {
        // The label starts 4 px right of the dashed face line. For the end face it is measured and
        // moved to sit 4 px left of the line.
        AddLine(canvas, new Point(x, 4), new Point(x, canvasHeight - 4), LevelStroke, 1, dashed: true);
        TextBlock text = AddText(canvas, label, x + 4, 6, TextFill, 12, FontWeights.SemiBold);
        if (alignRight)
        {
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(text, x - 4 - text.DesiredSize.Width);
        }
    }

    private static void DrawHorizontalDimension(Canvas canvas, double xa, double xb, double y, string text, Brush brush)
    {
        // Spans under 1 px are skipped. The text is centred 2 px below the dimension line.
        if (xb - xa < 1) return;
        AddLine(canvas, new Point(xa, y), new Point(xb, y), brush, 1);
        AddLine(canvas, new Point(xa, y - 5), new Point(xa, y + 5), brush, 1);
        AddLine(canvas, new Point(xb, y - 5), new Point(xb, y + 5), brush, 1);
        AddText(canvas, text, (xa + xb) / 2, y + 2, brush, 11, centerX: true);
    }

    // ----- primitives --------------------------------------------------

    private static Brush MakeBrush(byte r, byte g, byte b)
    {
        // Freezing makes the brush immutable, which allows the static instances to be shared by
        // every drawing.
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static void AddRect(Canvas canvas, Rect rect, Brush? fill, Brush? stroke, double thickness, bool dashed = false)
    {
        // Every primitive is added with IsHitTestVisible false, so mouse events reach the canvas
        // itself and all picking is done by the window's own hit tests. Rectangles use a 4/3 dash
        // pattern.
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
            rectangle.StrokeDashArray = new DoubleCollection { 4, 3 };
        Canvas.SetLeft(rectangle, rect.X);
        Canvas.SetTop(rectangle, rect.Y);
        canvas.Children.Add(rectangle);
    }

    private static void AddPolyline(Canvas canvas, IEnumerable<Point> points, Brush stroke, double thickness, bool closed, bool dashed = false)
    {
        // Closed outlines become a Polygon that joins the last point back to the first; open ones
        // become a Polyline. Round joins and caps soften the corners of thick stirrup lines.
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
            shape.StrokeDashArray = new DoubleCollection { 4, 3 };
        canvas.Children.Add(shape);
    }

    private static void AddLine(Canvas canvas, Point a, Point b, Brush stroke, double thickness, bool dashed = false)
    {
        // Lines use a longer 6/4 dash than rectangles and polylines.
        var line = new Line
        {
            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false
        };
        if (dashed)
            line.StrokeDashArray = new DoubleCollection { 6, 4 };
        canvas.Children.Add(line);
    }

    private static void AddEllipse(Canvas canvas, Point center, double diameter, Brush fill)
    {
        // A 1 px white outline keeps touching discs, such as adjacent bars, distinguishable.
        var ellipse = new Ellipse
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
        // With centerX the block is measured first, so x becomes its horizontal centre. The block
        // is returned so callers can measure, rotate or reposition it, as the section and face
        // labels do.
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
            x -= block.DesiredSize.Width / 2;
        }
        Canvas.SetLeft(block, x);
        Canvas.SetTop(block, y);
        canvas.Children.Add(block);
        return block;
    }
}
