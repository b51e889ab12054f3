/*
 * Code-behind for the main window: it keeps the list of villages and building labels, lets the
 * user create labels from add buttons, drag them between the unplaced panel and a zoomable,
 * pannable canvas, and link two labels by hovering one over the other for a second. The ghost drag
 * from an add button and an ordinary label drag share the same hover fields and the same 50 ms
 * polling timer, which decides when a link is made. Zoom and pan keep one mapping, screen = canvas
 * × zoom + offset, which wheel, mouse drag, pinch and scroll gestures all update. The constructor
 * wires input handlers before loading saved state and applying the theme, and each finished drop
 * saves state again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.GestureRecognizers;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Bygdeinventering_Pro.Controls;
using Bygdeinventering_Pro.Models;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace Bygdeinventering_Pro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starting scale. ZoomAround later clamps every zoom change to the range MinZoom to
        /// MaxZoom.
        /// </summary>
        private double _zoomLevel = 0.35;
        private readonly List<BuildingLabel> _labels = new();
        private readonly Dictionary<string, List<string>> _labelGroups = new();
        private readonly List<Line> _connectionLines = new();
        /// <summary>
        /// Maps each connecting line to its two endpoint labels. The drop and hover code use it to
        /// check whether two labels are already linked in either direction before linking them
        /// again.
        /// </summary>
        private readonly Dictionary<Line, (BuildingLabel From, BuildingLabel To)> _lineConnections = new();
        private readonly Dictionary<BuildingLabel, BuildingLabel> _parentOf = new();
        private readonly Color[] _groupColors = { Colors.Blue, Colors.Green, Colors.Red, Colors.Purple, Colors.Orange, Colors.Brown, Colors.Teal, Colors.Magenta };
        private readonly List<By> _byar = new();
        /// <summary>
        /// The selected village. Adding a building is refused while this is null.
        /// </summary>
        private By? _currentBy;
        private bool _isLoadingState = false;
        private bool _isDarkTheme = false;
        private string? _lastExportFolder;
        private string? _lastImportFolder;
        private bool _isPanning;
        private bool _gridVisible = true;
        private Point _lastMousePosition;
        /// <summary>
        /// Pan offsets are the screen-space translation in the mapping screen = canvas × zoom +
        /// offset, shared by ZoomAround and ScreenToCanvas.
        /// </summary>
        private double _panOffsetX;
        private double _panOffsetY;
        /// <summary>
        /// A null value means the next wheel step picks a new zoom focus. The reset timer clears it
        /// 300 ms after the last wheel step.
        /// </summary>
        private Point? _zoomFocusScreen;
        private Point _zoomFocusCanvas;
        private DispatcherTimer? _zoomResetTimer;
        /// <summary>
        /// Border and background colors for each label type. All three entries are the same, and a
        /// type missing from the table falls back to black and light gray when a label is created.
        /// </summary>
        private readonly Dictionary<string, (Color BorderColor, Color BackgroundColor)> _typeColors
            = new()
            {
                { "Hus", (Colors.Black, Colors.LightGray) },
                { "Torp", (Colors.Black, Colors.LightGray) },
                { "Ägare", (Colors.Black, Colors.LightGray) }
            };
        private int _colorIndex;
        /// <summary>
        /// Label moved through its own drag events, as opposed to the ghost label created from an
        /// add button. It is null when no such drag is running.
        /// </summary>
        private BuildingLabel? _currentlyDraggedLabel;
        private BuildingLabel? _currentHoverTarget;
        /// <summary>
        /// Time the hover over the current target began, or null when there is no target. The hover
        /// tick compares it against one second.
        /// </summary>
        private DateTime? _hoverStartTime;
        /// <summary>
        /// Set once a hover has lasted a second. A ghost release on the same target then confirms
        /// the link, and ClearHover resets it.
        /// </summary>
        private BuildingLabel? _pendingLinkTarget;
        private bool _buttonDragCompleted;
        private bool _mapPanelOpen = false;
        /// <summary>
        /// Height given to root grid row 4 while the map panel is open.
        /// </summary>
        private const double MapPanelHeight = 300;

        /// <summary>
        /// Collects the border colors of labels whose text starts with "Hus " and returns the first
        /// palette color not among them. When every color is taken, it cycles by the number of such
        /// labels modulo the palette length. For example, with eight colors and ten houses, 10 % 8
        /// = 2 picks the third color.
        /// </summary>
        private Color GetNextHusColor()
        {
            var used = _labels
                .Where(l => l.LabelText.StartsWith("Hus ", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.CustomBorderColor)
                .ToHashSet();

            // Leta första färg som inte är i bruk
            var unused = _husColors.FirstOrDefault(c => !used.Contains(c));

            // Om alla är i bruk, välj utifrån antalet hus
            return unused != default ? unused : _husColors[_labels.Count(l => l.LabelText.StartsWith("Hus ", StringComparison.OrdinalIgnoreCase)) % _husColors.Length];
        }
        public MainWindow()
        {
            InitializeComponent();
            // Sets only the initial scale. SetupGridBackground then reapplies the full transform,
            // pan offsets included, through ApplyTransform.
            viewbox.RenderTransform = new MatrixTransform(Matrix.CreateScale(_zoomLevel, _zoomLevel));
            SetupGridBackground();

            mainCanvasBorder.PointerWheelChanged += Canvas_PointerWheelChanged;
            mainCanvasBorder.PointerPressed += Canvas_PointerPressed;
            mainCanvasBorder.PointerReleased += Canvas_PointerReleased;
            mainCanvasBorder.PointerMoved += Canvas_PointerMoved;
            // The recognizers turn touch input into pinch and scroll events. Touch panning depends
            // on the scroll gesture because the mouse pan handler ignores non-mouse pointers.
            mainCanvasBorder.GestureRecognizers.Add(new PinchGestureRecognizer());
            mainCanvasBorder.GestureRecognizers.Add(new ScrollGestureRecognizer
            {
                CanHorizontallyScroll = true,
                CanVerticallyScroll = true
            });
            // Bubble plus Direct lets the handler receive gestures raised on the border itself as
            // well as those bubbling up from its children.
            mainCanvasBorder.AddHandler(
                InputElement.ScrollGestureEvent,
                OnScrollGesture,
                RoutingStrategies.Bubble | RoutingStrategies.Direct);
            mainCanvasBorder.AddHandler(
                InputElement.ScrollGestureEndedEvent,
                OnScrollGestureEnded,
                RoutingStrategies.Bubble | RoutingStrategies.Direct);
            mainCanvasBorder.AddHandler(
                InputElement.PinchEvent,
                OnPinch,
                RoutingStrategies.Bubble | RoutingStrategies.Direct);
            mainCanvasBorder.AddHandler(
                InputElement.PinchEndedEvent,
                OnPinchEnded,
                RoutingStrategies.Bubble | RoutingStrategies.Direct);
            KeyDown += Window_KeyDown;

            // State is loaded after the handlers are attached. When no village was loaded, the
            // combo box is refreshed explicitly so it is not left stale.
            LoadApplicationState();
            if (_byar.Count == 0) UpdateByComboBox();

            // Runs after loading so that a saved dark-theme choice in _isDarkTheme takes effect.
            ApplyTheme(_isDarkTheme);
        }

        // ────────────────────────────────────────────────────────────────────
        // Map panel open / close
        // ────────────────────────────────────────────────────────────────────
        private void SetMapPanelOpen(bool open)
        {
            // Row 4 of the root grid holds the map. A height of 0 collapses it, and hiding the
            // host as well keeps it from rendering.
            _mapPanelOpen = open;
            ((Grid)this.Content).RowDefinitions[4].Height =
                open ? new GridLength(MapPanelHeight) : new GridLength(0);
            mapPanelHost.IsVisible = open;
            txtMapToggle.Text = open
                ? "▼  Dölj karta  ▼"
                : "▲  Visa karta (Lantmäteriet)  ▲";
        }

        private void MapToggleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            SetMapPanelOpen(!_mapPanelOpen);
        }

        // ────────────────────────────────────────────────────────────────────
        // Karta (Lantmäteriet)
        // Öppnar panelen och navigerar till angiven adress.
        // ────────────────────────────────────────────────────────────────────
        public void NavigateMap(string url)
        {
            // Opens the panel first so a navigation is never made into a collapsed panel.
            if (!_mapPanelOpen) SetMapPanelOpen(true);
            mapPanelHost.Navigate(url);
        }

        private void Window_KeyDown(object? sender, KeyEventArgs e)
        {
            // Marking the key handled keeps it from further processing. The Control check is an
            // exact equality, so Ctrl+Shift+P does not print.
            if (e.Key == Key.F1)
            {
                e.Handled = true;
                MenuItem_Functions_Click(sender, e);
            }
            else if (e.Key == Key.P && e.KeyModifiers == KeyModifiers.Control)
            {
                e.Handled = true;
                PrintCanvasAsync();
            }
        }

        // ==================== ADD BUILDING BUTTONS ====================
        private void AddBtn_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button starts a new building.
            if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) return;
            if (sender is not Border btn) return;

            // The type comes from the button text with its prefix removed, then gets a capital
            // first letter and lowercase rest, so "Lägg till hus" becomes "Hus".
            string rawType = (btn.Child as TextBlock)?.Text?.Replace("Lägg till ", "") ?? "";
            if (string.IsNullOrWhiteSpace(rawType)) return;
            // Normalisera till versal+gemener
            string type = char.ToUpper(rawType[0])
                                              + rawType.Substring(1).ToLower();

            // Varna om ingen by är vald
            if (_currentBy == null)
            {
                ShowMessageAsync("Välj eller skapa en by först.", "Ingen by vald");
                return;
            }

            // ── AUTO-NUMMER ─────────────────────────────────────────────────
            string text = $"{type} {GetNextNumber(type)}";
            // GetNextNumber picks the lowest free number, so with "Hus 1" and "Hus 2" present this
            // yields "Hus 3".
            var newLabel = new BuildingLabel(text) { IsInCanvas = true };

            // ── FORTLÖPANDE HUSFÄRG ─────────────────────────────────────────
            Color border = type == "Hus"
                ? GetNextHusColor()
                : _typeColors.TryGetValue(type, out var oldColors) ? oldColors.BorderColor : Colors.Black;

            // Houses get a palette border color, other types their table border color or black,
            // and every type gets its table background or light gray.
            Color background = _typeColors.TryGetValue(type, out var colors)
                ? colors.BackgroundColor : Colors.LightGray;

            // The custom colors are stored on the label because the hover code and ClearHover
            // rebuild its background from CustomBackgroundColor after a highlight.
            newLabel.CustomBorderColor = border;
            newLabel.CustomBackgroundColor = background;
            newLabel.BorderBrush = new SolidColorBrush(border);
            newLabel.Background = new SolidColorBrush(background);
            newLabel.UpdateStatusBoxes();

            // Events are subscribed and the label joins _labels before it is shown, so numbering
            // and house colors for the next label already count it.
            SubscribeLabelEvents(newLabel);
            _labels.Add(newLabel);
            mainCanvas.Children.Add(newLabel);

            // ── GHOST-DRAG ──────────────────────────────────────────────────
            var pos = e.GetPosition(mainCanvas);
            // Centers the new label on the pointer, clamped inside the canvas.
            PlaceLabel(newLabel,
                pos.X - newLabel.Width / 2,
                pos.Y - newLabel.Height / 2);

            // From here the window's OnPointerMoved and OnPointerReleased overrides move and drop
            // the label. Capturing the pointer on the window keeps moves arriving even outside the
            // canvas.
            _ghostLabel = newLabel;
            _ghostDragStartPoint = e.GetPosition(null);
            _ghostDragMoved = false;

            e.Pointer.Capture(this);
            e.Handled = true;

            // Starts hover polling so a ghost label can be linked while it is still held.
            StartGhostHoverTimer();
        }

        // ── Ghost-label drag and drop ────────────────────────────────────────
        private BuildingLabel? _ghostLabel = null;
        private Point _ghostDragStartPoint;
        private bool _ghostDragMoved;
        private DispatcherTimer? _ghostHoverTimer;
        /// <summary>
        /// Pinch baseline: the zoom and focus point captured at the first pinch event of a gesture.
        /// </summary>
        private double _pinchStartZoom;
        private Point _pinchFocusScreen;
        private Point _pinchFocusCanvas;
        private bool _pinchActive;

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            // While a ghost drag runs, pointer moves are consumed here and never reach the base
            // handler.
            if (_ghostLabel != null)
            {
                Point screenPos = e.GetPosition(null);
                // A move counts only beyond 4 px in window coordinates. An offset of (3, 5) sets
                // the flag because 5 > 4, and once set it stays set for the rest of this ghost
                // drag.
                if (!_ghostDragMoved)
                {
                    var maybeMoved = screenPos - _ghostDragStartPoint;
                    if (System.Math.Abs(maybeMoved.X) > 4 || System.Math.Abs(maybeMoved.Y) > 4)
                        _ghostDragMoved = true;
                }

                Point canvasPos = e.GetPosition(mainCanvas);
                // No clamping while dragging. The final position is clamped on release.
                PlaceLabelDuringDrag(_ghostLabel,
                    canvasPos.X - _ghostLabel.Bounds.Width / 2,
                    canvasPos.Y - _ghostLabel.Bounds.Height / 2);
                return;
            }
            base.OnPointerMoved(e);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            if (_ghostLabel != null)
            {
                // The field is cleared first so later pointer events are no longer treated as part
                // of the ghost drag.
                var label = _ghostLabel;
                _ghostLabel = null;

                // Read before ClearHover resets the pending target.
                var pendingTarget = _pendingLinkTarget;
                StopGhostHoverTimer();

                bool dropped = IsPointOnCanvas(e);
                Point canvasPos = e.GetPosition(mainCanvas);

                // Releases the capture taken in AddBtn_PointerPressed.
                e.Pointer.Capture(null);

                // Om vi hovrade över ett torp/hus som väntar på länkning,
                // bekräfta länkningen direkt.
                if (pendingTarget != null &&
                    !ReferenceEquals(pendingTarget, label) &&
                    dropped)
                {
                    PlaceLabel(label,
                        canvasPos.X - label.Width / 2,
                        canvasPos.Y - label.Height / 2);

                    foreach (var ln in label.ConnectedLines) UpdateLinePosition(ln);

                    // The hover tick has normally already posted a LinkLabels call for this pair,
                    // so checking both directions here avoids creating a second line.
                    bool isLinked = label.ConnectedLines.Any(ln =>
                        _lineConnections.TryGetValue(ln, out var p) &&
                        (ReferenceEquals(p.From, label) && ReferenceEquals(p.To, pendingTarget) ||
                         ReferenceEquals(p.From, pendingTarget) && ReferenceEquals(p.To, label)));

                    if (!isLinked)
                    {
                        LinkLabels(label, pendingTarget);
                        AnimateLinkConfirmation(label);
                        AnimateLinkConfirmation(pendingTarget);
                    }

                    ClearHover();
                    SaveApplicationState();
                    return;
                }
                // Om släppt utanför karta → kan alltid läggas tillbaka i panelen
                if (!_ghostDragMoved ||
                    !dropped)
                {
                    // A plain click without moving also ends here, so clicking an add button
                    // creates the building in the unplaced panel.
                    mainCanvas.Children.Remove(label);
                    label.IsInCanvas = false;
                    unplacedPanel.Children.Add(label);
                    ClearHover();
                    SaveApplicationState();
                    return;
                }

                // Säkerställ placering och uppdatera linjer
                PlaceLabel(label,
                    canvasPos.X - label.Width / 2,
                    canvasPos.Y - label.Height / 2);

                // Lines are redrawn after the clamped placement, which may differ from the last
                // drag position.
                foreach (var line in label.ConnectedLines)
                    UpdateLinePosition(line);

                ClearHover();

                // State is saved after every ghost drop, whichever branch runs.
                SaveApplicationState();
                return;
            }
            base.OnPointerReleased(e);
        }

        private void StartGhostHoverTimer()
        {
            // Any earlier timer is stopped first, so only one polling timer is ever ticking. It
            // ticks every 50 ms.
            _ghostHoverTimer?.Stop();
            _ghostHoverTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _ghostHoverTimer.Tick += GhostHoverTimer_Tick;
            _ghostHoverTimer.Start();
        }

        private void StopGhostHoverTimer()
        {
            _ghostHoverTimer?.Stop();
            _ghostHoverTimer = null;
        }

        /// <summary>
        /// Serves both ghost drags and ordinary label drags. It stops itself once neither label is
        /// active.
        /// </summary>
        private void GhostHoverTimer_Tick(object? sender, EventArgs e)
        {
            var dragging = _ghostLabel ?? _currentlyDraggedLabel;
            if (dragging == null) { StopGhostHoverTimer(); return; }

            double left = Canvas.GetLeft(dragging);
            double top = Canvas.GetTop(dragging);
            double cx = left + dragging.Width / 2;
            double cy = top + dragging.Height / 2;
            // Canvas.GetLeft and GetTop return NaN for a label that has no canvas position yet.
            if (double.IsNaN(cx) || double.IsNaN(cy)) return;

            BuildingLabel? target = null;
            // Hit-tests the dragged label's center against each other placed label's rectangle.
            // The first match in child order wins.
            foreach (Control ctrl in mainCanvas.Children)
            {
                if (ctrl is not BuildingLabel candidate ||
                    ReferenceEquals(candidate, dragging) ||
                    !candidate.IsInCanvas) continue;

                double l = Canvas.GetLeft(candidate);
                double t = Canvas.GetTop(candidate);
                double w = candidate.Width;
                double h = candidate.Height;
                if (double.IsNaN(l) || double.IsNaN(t) || double.IsNaN(w) || double.IsNaN(h)) continue;

                if (cx >= l && cx <= l + w && cy >= t && cy <= t + h)
                {
                    target = candidate;
                    break;
                }
            }

            // When the target changes, both backgrounds are restored, the hover clock restarts,
            // any pending link is dropped and the new target gets a translucent highlight.
            if (!ReferenceEquals(target, _currentHoverTarget))
            {
                if (_currentHoverTarget != null)
                    _currentHoverTarget.Background = new SolidColorBrush(_currentHoverTarget.CustomBackgroundColor);
                dragging.Background = new SolidColorBrush(dragging.CustomBackgroundColor);

                _currentHoverTarget = target;
                _hoverStartTime = target != null ? DateTime.Now : null;
                _pendingLinkTarget = null;

                if (target != null)
                    target.Background = new SolidColorBrush(Color.FromArgb(100, 135, 206, 250));
            }
            else if (target != null && _hoverStartTime.HasValue && _pendingLinkTarget == null)
            {
                // After at least one second on the same target, for example at the tick at 1.05 s,
                // the target becomes pending and the dragged label turns green. A non-null pending
                // target keeps this branch from running again.
                if ((DateTime.Now - _hoverStartTime.Value).TotalSeconds >= 1.0)
                {
                    _pendingLinkTarget = target;
                    dragging.Background = new SolidColorBrush(Color.FromArgb(220, 50, 205, 50));

                    // Posted so the linking runs after the current tick finishes.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (dragging == null || target == null) return;

                        bool alreadyLinked = dragging.ConnectedLines.Any(ln =>
                            _lineConnections.TryGetValue(ln, out var pair) &&
                            (ReferenceEquals(pair.From, dragging) && ReferenceEquals(pair.To, target) ||
                             ReferenceEquals(pair.From, target) && ReferenceEquals(pair.To, dragging)));

                        if (!alreadyLinked)
                        {
                            LinkLabels(dragging, target);
                            AnimateLinkConfirmation(dragging);
                            AnimateLinkConfirmation(target);
                        }

                        // A follow-up timer redraws the lines every 30 ms until the label has
                        // stayed within 0.5 px for five ticks in a row, about 150 ms of stillness,
                        // and then stops.
                        var captured = dragging;
                        var lastPos = new Point(Canvas.GetLeft(captured), Canvas.GetTop(captured));
                        var updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                        int stableCount = 0;

                        updateTimer.Tick += (_, _) =>
                        {
                            foreach (var ln in captured.ConnectedLines) UpdateLinePosition(ln);

                            var curr = new Point(Canvas.GetLeft(captured), Canvas.GetTop(captured));
                            if (System.Math.Abs(curr.X - lastPos.X) < 0.5 &&
                                System.Math.Abs(curr.Y - lastPos.Y) < 0.5)
                                stableCount++;
                            else
                                stableCount = 0;

                            lastPos = curr;
                            if (stableCount >= 5) updateTimer.Stop();
                        };
                        updateTimer.Start();
                    });
                }
            }
        }

        // ==================== ETIKETTER PÅ CANVAS ====================
        private const double MinZoom = 0.05;
        private const double MaxZoom = 4.0;

        // Nästa lediga nummer bland etiketterna "{type} N"
        private int GetNextNumber(string type)
        {
            // Returns the smallest positive number not used by an exact "{type} N" text, so gaps
            // are filled: with "Torp 1" and "Torp 3" present it returns 2.
            int number = 1;
            while (_labels.Any(l => l.LabelText == $"{type} {number}"))
                number++;
            return number;
        }

        /// <summary>
        /// Used both for new labels and for labels rebuilt from saved state, so every label reports
        /// drags and right clicks to this window.
        /// </summary>
        private void SubscribeLabelEvents(BuildingLabel label)
        {
            label.RightClicked += Label_RightClicked;
            label.DragStarted += Label_DragStarted;
            label.DragMoved += Label_DragMoved;
            label.DragDropped += Label_DragDropped;
        }

        private void Label_DragStarted(object? sender, EventArgs e)
        {
            if (sender is not BuildingLabel label) return;
            // Marks the label as dragged and starts hover polling for the link behavior.
            _currentlyDraggedLabel = label;
            StartGhostHoverTimer();
        }

        private void Label_DragMoved(object? sender, PointerEventArgs e)
        {
            if (sender is not BuildingLabel label) return;
            // A label dragged from the panel moves into the canvas only once the pointer reaches
            // the canvas. After that, the drag continues on the canvas and is tracked like any
            // other.
            if (!label.IsInCanvas)
            {
                // Från panelen: etiketten flyttar in i canvasen när pekaren når den
                if (!IsPointOnCanvas(e)) return;
                unplacedPanel.Children.Remove(label);
                label.IsInCanvas = true;
                mainCanvas.Children.Add(label);
                label.StartExternalDrag(e);
                Label_DragStarted(label, e);
            }
            Point canvasPos = e.GetPosition(mainCanvas);
            PlaceLabelDuringDrag(label,
                canvasPos.X - label.Width / 2,
                canvasPos.Y - label.Height / 2);
        }

        private void Label_DragDropped(object? sender, PointerReleasedEventArgs e)
        {
            // Ett klick utan drag flyttar ingenting
            if (sender is not BuildingLabel label || !ReferenceEquals(label, _currentlyDraggedLabel)) return;
            // Polling stops before the drop is handled, so no link can start after the release.
            StopGhostHoverTimer();

            // A drop on the visible canvas places the label there. A drop elsewhere returns it to
            // the unplaced panel.
            if (IsPointOnCanvas(e))
            {
                Point canvasPos = e.GetPosition(mainCanvas);
                PlaceLabel(label,
                    canvasPos.X - label.Width / 2,
                    canvasPos.Y - label.Height / 2);
            }
            else
            {
                mainCanvas.Children.Remove(label);
                label.IsInCanvas = false;
                unplacedPanel.Children.Add(label);
                foreach (var line in label.ConnectedLines)
                    UpdateLinePosition(line);
            }
            ClearHover();
            // Cleared after ClearHover so that ClearHover can still restore this label's
            // background.
            _currentlyDraggedLabel = null;
            SaveApplicationState();
        }

        // Slutlig placering, inom mainCanvas
        private void PlaceLabel(BuildingLabel label, double x, double y)
        {
            // Clamps the position to [0, canvas size − label size]. Math.Max keeps the upper bound
            // at least 0, because Math.Clamp throws when min > max. With a canvas width of 2000, a
            // label width of 120 and x = 1950, the result is x = 1880.
            PlaceLabelDuringDrag(label,
                Math.Clamp(x, 0, Math.Max(0, mainCanvas.Width - label.Width)),
                Math.Clamp(y, 0, Math.Max(0, mainCanvas.Height - label.Height)));
        }

        /// <summary>
        /// Sets the position without clamping and keeps every attached line following the label.
        /// </summary>
        private void PlaceLabelDuringDrag(BuildingLabel label, double x, double y)
        {
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, y);
            foreach (var line in label.ConnectedLines)
                UpdateLinePosition(line);
        }

        private bool IsPointOnCanvas(PointerEventArgs e)
        {
            // Tests the pointer against the border's own bounds in its own coordinates, so the
            // check covers the visible viewport rather than the full canvas extent.
            return new Rect(mainCanvasBorder.Bounds.Size).Contains(e.GetPosition(mainCanvasBorder));
        }

        private void ClearHover()
        {
            if (_currentHoverTarget != null)
                _currentHoverTarget.Background = new SolidColorBrush(_currentHoverTarget.CustomBackgroundColor);
            if (_currentlyDraggedLabel != null)
                _currentlyDraggedLabel.Background = new SolidColorBrush(_currentlyDraggedLabel.CustomBackgroundColor);
            _currentHoverTarget = null;
            _hoverStartTime = null;
            _pendingLinkTarget = null;
        }

        // ==================== ZOOM OCH PANORERING ====================
        private void SetupGridBackground()
        {
            // Applies the saved grid setting and the current zoom and pan.
            viewportGrid.GridVisible = _gridVisible;
            ApplyTransform();
        }

        // Zoomar så att canvaspunkten ligger kvar under skärmpunkten
        private void ZoomAround(double zoom, Point screen, Point canvas)
        {
            // Clamping comes first so the offset uses the zoom actually applied. With canvas point
            // (100, 50), screen point (400, 300) and zoom 2, the offset is (200, 200), and 100 × 2
            // + 200 = 400 puts the point back under the screen point.
            _zoomLevel = Math.Clamp(zoom, MinZoom, MaxZoom);
            _panOffsetX = screen.X - canvas.X * _zoomLevel;
            _panOffsetY = screen.Y - canvas.Y * _zoomLevel;
            ApplyTransform();
        }

        private Point ScreenToCanvas(Point screen)
        {
            // Inverse of the mapping set in ZoomAround.
            return new Point((screen.X - _panOffsetX) / _zoomLevel, (screen.Y - _panOffsetY) / _zoomLevel);
        }

        private void Canvas_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            // Samma fokuspunkt under en hel serie hjulsteg
            if (_zoomFocusScreen == null)
            {
                // The focus is captured only at the first step of a wheel series, so rounding
                // cannot make the zoom drift during the series.
                _zoomFocusScreen = e.GetPosition(mainCanvasBorder);
                _zoomFocusCanvas = ScreenToCanvas(_zoomFocusScreen.Value);
            }
            // Each notch multiplies the zoom by 1.1^delta. One step up from 0.35 gives 0.385, and
            // a negative delta divides instead.
            ZoomAround(_zoomLevel * Math.Pow(1.1, e.Delta.Y), _zoomFocusScreen.Value, _zoomFocusCanvas);

            // The timer is created once and restarted on every step. It fires 300 ms after the
            // last step, clears the focus and stops itself.
            _zoomResetTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Normal, (_, _) =>
            {
                _zoomResetTimer?.Stop();
                _zoomFocusScreen = null;
            });
            _zoomResetTimer.Stop();
            _zoomResetTimer.Start();
            e.Handled = true;
        }

        private void Canvas_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Pekskärm panorerar med scroll-gesten
            if (e.Pointer.Type != PointerType.Mouse) return;
            // Mouse panning holds the pointer capture until release, so a pan continues even when
            // the pointer leaves the border.
            _isPanning = true;
            _lastMousePosition = e.GetPosition(mainCanvasBorder);
            e.Pointer.Capture(mainCanvasBorder);
            e.Handled = true;
        }

        private void Canvas_PointerMoved(object? sender, PointerEventArgs e)
        {
            if (!_isPanning) return;
            Point pos = e.GetPosition(mainCanvasBorder);
            // Panning is incremental: each move adds the pointer delta since the last move to the
            // offsets.
            _panOffsetX += pos.X - _lastMousePosition.X;
            _panOffsetY += pos.Y - _lastMousePosition.Y;
            _lastMousePosition = pos;
            ApplyTransform();
        }

        private void Canvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (!_isPanning) return;
            _isPanning = false;
            e.Pointer.Capture(null);
        }

        private void OnScrollGesture(object? sender, ScrollGestureEventArgs e)
        {
            // Subtracting the delta makes the content follow the finger.
            _panOffsetX -= e.Delta.X;
            _panOffsetY -= e.Delta.Y;
            ApplyTransform();
            e.Handled = true;
        }

        private void OnScrollGestureEnded(object? sender, ScrollGestureEndedEventArgs e)
        {
            // The end of a scroll gesture also resets the pinch flag, so the next pinch takes a
            // fresh baseline.
            _pinchActive = false;
            e.Handled = true;
        }

        private void OnPinch(object? sender, PinchEventArgs e)
        {
            // The baseline is captured once per pinch because e.Scale is treated as relative to
            // the pinch start. A start of 0.5 with a scale of 1.5 gives 0.75.
            if (!_pinchActive)
            {
                _pinchActive = true;
                _pinchStartZoom = _zoomLevel;
                _pinchFocusScreen = e.ScaleOrigin;
                _pinchFocusCanvas = ScreenToCanvas(_pinchFocusScreen);
            }
            ZoomAround(_pinchStartZoom * e.Scale, _pinchFocusScreen, _pinchFocusCanvas);
            e.Handled = true;
        }

        private void OnPinchEnded(object? sender, PinchEndedEventArgs e)
        {
            _pinchActive = false;
            e.Handled = true;
        }

        // ==================== MENYER ====================
        private void MenuItem_ToggleGrid_Click(object? sender, RoutedEventArgs e)
        {
            // The menu header always describes the opposite action to the current grid state.
            _gridVisible = !_gridVisible;
            viewportGrid.GridVisible = _gridVisible;
            menuToggleGrid.Header = _gridVisible ? "_Släck rutnät" : "_Tänd rutnät";
        }

        private void ApplyTheme(bool dark)
        {
            _isDarkTheme = dark;
            // Sets the whole application's theme variant, not only this window's.
            Application.Current!.RequestedThemeVariant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
            // I mörkt tema tar verktygsfältet och panelen temats bakgrund
            toolbarBorder.Background = dark ? null : SolidColorBrush.Parse("#F0F0F0");
            unplacedBorder.Background = dark ? null : SolidColorBrush.Parse("#FAFAFA");
        }

        private void MenuItem_ThemeLight_Click(object? sender, RoutedEventArgs e)
        {
            ApplyTheme(false);
            SaveApplicationState();
        }

        private void MenuItem_ThemeDark_Click(object? sender, RoutedEventArgs e)
        {
            ApplyTheme(true);
            SaveApplicationState();
        }

        private void MenuItem_Print_Click(object? sender, RoutedEventArgs e)
        {
            // Started without awaiting, so the menu click returns at once.
            _ = PrintCanvasAsync();
        }

        private void MenuItem_Exit_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MenuItem_Functions_Click(object? sender, RoutedEventArgs e)
        {
            // Help list, also opened by F1 through Window_KeyDown.
            _ = ShowMessageAsync(
                "Byar\n" +
                "• Ny by – skapar en by. Listan bredvid väljer vilken by som visas.\n" +
                "• Ta bort by – tar bort den valda byn med dess byggnader.\n\n" +
                "Byggnader\n" +
                "• Klick på Lägg till hus/torp/ägare – byggnaden hamnar bland oplacerade byggnader.\n" +
                "• Dra från knappen till kartan – byggnaden placeras där den släpps.\n" +
                "• Dra en byggnad – flyttar den. Släppt utanför kartan hamnar den bland oplacerade.\n" +
                "• Håll en byggnad över en annan i en sekund – de länkas.\n" +
                "• Högerklick eller långt tryck – Redigera..., Länka med..., Koppla bort från..., Radera.\n\n" +
                "Kartan\n" +
                "• Mushjul eller nypning – zoomar kring pekaren.\n" +
                "• Dra i tom yta, eller två fingrar – panorerar.\n" +
                "• Fältet under kartan – visar och döljer Lantmäteriets karta.\n\n" +
                "Tangenter\n" +
                "• F1 – den här listan.\n" +
                "• Ctrl+P – skriv ut kartan.",
                "Funktioner");
        }

        private void MenuItem_Manual_Click(object? sender, RoutedEventArgs e)
        {
            _ = ShowMessageAsync(
                "1. Skapa en by med Ny by och ge den ett namn.\n" +
                "2. Lägg till byggnader med Lägg till hus, torp eller ägare.\n" +
                "3. Dra byggnaderna till sin plats på kartan.\n" +
                "4. Länka byggnader som hör ihop: håll den ena över den andra i en sekund, eller välj Länka med... i menyn.\n" +
                "5. Högerklicka och välj Redigera... för uppgifter, färger, foton och GPS (SWEREF 99 TM).\n" +
                "6. Visa på karta öppnar Lantmäteriets karta vid koordinaterna.\n" +
                "7. Skriv ut kartan med Arkiv > Skriv ut karta..., ett kort med Skriv ut i Redigera.\n" +
                "8. Spara en kopia med Verktyg > Exportera data... och läs in den med Importera data....\n\n" +
                "Allt sparas automatiskt.",
                "Manual");
        }

        private void MenuItem_About_Click(object? sender, RoutedEventArgs e)
        {
            // ToString(3) gives major.minor.build. When the assembly has no version, the text
            // after "Version" is empty.
            var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
            _ = ShowMessageAsync(
                $"Bygdeinventering Pro\nVersion {version}\n\n" +
                "Inventering av bygdens byggnader: byar, hus, torp och ägare.",
                "Om Bygdeinventering Pro");
        }
    }
}
