/*
 * Builds a non-modal edit dialog for one building or owner label and hands its controls to an
 * EditLabelContext, whose handlers do the colour picking, photo, map, print, save and cancel work.
 * EditLabelAsync creates a TaskCompletionSource, gives it to the context and awaits it, so the
 * caller resumes only once the context completes that task. The rest of the file links labels into
 * coloured groups, draws connection lines clipped to each label's edge, flashes a label to confirm
 * a link, and pushes zoom and pan into the view transform.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Bygdeinventering_Pro.Controls;
using Bygdeinventering_Pro.Models;
using Microsoft.Web.WebView2.Core;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Bygdeinventering_Pro
{
    public partial class MainWindow:Window
    {
        private async Task EditLabelAsync(BuildingLabel label)
        {
            // Owner mode is chosen only by the label text starting with "Ägare", compared
            // case-insensitively. It decides both the dialog title and which field set is built
            // below.
            bool isOwner = label.LabelText.StartsWith("Ägare", StringComparison.OrdinalIgnoreCase);

            var dialog = CreateDialog(isOwner ? "Redigera ägare" : "Redigera byggnad", 700, 500, true);
            var root = new Grid { Margin = new Avalonia.Thickness(16) };
            // Row 0 takes all the spare height for photos and form. Row 1 sizes to the bottom
            // button bar placed further down.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Dialogen delas i två kolumner (foton | formulär) på en rad
            var mainGrid = new Grid();
            // A fixed 280 px photo column and a 10 px gap sit beside a star column, so only the
            // form widens when the dialog is resized.
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(mainGrid, 0);
            root.Children.Add(mainGrid);

            // Fotokolumnen
            var photosGrid = new Grid();
            photosGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            photosGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var photosScroll = new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
            var photoStack = new StackPanel { Spacing = 10 };
            photosScroll.Content = photoStack;
            Grid.SetRow(photosScroll, 0);
            photosGrid.Children.Add(photosScroll);
            Grid.SetColumn(photosGrid, 0);
            mainGrid.Children.Add(photosGrid);

            // The context holds every control and flag that the click handlers need. The two local
            // functions are thin wrappers over its methods.
            var ctx = new EditLabelContext { window = this, label = label, dialog = dialog, photoStack = photoStack, isOwner = isOwner };
            void RefreshPhotoGallery() => ctx.RefreshPhotos();
            TextBox AddField(string labelText, string value, int height, bool multi = false) => ctx.AddFieldRow(labelText, value, height, multi);

            // The gallery is filled from the label before any form fields exist.
            RefreshPhotoGallery();

            // Fälten (formuläret) i den bredare kolumnen
            var formGrid = new Grid();
            formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(formGrid, 2);
            mainGrid.Children.Add(formGrid);
            // The form grid is given to the context before the first AddField call, which goes
            // through ctx.AddFieldRow.
            ctx.formGrid = formGrid;

            // This ref local aliases ctx.row, so increments made here and any made inside the
            // context share one counter. Rows laid out by hand below therefore stay in step with
            // AddField rows.
            ref int row = ref ctx.row;
            var nameTb = AddField("Namn:", label.LabelText, 0);
            // The colour row is built by hand rather than through AddField, so its row definition
            // is added here.
            formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Färgerna
            var colorsLabel = new TextBlock
            {
                Text = "Färger:",
                FontWeight = Avalonia.Media.FontWeight.Bold,
                FontSize = 14,
                Margin = new Avalonia.Thickness(0, 5, 10, 5),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetRow(colorsLabel, row);
            Grid.SetColumn(colorsLabel, 0);
            formGrid.Children.Add(colorsLabel);

            var colorPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Margin = new Avalonia.Thickness(0, 5, 0, 5),
                Spacing = 5
            };

            var borderColorBtn = new Button
            {
                Content = "Ram",
                Width = 90, Height = 30,
                FontSize = 12,
                Background = new SolidColorBrush(label.CustomBorderColor)
            };
            var bgColorBtn = new Button
            {
                Content = "Bakgrund",
                Width = 90, Height = 30,
                FontSize = 12,
                Background = new SolidColorBrush(label.CustomBackgroundColor)
            };

            borderColorBtn.Click += ctx.OnBorderColorClick;
            bgColorBtn.Click += ctx.OnBackgroundColorClick;

            colorPanel.Children.Add(borderColorBtn);
            colorPanel.Children.Add(bgColorBtn);
            Grid.SetRow(colorPanel, row);
            Grid.SetColumn(colorPanel, 1);
            formGrid.Children.Add(colorPanel);
            // Moves the shared counter past the colour row so the next field lands below it.
            row++;

            // Fields that do not belong to the current mode stay null and are passed to the
            // context as null. Owner mode has no By, ByggId or GPS boxes, and building mode has no
            // Från or Till boxes.
            TextBox byTb = null, byggIdTb = null, franTb = null, tillTb = null, gpsNorthTb = null, gpsEastTb = null;
            if (isOwner)
            {
                franTb = AddField("Från:", label.Fran, 0);
                tillTb = AddField("Till:", label.Till, 0);
            }
            else
            {
                byTb = AddField("By:", label.By, 0);
                // A ByggId of zero or less is shown as an empty box rather than "0".
                byggIdTb = AddField("ByggId:", label.ByggId > 0 ? label.ByggId.ToString() : "", 0);
                formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var northLbl = new TextBlock
                {
                    Text = "North:", FontWeight = Avalonia.Media.FontWeight.Bold,
                    FontSize = 14, Margin = new Avalonia.Thickness(0, 5, 10, 5),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                // The first column is a fixed 130 px so the North box has the same width as the
                // East box in the next row.
                var northRow = new Grid { Margin = new Avalonia.Thickness(0, 5, 0, 5) };
                northRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                northRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                gpsNorthTb = new TextBox { Text = label.GpsNorth, Padding = new Avalonia.Thickness(5) };
                gpsEastTb = new TextBox { Text = label.GpsEast, Padding = new Avalonia.Thickness(5) };
                // add hints for coordinate ranges
                gpsNorthTb.PlaceholderText = "6105000 – 7794100";
                gpsEastTb.PlaceholderText = "213000 – 921200";
                Grid.SetColumn(gpsNorthTb, 0);
                northRow.Children.Add(gpsNorthTb);
                Grid.SetRow(northLbl, row); Grid.SetColumn(northLbl, 0);
                formGrid.Children.Add(northLbl);
                Grid.SetRow(northRow, row); Grid.SetColumn(northRow, 1);
                formGrid.Children.Add(northRow);
                row++;

                formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var eastLbl = new TextBlock
                {
                    Text = "East:", FontWeight = Avalonia.Media.FontWeight.Bold,
                    FontSize = 14, Margin = new Avalonia.Thickness(0, 5, 10, 5),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                var eastRow = new Grid { Margin = new Avalonia.Thickness(0, 5, 0, 5) };
                eastRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                // The auto column holds the map button beside the East box.
                eastRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var showMapBtn = new Button
                {
                    Content = "🗺 Visa på karta",
                    Padding = new Avalonia.Thickness(10, 4),
                    Margin = new Avalonia.Thickness(6, 0, 0, 0),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                showMapBtn.Click += ctx.OnShowMapClick;
                Grid.SetColumn(gpsEastTb, 0);
                eastRow.Children.Add(gpsEastTb);
                Grid.SetColumn(showMapBtn, 1);
                eastRow.Children.Add(showMapBtn);
                Grid.SetRow(eastLbl, row); Grid.SetColumn(eastLbl, 0);
                formGrid.Children.Add(eastLbl);
                Grid.SetRow(eastRow, row); Grid.SetColumn(eastRow, 1);
                formGrid.Children.Add(eastRow);
                row++;
            }

            // The two multi-line fields get fixed heights of 60 and 80.
            var attGoraTb = AddField("Att göra:", label.AttGora, 60, true);
            var fritextTb = AddField("Fritext:", label.Fritext, 80, true);

            // An 8 px spacer row closes the form grid.
            formGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });

            // This reserves the spacer row's index. The bottom panel itself goes into root row 1,
            // not into the form grid.
            row++;
            Grid bottomPanel = new Grid
            {
                Margin = new Avalonia.Thickness(0, 6, 0, 0)
            };
            // Auto, star, auto columns push the action buttons to the left edge and the Klar
            // checkbox to the right edge.
            bottomPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottomPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottomPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(bottomPanel, 1);
            root.Children.Add(bottomPanel);

            var klarCb = new CheckBox
            {
                Content = "Klar",
                IsChecked = label.Klar,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetColumn(klarCb, 2);
            bottomPanel.Children.Add(klarCb);

            var actionRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 5 };
            Grid.SetColumn(actionRow, 0);
            bottomPanel.Children.Add(actionRow);

            var addPhotoBtn = new Button { Content = "Lägg till foto", Height = 30, FontSize = 12, Padding = new Avalonia.Thickness(8, 0), HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var printBtn = new Button { Content = "Skriv ut", Width = 70, Height = 30, FontSize = 12, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
            printBtn.Click += ctx.OnPrintClick;
            var okBtn = new Button { Content = "OK", Width = 60, Height = 30, FontSize = 12, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var cancelBtn = new Button { Content = "Avbryt", Width = 70, Height = 30, FontSize = 12, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };

            actionRow.Children.Add(addPhotoBtn);
            actionRow.Children.Add(printBtn);
            actionRow.Children.Add(okBtn);
            actionRow.Children.Add(cancelBtn);

            // The controls are handed to the context only after all of them exist. Its save
            // handler reads from these references, including the nulls set for the mode that was
            // not built.
            ctx.borderColorBtn = borderColorBtn; ctx.bgColorBtn = bgColorBtn; ctx.nameTb = nameTb;
            ctx.franTb = franTb; ctx.tillTb = tillTb; ctx.byTb = byTb; ctx.byggIdTb = byggIdTb;
            ctx.gpsNorthTb = gpsNorthTb; ctx.gpsEastTb = gpsEastTb;
            ctx.attGoraTb = attGoraTb; ctx.fritextTb = fritextTb; ctx.klarCb = klarCb;
            addPhotoBtn.Click += ctx.OnAddPhotoClick;
            okBtn.Click += ctx.OnSaveClick;
            cancelBtn.Click += ctx.OnCancelClick;

            dialog.Content = root;

            // The await below finishes only when the context completes this source.
            var tcs = new TaskCompletionSource();
            ctx.tcs = tcs;
            // Subscribed before Show so a close at any point reaches the context.
            dialog.Closed += ctx.OnDialogClosed;

            // Show with an owner is non-modal. This method stays suspended at the await rather
            // than blocking the window.
            dialog.Show(this);
            await tcs.Task;
        }

        /// <summary>
        /// Joins two labels into one group, records l2 as parent of l1, draws a line between them
        /// and saves the state.
        /// </summary>
        void LinkLabels(BuildingLabel l1, BuildingLabel l2)
        {
            Color color;
            string groupId;
            // When neither label is grouped, a new GUID group is made holding both labels. It
            // takes the next palette colour; the modulo cycles the index, so with 5 colours and
            // _colorIndex 7 the group gets colour 2.
            if (l1.ParentLabelId == null && l2.ParentLabelId == null)
            {
                groupId = Guid.NewGuid().ToString();
                color = _groupColors[_colorIndex++ % _groupColors.Length];
                _labelGroups[groupId] = new List<string> { l1.LabelId, l2.LabelId };
                l1.ParentLabelId = groupId;
                l2.ParentLabelId = groupId;
            }
            else if (l1.ParentLabelId != null)
            {
                groupId = l1.ParentLabelId;
                color = l1.GroupColor;
                // The id is appended only if the group list exists, but ParentLabelId is set
                // either way.
                if (_labelGroups.TryGetValue(groupId, out var list2)) list2.Add(l2.LabelId);
                l2.ParentLabelId = groupId;
            }
            else
            {
                groupId = l2.ParentLabelId;
                color = l2.GroupColor;
                if (_labelGroups.TryGetValue(groupId, out var list)) list.Add(l1.LabelId);
                l1.ParentLabelId = groupId;
            }

            // Both labels are recoloured, even though only one of them changed group.
            l1.SetGroupColor(color);
            l2.SetGroupColor(color);
            _parentOf[l1] = l2;
            // Guid.Parse throws FormatException if l2.UUID is not a GUID string. That would happen
            // after the group and parent maps were already updated.
            l1.LinkTo(Guid.Parse(l2.UUID));
            // The line takes l2's border colour, not the group colour.
            DrawConnectionLine(l1, l2, l2.CustomBorderColor);
            SaveApplicationState();
        }

        /// <summary>
        /// The line is registered in the canvas, the line list, the line-to-pair map and both
        /// labels' ConnectedLines. Code that moves or removes labels can then find it from either
        /// side.
        /// </summary>
        void DrawConnectionLine(BuildingLabel l1, BuildingLabel l2, Color color)
        {
            // ZIndex 100 draws the line above canvas children with a lower ZIndex.
            var line = new Line { Stroke = new SolidColorBrush(color), StrokeThickness = 3, ZIndex = 100 };
            mainCanvas.Children.Add(line);
            _connectionLines.Add(line);
            _lineConnections[line] = (l1, l2);
            l1.ConnectedLines.Add(line);
            l2.ConnectedLines.Add(line);
            UpdateLinePosition(line);
        }

        /// <summary>
        /// Returns where the ray from the rectangle's centre toward target crosses its border. The
        /// ray is scaled by whichever half-extent it reaches first. For a box at (0,0) sized
        /// 100×50, centre (50,25), target (250,25): dx=200, dy=0, scale=min(50/200, MaxValue)=0.25,
        /// giving (100,25) on the right edge.
        /// </summary>
        private static Avalonia.Point GetEdgePoint(double left, double top, double width, double height, Avalonia.Point target)
        {
            double cx = left + width / 2, cy = top + height / 2;
            double dx = target.X - cx, dy = target.Y - cy;
            // A target at the exact centre has no direction, so the centre itself is returned to
            // avoid dividing by zero.
            if (dx == 0 && dy == 0) return new Avalonia.Point(cx, cy);
            double halfW = width / 2, halfH = height / 2;
            // An axis with zero delta uses MaxValue so it never wins the Min. A target inside the
            // box yields a scale above 1, which still lands on the border.
            double scale = Math.Min(
                dx != 0 ? halfW / Math.Abs(dx) : double.MaxValue,
                dy != 0 ? halfH / Math.Abs(dy) : double.MaxValue);
            return new Avalonia.Point(cx + dx * scale, cy + dy * scale);
        }

        void UpdateLinePosition(Line line)
        {
            // Lines not in the map are ignored silently.
            if (!_lineConnections.TryGetValue(line, out var conn)) return;
            // En etikett i panelen har ingen plats på canvasen: linjen visas först när båda är placerade
            line.IsVisible = conn.From.IsInCanvas && conn.To.IsInCanvas;
            if (!line.IsVisible) return;

            double left1 = Canvas.GetLeft(conn.From), top1 = Canvas.GetTop(conn.From);
            double left2 = Canvas.GetLeft(conn.To), top2 = Canvas.GetTop(conn.To);
            // Each endpoint aims at the other label's centre, so the line runs centre to centre
            // but is cut at both borders.
            double center1x = left1 + conn.From.Width / 2, center1y = top1 + conn.From.Height / 2;
            double center2x = left2 + conn.To.Width / 2, center2y = top2 + conn.To.Height / 2;

            line.StartPoint = GetEdgePoint(left1, top1, conn.From.Width, conn.From.Height, new Avalonia.Point(center2x, center2y));
            line.EndPoint   = GetEdgePoint(left2, top2, conn.To.Width, conn.To.Height, new Avalonia.Point(center1x, center1y));
        }

        /// <summary>
        /// Flashes the label's background to confirm a link.
        /// </summary>
        private void AnimateLinkConfirmation(BuildingLabel label)
        {
            var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            int count = 0;

            timer.Tick += (_, _) =>
            {
                // Ticks 0, 2 and 4 turn it lime green and ticks 1, 3 and 5 restore the custom
                // colour. That gives three flashes over about 900 ms at 150 ms per tick.
                label.Background = count % 2 == 0
                    ? new SolidColorBrush(Colors.LimeGreen, 1)
                    : new SolidColorBrush(label.CustomBackgroundColor, 1);
                count++;
                // After the sixth tick the timer stops, and the background is set once more to the
                // custom colour so the label never stays green.
                if (count >= 6)
                {
                    timer.Stop();
                    label.Background = new SolidColorBrush(label.CustomBackgroundColor, 1);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Applies the current zoom and pan to the viewbox and mirrors the same values into
        /// viewportGrid so both stay in step.
        /// </summary>
        void ApplyTransform()
        {
            // The matrix scales both axes by _zoomLevel and then translates by the pan offsets. It
            // is applied only when the viewbox already has a MatrixTransform; otherwise only
            // viewportGrid is updated.
            if (viewbox.RenderTransform is MatrixTransform mt)
                mt.Matrix = new Avalonia.Matrix(_zoomLevel, 0, 0, _zoomLevel, _panOffsetX, _panOffsetY);
            viewportGrid.PanX = _panOffsetX;
            viewportGrid.PanY = _panOffsetY;
            viewportGrid.Zoom = _zoomLevel;
        }
    }
}
