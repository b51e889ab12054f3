/*
 * A building label is drawn as a bordered box with a compact form for the side margin and a larger
 * form for the canvas, and it turns pointer input into drag, drop and right-click events for
 * whatever hosts it. The constructor builds a fixed tree: a two-column grid with the thumbnail
 * border in column 0 and, in column 1, an info grid holding the text and four status squares. The
 * layout, status and thumbnail methods later find those parts by walking that tree by type or
 * name, so the children must keep the order and types they were built with. The data properties
 * are plain values, so a caller that changes them must call UpdateStatusBoxes or UpdateThumbnail
 * to show the change. The pointer code shares three flags: a press sets _isDragging, movement past
 * 8 px sets _dragReallyStarted, and a 700 ms timer that fires before that movement turns the press
 * into RightClicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Bygdeinventering_Pro.Models;

namespace Bygdeinventering_Pro.Controls
{
    public partial class BuildingLabel : Border
    {
        // Marginal layout
        private const double MarginLabelWidth = 190;
        /// <summary>
        /// Margin form is 190 x 36 and canvas form is 360 x 120, so a label more than triples in
        /// area when it enters the canvas.
        /// </summary>
        private const double MarginLabelHeight = 36;
        // Canvas layout - wider and taller to show more info
        private const double CanvasLabelWidth = 360;
        private const double CanvasLabelHeight = 120;
        /// <summary>
        /// Column 0 gets this width only in canvas layout, and the thumbnail is decoded 90 px wide,
        /// which fits inside it after the 4 px margin on each side (100 - 8 = 92).
        /// </summary>
        private const double ThumbnailColumnWidth = 100;

        /// <summary>
        /// This point is taken relative to the top level, the same as the positions in
        /// OnPointerMoved, so the label moving during a drag does not skew the measured delta.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// True from a press or StartExternalDrag until release or a long press; every drag event
        /// requires it.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Set once the pointer has moved more than 8 px on either axis; only then is DragMoved
        /// raised.
        /// </summary>
        private bool _dragReallyStarted;
        private bool _isInCanvas;
        /// <summary>
        /// A new timer is made on each press, and it is set to null whenever it is stopped, so the
        /// tick, the move and the release code can all stop it without double work.
        /// </summary>
        private Avalonia.Threading.DispatcherTimer? _longPressTimer;
        /// <summary>
        /// Set when a long press becomes a right click, and cleared on each new press or external
        /// drag.
        /// </summary>
        private bool _longPressFired;

        // Etikettspecifik data
        public string LabelText { get; set; } = "";       // Etikettens namn
        public string? ParentLabelId { get; set; }         // Föräldraetiketten
        public string LabelId { get; set; } = "";          // Unik ID för denna etikett
        public Color GroupColor { get; set; } = Colors.Gray; // Gruppfärg för polylingrupper

        // Kopplade linjer - kan ha flera förgåendepunkter och efterföljande
        public List<Line> ConnectedLines { get; set; } = new();    // Kopplade linjer (flera möjliga)

        /// <summary>
        /// DragStarted is raised only for labels already in the canvas, while DragMoved and
        /// DragDropped are raised in both forms.
        /// </summary>
        public event EventHandler? DragStarted;
        public event EventHandler? DragEnded;
        public event EventHandler<PointerEventArgs>? DragMoved;
        public event EventHandler<PointerReleasedEventArgs>? DragDropped;
        /// <summary>
        /// Raised only through NotifyPositionChanged; the pointer code never raises it.
        /// </summary>
        public event EventHandler? PositionChanged;
        public event EventHandler<BuildingLabel>? HoverLinkRequest; // Hover startades på denna etikett
        public event EventHandler? RightClicked;

        public string By { get; set; } = "";
        public int ByggId { get; set; }
        public string PNamn { get; set; } = "";
        public string Fritext { get; set; } = "";
        public string AttGora { get; set; } = "";
        public bool Klar { get; set; }
        public Color CustomBorderColor { get; set; } = Colors.Gray;
        /// <summary>
        /// Alpha 40 of 255 gives a mid grey at roughly 16% opacity.
        /// </summary>
        public Color CustomBackgroundColor { get; set; } = Color.FromArgb(40, 128, 128, 128);
        public string Fran { get; set; } = "";
        public string Till { get; set; } = "";
        public List<PhotoData> Photos { get; set; } = new();
        public string GpsNorth { get; set; } = "";
        public string GpsEast { get; set; } = "";

        /// <summary>
        /// Bygger etikettens innehåll: tumnagelkolumnen till vänster, texten och
        /// de fyra statusrutorna (Klar, Fritext, Att göra, GPS) till höger.
        /// </summary>
        public BuildingLabel(string text)
        {
            // LabelText and the TextBlock text are set separately here, so a later rename must
            // update both, as the edit dialog's save does.
            LabelText = text;

            // Column 0 starts at width 0, so the thumbnail stays hidden until ApplyCanvasLayout
            // widens it.
            var mainGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("0,*") };
            // UpdateThumbnail finds this border by the name "ThumbnailBorder", so the name must
            // not change.
            mainGrid.Children.Add(new Border { Name = "ThumbnailBorder", ClipToBounds = true, Margin = new Thickness(4) });

            // The text row takes the remaining height and the status row only what its squares
            // need.
            var infoGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Margin = new Thickness(4) };
            Grid.SetColumn(infoGrid, 1);
            infoGrid.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = Brushes.Black,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });

            var statusPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            Grid.SetRow(statusPanel, 1);
            // Order matters: UpdateStatusBoxes reads child 0 as Klar, 1 as Fritext, 2 as Att göra
            // and 3 as GPS. The squares have no fill until UpdateStatusBoxes runs.
            for (int i = 0; i < 4; i++)
            {
                statusPanel.Children.Add(new Border
                {
                    Width = 18,
                    Height = 18,
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1)
                });
            }
            infoGrid.Children.Add(statusPanel);
            mainGrid.Children.Add(infoGrid);
            Child = mainGrid;
        }

        /// <summary>
        /// The constructor sets no size, so this must be assigned once before the label shows at
        /// its intended size. Each assignment reapplies size, margin, border and inner layout, even
        /// when the value has not changed.
        /// </summary>
        public bool IsInCanvas
        {
            get => _isInCanvas;
            set
            {
                _isInCanvas = value;
                if (!_isInCanvas)
                {
                    // Marginalvy - kompakt
                    Width = MarginLabelWidth;
                    Height = MarginLabelHeight;
                    Margin = new Thickness(5, 2, 5, 2);
                    BorderThickness = new Thickness(2);
                    CornerRadius = new CornerRadius(4);
                    ApplyMarginLayout();
                }
                else
                {
                    // Canvas-vy - stor och visningsbar
                    Width = CanvasLabelWidth;
                    Height = CanvasLabelHeight;
                    Margin = new Thickness(0);
                    BorderThickness = new Thickness(3);
                    CornerRadius = new CornerRadius(8);
                    ApplyCanvasLayout();
                }
            }
        }

        /// <summary>
        /// Hides the thumbnail column and the status squares and shrinks the text to 12, searching
        /// only the grids directly under the main grid.
        /// </summary>
        private void ApplyMarginLayout()
        {
            // If the child has been replaced by something other than a Grid, nothing is changed.
            if (Child is not Grid mainGrid) return;

            // Hide thumbnail column
            if (mainGrid.ColumnDefinitions.Count > 0)
                mainGrid.ColumnDefinitions[0].Width = new GridLength(0);

            // Compact text
            foreach (var child in mainGrid.Children)
            {
                if (child is Grid innerGrid)
                {
                    foreach (var element in innerGrid.Children)
                    {
                        if (element is TextBlock textBlock)
                        {
                            textBlock.FontSize = 12;
                            textBlock.Margin = new Thickness(4, 0, 4, 0);
                        }
                        else if (element is StackPanel panel)
                        {
                            panel.IsVisible = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses ApplyMarginLayout: the thumbnail column becomes 100 px wide, the status squares
        /// are shown again and the text grows to 20.
        /// </summary>
        private void ApplyCanvasLayout()
        {
            if (Child is not Grid mainGrid) return;

            // Show thumbnail column
            if (mainGrid.ColumnDefinitions.Count > 0)
                mainGrid.ColumnDefinitions[0].Width = new GridLength(ThumbnailColumnWidth);

            // Show larger text
            foreach (var child in mainGrid.Children)
            {
                if (child is Grid innerGrid)
                {
                    foreach (var element in innerGrid.Children)
                    {
                        if (element is TextBlock textBlock)
                        {
                            textBlock.FontSize = 20;
                            textBlock.Margin = new Thickness(0);
                        }
                        else if (element is StackPanel panel)
                        {
                            panel.IsVisible = true;
                        }
                    }
                }
            }
        }

        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(this);
            // Touch and pen are treated as a left press, since they report no mouse buttons.
            bool isTouch = e.Pointer.Type == PointerType.Touch ||
                           e.Pointer.Type == PointerType.Pen;

            // A right press raises RightClicked and starts no drag.
            if (point.Properties.IsRightButtonPressed)
            {
                RightClicked?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
            else if (point.Properties.IsLeftButtonPressed || isTouch)
            {
                _isDragging = true;
                _dragReallyStarted = false;
                _longPressFired = false;
                _dragStartPoint = e.GetPosition(null);  // Absolutposition
                // Capturing the pointer keeps move and release events coming to this label even
                // after the pointer leaves its bounds.
                e.Pointer.Capture(this);
                e.Handled = true;

                // Till skillnad från DragStarted (som kräver exakt 8+ px rörelse) startar long-press-timeren
                // oavsett om musen rör sig eller inte — korrekt beteende för att skilja klick från drag.
                _longPressTimer?.Stop();
                // The previous timer is stopped first, so at most one long-press timer is live.
                _longPressTimer = new Avalonia.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(700)
                };
                // The tick stops the timer, so it acts only once. If the pointer has stayed within
                // 8 px, it ends the drag state and releases capture, so the later release raises
                // no DragDropped. Example: press, hold 700 ms with 3 px of motion, then release:
                // RightClicked fires and DragDropped does not.
                _longPressTimer.Tick += (_, _) =>
                {
                    _longPressTimer?.Stop();
                    _longPressTimer = null;
                    if (_isDragging && !_dragReallyStarted)
                    {
                        _longPressFired = true;
                        _isDragging = false;
                        e.Pointer.Capture(null);
                        RightClicked?.Invoke(this, EventArgs.Empty);
                    }
                };
                _longPressTimer.Start();
            }
            base.OnPointerPressed(e);
        }

        /// <summary>
        /// Starta drag från extern källa; används när pekaren lämnar panelen och
        /// etiketten följer med och landar i canvasen.
        /// </summary>
        public void StartExternalDrag(PointerEventArgs e)
        {
            // Resets the same drag state as a press and captures the pointer, so this label's
            // OnPointerMoved takes over and measures its 8 px from the handover point. It starts
            // no long-press timer and does not mark the event handled.
            _isDragging = true;
            _dragReallyStarted = false;
            _longPressFired = false;
            _dragStartPoint = e.GetPosition(null);
            e.Pointer.Capture(this);
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            bool isTouch = e.Pointer.Type == PointerType.Touch ||
                           e.Pointer.Type == PointerType.Pen;
            var point = e.GetCurrentPoint(null);
            // A move counts only with the left button held or with touch or pen, so a button-less
            // mouse move after an external drag raises nothing.
            var isDrag = (point.Properties.IsLeftButtonPressed || isTouch) && _isDragging;

            if (isDrag)
            {
                if (!_dragReallyStarted)
                {
                    // Each axis is checked on its own. Example: start (100,100) and now (105,109)
                    // gives |Y| = 9 > 8, so the drag starts; (108,108) does not.
                    var totalDelta = e.GetPosition(null) - _dragStartPoint;
                    if (Math.Abs(totalDelta.X) > 8 || Math.Abs(totalDelta.Y) > 8)
                    {
                        // Stopping the timer here keeps a hold after real movement from becoming a
                        // right click.
                        _longPressTimer?.Stop();
                        _longPressTimer = null;
                        _dragReallyStarted = true;
                        if (_isInCanvas)
                        {
                            DragStarted?.Invoke(this, EventArgs.Empty);
                        }
                    }
                }

                // The move that crosses the threshold also raises DragMoved.
                if (_dragReallyStarted)
                {
                    DragMoved?.Invoke(this, e);
                }
            }
            base.OnPointerMoved(e);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            // The timer is stopped on every release, so a short click never becomes a right click.
            _longPressTimer?.Stop();
            _longPressTimer = null;

            // DragDropped is raised on any release while _isDragging, even when the pointer never
            // moved 8 px, so a plain click also reaches DragDropped handlers.
            if (_isDragging)
            {
                _isDragging = false;
                _dragReallyStarted = false;
                e.Pointer.Capture(null);
                DragDropped?.Invoke(this, e);
            }
            base.OnPointerReleased(e);
        }

        /// <summary>
        /// Updates the group colour and the border brush together; CustomBorderColor is left as it
        /// is.
        /// </summary>
        public void SetGroupColor(Color color)
        {
            GroupColor = color;
            BorderBrush = new SolidColorBrush(color);
        }

        /// <summary>
        /// Uppdatera statusrutorna (Klar / Fritext / Att göra / GPS) utifrån aktuell data.
        /// </summary>
        public void UpdateStatusBoxes()
        {
            // The squares are found by walking the tree; only the first StackPanel with at least
            // four children is updated, after which the method returns.
            if (Child is not Grid mainGrid) return;
            foreach (var child in mainGrid.Children)
            {
                if (child is not Grid infoGrid) continue;
                foreach (var el in infoGrid.Children)
                {
                    if (el is not StackPanel sp || sp.Children.Count < 4) continue;

                    // Klar
                    if (sp.Children[0] is Border klarBox)
                    {
                        klarBox.Background = Klar
                            ? new SolidColorBrush(Colors.LimeGreen)
                            : new SolidColorBrush(Colors.Transparent);
                        ToolTip.SetTip(klarBox, "Klar");
                    }
                    // Fritext
                    if (sp.Children[1] is Border freetextBox)
                    {
                        // Whitespace-only text counts as empty, so it shows no fill and a plain
                        // tooltip.
                        var hasFreetext = !string.IsNullOrWhiteSpace(Fritext);
                        freetextBox.Background = hasFreetext
                            ? new SolidColorBrush(Colors.DodgerBlue)
                            : new SolidColorBrush(Colors.Transparent);
                        ToolTip.SetTip(freetextBox, hasFreetext ? "Fritext:\n" + Fritext : "Fritext");
                    }
                    // Att göra
                    if (sp.Children[2] is Border todoBox)
                    {
                        var hasAttGora = !string.IsNullOrWhiteSpace(AttGora);
                        todoBox.Background = hasAttGora
                            ? new SolidColorBrush(Colors.Red)
                            : new SolidColorBrush(Colors.Transparent);
                        ToolTip.SetTip(todoBox, hasAttGora ? "Att göra:\n" + AttGora : "Att göra");
                    }
                    // GPS
                    if (sp.Children[3] is Border positionBox)
                    {
                        // The GPS square fills only when both coordinates are present; a north
                        // value alone leaves it transparent.
                        var hasGps = !string.IsNullOrWhiteSpace(GpsNorth) && !string.IsNullOrWhiteSpace(GpsEast);
                        positionBox.Background = hasGps
                            ? new SolidColorBrush(Colors.Black)
                            : new SolidColorBrush(Colors.Transparent);
                        ToolTip.SetTip(positionBox, hasGps ? $"GPS: {GpsNorth} N, {GpsEast} E" : "GPS-koordinater");
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Uppdatera tumnageln baserat på aktuell Photos-lista.
        /// </summary>
        public void UpdateThumbnail()
        {
            // Shows only the first photo. The file is read from disk on each call, and the stream
            // is closed by using once decoding is done.
            if (Child is not Grid mainGrid) return;

            Border? thumbnailBorder = null;
            foreach (var child in mainGrid.Children)
            {
                if (child is Border b && b.Name == "ThumbnailBorder")
                {
                    thumbnailBorder = b;
                    break;
                }
            }
            if (thumbnailBorder == null) return;

            if (Photos.Count > 0)
            {
                try
                {
                    using var stream = System.IO.File.OpenRead(Photos[0].ImagePath);
                    thumbnailBorder.Child = new Image
                    {
                        Source = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(stream, 90,
                            Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality),
                        Stretch = Avalonia.Media.Stretch.UniformToFill,
                    };
                }
                catch
                {
                    thumbnailBorder.Child = null;
                }
            }
            else
            {
                thumbnailBorder.Child = null;
            }
        }

        public void NotifyPositionChanged()
        {
            PositionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
