/*
 * Part of the main window that adds photos to a label, derives a building's type word, and holds
 * small context classes that carry state into event handlers. The contexts serve a label's context
 * menu, its link and unlink items, the building edit dialog and each photo in that dialog's
 * gallery. The code that builds the menu or dialog fills each context's fields, and the handlers
 * reach back to the window for linking, deleting, colour choice, printing, map navigation and
 * saving. In the edit dialog, AddFieldRow lays out the form, OnSaveClick copies the boxes into the
 * label, and closing the dialog by any route completes tcs so the waiting caller resumes. Photo
 * additions, caption edits and deletions are saved at once, separately from the dialog's Save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

using Microsoft.Web.WebView2.Core;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

using Bygdeinventering_Pro.Controls;
using Bygdeinventering_Pro.Models;

using Color = Avalonia.Media.Color;
using Size = Avalonia.Size;

namespace Bygdeinventering_Pro
{
    public partial class MainWindow : Window
    {
        // Lägger till foton (sökvägar) på etiketten, uppdaterar tumnageln och sparar
        internal void AddPhotos(BuildingLabel label, IEnumerable<string> paths)
        {
            // A path added twice gets two entries; OriginalFileName keeps only the file-name part
            // of the path.
            foreach (var path in paths)
                label.Photos.Add(new PhotoData { ImagePath = path, OriginalFileName = System.IO.Path.GetFileName(path) });
            // The thumbnail is refreshed and state is saved once, after all paths are added.
            label.UpdateThumbnail();
            SaveApplicationState();
        }

        // Typordet i etikettens namn ("Hus 3" ger "Hus"), nyckeln i _typeColors
        private static string GetBuildingType(string text)
        {
            // Example: "  Hus 3 " is trimmed to "Hus 3" and gives "Hus"; a single word such as
            // "Lada" gives itself, and empty text gives an empty key.
            return text.Trim().Split(' ')[0];
        }

        // State shared by the context menu of one label
        private sealed class LabelMenuContext
        {
            /// <summary>
            /// One instance serves one label's menu; each handler passes that label to the window.
            /// </summary>
            public MainWindow window;
            public BuildingLabel label;

            internal async void OnEditClick(object sender, RoutedEventArgs e)
            {
                await window.EditLabelAsync(label);
            }

            /// <summary>
            /// True for any label other than this menu's label that is on the canvas.
            /// </summary>
            internal bool IsOtherCanvasLabel(BuildingLabel l)
            {
                return l != label && l.IsInCanvas;
            }

            internal void OnUnlinkAllClick(object sender, RoutedEventArgs e)
            {
                window.UnlinkAllLabels(label);
            }

            internal async void OnDeleteClick(object sender, RoutedEventArgs e)
            {
                await window.DeleteLabelAsync(label);
            }
        }

        /// <summary>
        /// One instance per menu item; a click links the menu's label to other.
        /// </summary>
        private sealed class LinkMenuItemContext
        {
            public BuildingLabel other;
            public LabelMenuContext menu;

            internal void OnLinkClick(object sender, RoutedEventArgs e)
            {
                menu.window.LinkLabels(menu.label, other);
            }
        }

        /// <summary>
        /// One instance per menu item; a click removes the link between the menu's label and other.
        /// </summary>
        private sealed class UnlinkMenuItemContext
        {
            public BuildingLabel other;
            public LabelMenuContext menu;

            internal void OnUnlinkClick(object sender, RoutedEventArgs e)
            {
                menu.window.UnlinkLabels(menu.label, other);
            }
        }

        // State of the building edit dialog
        private sealed class EditLabelContext
        {
            /// <summary>
            /// The gallery panel that RefreshPhotos fills.
            /// </summary>
            public StackPanel photoStack;
            public BuildingLabel label;
            public MainWindow window;
            public Window dialog;
            public Grid formGrid;
            /// <summary>
            /// The next free row in formGrid; AddFieldRow uses it and then increments it.
            /// </summary>
            public int row;
            public Button borderColorBtn;
            public Button bgColorBtn;
            public TextBox gpsNorthTb;
            public TextBox gpsEastTb;
            /// <summary>
            /// Chooses the field set: owners get franTb and tillTb, others get byTb, byggIdTb and
            /// the GPS boxes, so the boxes of the unused set may be null.
            /// </summary>
            public bool isOwner;
            public TextBox nameTb;
            public TextBox franTb;
            public TextBox tillTb;
            public TextBox byTb;
            public TextBox byggIdTb;
            public TextBox attGoraTb;
            public TextBox fritextTb;
            public CheckBox klarCb;
            /// <summary>
            /// Completed when the dialog closes, so the opener can await the dialog.
            /// </summary>
            public TaskCompletionSource tcs;

            /// <summary>
            /// Rebuilds the whole gallery from label.Photos. Each thumb stores its list index at
            /// build time, so the gallery must be rebuilt after every removal to keep those indexes
            /// matching the list.
            /// </summary>
            internal void RefreshPhotos()
            {
                photoStack.Children.Clear();
                int index = 0;
                foreach (var p in label.Photos)
                {
                    var thumb = new PhotoThumbContext();
                    thumb.context = this;
                    thumb.photo = p;
                    thumb.index = index++;

                    var frame = new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
                    thumb.thumbGrid = new Grid();
                    thumb.thumbGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    thumb.thumbGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    thumb.thumbGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    try
                    {
                        using (var fs = File.OpenRead(thumb.photo.ImagePath))
                        {
                            // The photo is decoded at 280 px wide and shown 180 px high; if
                            // reading fails, a text takes the image's place in row 0.
                            var bmp = Bitmap.DecodeToWidth(fs, 280, BitmapInterpolationMode.HighQuality);
                            var img = new Image
                            {
                                Source = bmp,
                                Height = 180,
                                Margin = new Thickness(5)
                            };
                            Grid.SetRow(img, 0);
                            thumb.thumbGrid.Children.Add(img);
                        }
                    }
                    catch
                    {
                        var errorText = new TextBlock
                        {
                            Text = "Kan ej visa bild",
                            Margin = new Thickness(5),
                            HorizontalAlignment = HorizontalAlignment.Center
                        };
                        Grid.SetRow(errorText, 0);
                        thumb.thumbGrid.Children.Add(errorText);
                    }

                    var caption = new TextBlock
                    {
                        Text = thumb.photo.Caption,
                        Margin = new Thickness(5, 0, 5, 5),
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 12
                    };
                    Grid.SetRow(caption, 1);
                    thumb.thumbGrid.Children.Add(caption);

                    var buttons = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(5),
                        Spacing = 5
                    };

                    var viewBtn = new Button { Content = "Visa", Width = 70, Height = 30, FontSize = 12 };
                    viewBtn.Click += thumb.OnViewClick;
                    var deleteBtn = new Button { Content = "Radera", Width = 70, Height = 30, FontSize = 12 };
                    deleteBtn.Click += thumb.OnDeleteClick;
                    var editBtn = new Button { Content = "Redigera", Width = 70, Height = 30, FontSize = 12 };
                    editBtn.Click += thumb.OnEditClick;

                    // The buttons are shown in the order view, edit, delete, which differs from
                    // the order they were created in.
                    buttons.Children.Add(viewBtn);
                    buttons.Children.Add(editBtn);
                    buttons.Children.Add(deleteBtn);
                    Grid.SetRow(buttons, 2);
                    thumb.thumbGrid.Children.Add(buttons);

                    frame.Child = thumb.thumbGrid;
                    photoStack.Children.Add(frame);
                }
            }

            /// <summary>
            /// A height of 0 or less gives an Auto row; otherwise the row has a fixed pixel height,
            /// for example 100 for a tall multi-line box. The caption goes in column 0 and the box
            /// in column 1 of the current row, so the order of calls sets the order of the form.
            /// </summary>
            internal TextBox AddFieldRow(string labelText, string value, int height = 0, bool multi = false)
            {
                formGrid.RowDefinitions.Add(height <= 0
                    ? new RowDefinition { Height = GridLength.Auto }
                    : new RowDefinition { Height = new GridLength(height) });

                var caption = new TextBlock
                {
                    Text = labelText,
                    FontWeight = FontWeight.Bold,
                    FontSize = 14,
                    Margin = new Thickness(0, 5, 10, 5),
                    VerticalAlignment = VerticalAlignment.Top
                };
                var box = new TextBox
                {
                    Text = value,
                    Padding = new Thickness(5),
                    Margin = new Thickness(0, 5, 0, 5),
                    AcceptsReturn = multi,
                    TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap
                };
                if (multi)
                {
                    ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
                }

                Grid.SetRow(caption, row);
                Grid.SetColumn(caption, 0);
                formGrid.Children.Add(caption);
                Grid.SetRow(box, row);
                Grid.SetColumn(box, 1);
                formGrid.Children.Add(box);
                row++;
                return box;
            }

            internal async void OnBorderColorClick(object sender, RoutedEventArgs e)
            {
                // A null result means no colour was chosen and nothing changes. A chosen colour is
                // applied to the label and passed on to its descendants at once, before Save, with
                // a new empty set on each call.
                var color = await window.ChooseColorAsync(label.CustomBorderColor, dialog);
                if (color.HasValue)
                {
                    label.CustomBorderColor = color.Value;
                    label.BorderBrush = new SolidColorBrush(color.Value);
                    borderColorBtn.Background = new SolidColorBrush(color.Value);
                    window.PropagateColorToDescendants(label, color.Value, new HashSet<BuildingLabel>());
                }
            }

            internal async void OnBackgroundColorClick(object sender, RoutedEventArgs e)
            {
                // Only the stored colour and the button change here; the label's background is
                // painted on Save.
                var color = await window.ChooseColorAsync(label.CustomBackgroundColor, dialog);
                if (color.HasValue)
                {
                    label.CustomBackgroundColor = color.Value;
                    bgColorBtn.Background = new SolidColorBrush(color.Value);
                }
            }

            internal void OnShowMapClick(object sender, RoutedEventArgs e)
            {
                // The map uses the text in the boxes, not the label's saved values, so unsaved
                // coordinates can be shown. Both must be filled in before the URL is built with
                // east and north as query values.
                string north = gpsNorthTb.Text?.Trim();
                string east = gpsEastTb.Text?.Trim();
                if (string.IsNullOrWhiteSpace(north) || string.IsNullOrWhiteSpace(east))
                {
                    window.ShowMessageAsync("Ange North och East (SWEREF 99 TM) först.", "Saknar koordinater");
                    return;
                }
                string url = $"https://minkarta.lantmateriet.se/?e={east}&n={north}&z=13&background=1&boundaries=false";
                window.NavigateMap(url);
            }

            internal async void OnPrintClick(object sender, RoutedEventArgs e)
            {
                await window.PrintBuildingInfoAsync(label, isOwner, dialog);
            }

            internal void OnSaveClick(object sender, RoutedEventArgs e)
            {
                // An empty or whitespace-only name returns without closing, so the dialog stays
                // open.
                if (string.IsNullOrWhiteSpace(nameTb.Text))
                {
                    return;
                }

                label.LabelText = nameTb.Text;
                if (isOwner)
                {
                    label.Fran = franTb?.Text ?? "";
                    label.Till = tillTb?.Text ?? "";
                }
                else
                {
                    label.By = byTb?.Text ?? "";
                    // "12" gives 12; empty or non-numeric text such as "abc" gives 0.
                    label.ByggId = int.TryParse(byggIdTb?.Text, out int id) ? id : 0;
                    label.GpsNorth = gpsNorthTb?.Text?.Trim() ?? "";
                    label.GpsEast = gpsEastTb?.Text?.Trim() ?? "";
                }
                label.AttGora = attGoraTb.Text ?? "";
                label.Fritext = fritextTb.Text ?? "";
                // An unset check box (null) counts as not done.
                label.Klar = klarCb.IsChecked.GetValueOrDefault();

                // The border is repainted from the stored colour, and the background is painted
                // here for the first time after a colour choice.
                label.BorderBrush = new SolidColorBrush(label.CustomBorderColor);
                label.Background = new SolidColorBrush(label.CustomBackgroundColor);

                // The colours are stored under the label's type word; for example, saving "Lada 2"
                // sets the entry for "Lada".
                string type = GetBuildingType(label.LabelText);
                window._typeColors[type] = (label.CustomBorderColor, label.CustomBackgroundColor);

                // Setting LabelText does not change what is shown, so the first TextBlock in the
                // inner grid is updated directly.
                if (label.Child is Grid grid && grid.Children.Count > 1)
                {
                    foreach (var child in grid.Children)
                    {
                        if (child is Grid inner)
                        {
                            foreach (var innerChild in inner.Children)
                            {
                                if (innerChild is TextBlock tb)
                                {
                                    tb.Text = label.LabelText;
                                    break;
                                }
                            }
                        }
                    }
                }

                // The status squares are updated and state is saved before Close, and Close then
                // triggers OnDialogClosed.
                label.UpdateStatusBoxes();
                window.SaveApplicationState();
                dialog.Close();
            }

            internal void OnCancelClick(object sender, RoutedEventArgs e)
            {
                dialog.Close();
            }

            /// <summary>
            /// Save, Cancel and the window's own close all end here; TrySetResult completes tcs
            /// only once and does not throw if it is already complete.
            /// </summary>
            internal void OnDialogClosed(object sender, EventArgs e)
            {
                tcs.TrySetResult();
            }

            internal async void OnAddPhotoClick(object sender, RoutedEventArgs e)
            {
                // Cancelling the picker gives an empty list, which ends at the empty-path check
                // below.
                var files = await dialog.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Välj foto",
                    AllowMultiple = true,
                    FileTypeFilter = new[] { new FilePickerFileType("Bilder") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" } } }
                });
                var paths = new List<string>();
                foreach (var file in files)
                {
                    // Files without a local path are skipped.
                    if (file.TryGetLocalPath() is string path)
                        paths.Add(path);
                }
                if (paths.Count == 0) return;
                // AddPhotos saves state, and the gallery is then rebuilt to show the new entries.
                window.AddPhotos(label, paths);
                RefreshPhotos();
            }
        }

        // Tillstånd för ett foto i redigeringsdialogens galleri
        private sealed class PhotoThumbContext
        {
            public EditLabelContext context;
            public PhotoData photo;
            /// <summary>
            /// The photo's position in label.Photos when the gallery was last built.
            /// </summary>
            public int index;
            public Grid thumbGrid;

            internal void OnViewClick(object sender, RoutedEventArgs e)
            {
                // The title shows the caption, or the file name when the caption is blank.
                var win = new Window
                {
                    Title = string.IsNullOrWhiteSpace(photo.Caption) ? photo.OriginalFileName : photo.Caption,
                    Width = 900,
                    Height = 700,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                try
                {
                    using var fs = File.OpenRead(photo.ImagePath);
                    // The full-size bitmap is loaded, and the window opens non-modal with the edit
                    // dialog as owner.
                    win.Content = new Image { Source = new Bitmap(fs), Stretch = Stretch.Uniform };
                }
                catch
                {
                    win.Content = new TextBlock { Text = "Kan ej visa bild", Margin = new Thickness(20) };
                }
                win.Show(context.dialog);
            }

            internal async void OnEditClick(object sender, RoutedEventArgs e)
            {
                var caption = await context.window.PromptTextAsync("Redigera bildtext", "Bildtext:", photo.Caption, context.dialog);
                // Null means the prompt was cancelled; an empty string is accepted and clears the
                // caption.
                if (caption == null) return;
                photo.Caption = caption;
                Changed();
            }

            internal void OnDeleteClick(object sender, RoutedEventArgs e)
            {
                // Removes only the list entry at the stored index; the image file is not touched.
                context.label.Photos.RemoveAt(index);
                Changed();
            }

            /// <summary>
            /// Rebuilds the gallery so indexes match the list again, refreshes the label thumbnail
            /// because the first photo may have changed, and saves.
            /// </summary>
            private void Changed()
            {
                context.RefreshPhotos();
                context.label.UpdateThumbnail();
                context.window.SaveApplicationState();
            }
        }
    }
}
