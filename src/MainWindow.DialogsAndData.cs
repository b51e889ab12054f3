/*
 * Builds this window's modal dialogs in code: a colour picker, message and yes/no boxes, and a
 * text prompt. It also renders the map to an image, shows a printable building sheet, and manages
 * the list of villages and their persistence. Village data lives in a data folder under local
 * application data: one app-state JSON lists every village, the current village name and the
 * theme, and each village has its own JSON file with its buildings and base64-embedded photos.
 * Adding, switching, deleting and importing villages save the current state first, because ShowBy
 * then discards every on-screen label before loading the next village. The _isLoadingState flag
 * keeps saves from running while LoadByLabels rebuilds labels. Export zips the state file and the
 * village files, and import merges them back by village name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Bygdeinventering_Pro.Controls;
using Bygdeinventering_Pro.Models;
using Bygdeinventering_Pro.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Bygdeinventering_Pro;

public partial class MainWindow : Window
{
    /// <summary>
    /// The Create option makes sure the local application data folder exists, but not the
    /// BygdeinventeringPro subfolder; SaveApplicationState and ImportData create that subfolder
    /// before writing.
    /// </summary>
    static readonly string AppStateFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BygdeinventeringPro", "appstate.json");
    /// <summary>
    /// Sixteen fixed mid-tone colours.
    /// </summary>
    static readonly Color[] _husColors = new[] {
        Color.FromRgb(180, 60, 60),  Color.FromRgb(40, 100, 160), Color.FromRgb(50, 130, 70),
        Color.FromRgb(150, 90, 180), Color.FromRgb(190, 120, 30), Color.FromRgb(30, 140, 140),
        Color.FromRgb(160, 50, 120), Color.FromRgb(70, 70, 160),  Color.FromRgb(100,150, 40),
        Color.FromRgb(180,140, 30),  Color.FromRgb(50, 120,170),  Color.FromRgb(130, 60, 40),
        Color.FromRgb(60, 140,110),  Color.FromRgb(110, 40,150),  Color.FromRgb(170, 80, 30),
        Color.FromRgb(40,  90, 60)
    };

    // ─── Color picker ─────────────────────────────────────────────────────────

    async Task<Color?> ChooseColorAsync(Color current, Window owner)
    {
        // Captured by the swatch handlers, so it stays null when the dialog is closed with Avbryt
        // or the window's close button.
        Color? selected = null;

        var dlg = CreateDialog("Välj färg", 360, 520, false);

        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Välj färg:", FontWeight = FontWeight.Bold, FontSize = 14 });

        // Seven greys from white to black, then seven colour families of six shades each, light to
        // dark: 49 swatches in all.
        var palette = new[] {
            Color.FromRgb(255, 255, 255), Color.FromRgb(240, 240, 240), Color.FromRgb(210, 210, 210), Color.FromRgb(170, 170, 170), Color.FromRgb(120, 120, 120), Color.FromRgb(60, 60, 60), Color.FromRgb(0, 0, 0),
            // Browns
            Color.FromRgb(245, 235, 220), Color.FromRgb(222, 200, 170), Color.FromRgb(196, 164, 120), Color.FromRgb(160, 120, 75), Color.FromRgb(120, 80, 40), Color.FromRgb(80, 50, 20),
            // Greens
            Color.FromRgb(220, 235, 210), Color.FromRgb(180, 210, 170), Color.FromRgb(130, 175, 120), Color.FromRgb(80, 140, 80), Color.FromRgb(50, 100, 50), Color.FromRgb(30, 70, 30),
            // Blues
            Color.FromRgb(215, 230, 245), Color.FromRgb(170, 200, 230), Color.FromRgb(110, 160, 210), Color.FromRgb(60, 110, 180), Color.FromRgb(30, 70, 140), Color.FromRgb(15, 40, 90),
            // Reds
            Color.FromRgb(250, 220, 215), Color.FromRgb(230, 175, 170), Color.FromRgb(200, 120, 115), Color.FromRgb(170, 70, 65), Color.FromRgb(130, 40, 35), Color.FromRgb(90, 20, 15),
            // Yellows / Oranges
            Color.FromRgb(255, 250, 210), Color.FromRgb(245, 225, 150), Color.FromRgb(230, 190, 80), Color.FromRgb(210, 150, 40), Color.FromRgb(180, 110, 20), Color.FromRgb(140, 80, 10),
            // Purples
            Color.FromRgb(235, 220, 245), Color.FromRgb(200, 175, 225), Color.FromRgb(160, 125, 195), Color.FromRgb(115, 75, 160), Color.FromRgb(75,  40, 120), Color.FromRgb(45,  20,  80),
            // Teal
            Color.FromRgb(210, 240, 240), Color.FromRgb(155, 210, 210), Color.FromRgb(90, 175, 175), Color.FromRgb(40, 135, 135), Color.FromRgb(20, 95,  95),  Color.FromRgb(10, 60,  60),
        };

        // Each swatch takes 36 plus 4 margin, which is 40 units, so 310 fits seven per row (280)
        // but not eight (320).
        var wrap = new WrapPanel { Width = 310 };
        foreach (var color in palette)
        {
            var c = color;
            var swatch = new Border
            {
                Width = 36,
                Height = 36,
                Margin = new Thickness(2),
                Background = new SolidColorBrush(c),
                BorderThickness = c == current ? new Thickness(3) : new Thickness(1),
                BorderBrush = c == current ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                CornerRadius = new CornerRadius(4),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Setting the result before Close matters, because ShowDialog's await resumes as soon
            // as the window closes.
            swatch.PointerPressed += (_, _) => { selected = c; dlg.Close(); };
            wrap.Children.Add(swatch);
        }
        panel.Children.Add(wrap);

        var cancelBtn = new Button { Content = "Avbryt", Width = 100, HorizontalAlignment = HorizontalAlignment.Center };
        cancelBtn.Click += (_, _) => dlg.Close();
        panel.Children.Add(cancelBtn);

        dlg.Content = panel;
        await dlg.ShowDialog(owner);
        return selected;
    }

    // ─── Print ────────────────────────────────────────────────────────────────

    async Task PrintCanvasAsync()
    {
        try
        {
            // Bounds are in device-independent units and truncated to whole pixels; with the
            // default 96 DPI, one unit becomes one pixel.
            var size = new PixelSize((int)mainCanvas.Bounds.Width, (int)mainCanvas.Bounds.Height);
            // A canvas that has not been laid out yet, or is nearly empty, is treated as having
            // nothing to print.
            if (size.Width < 10 || size.Height < 10)
            {
                await ShowMessageAsync("Rita ut byggnader på kartan för att kunna skriva ut.", "Inget att skriva ut");
                return;
            }
            var bmp = new RenderTargetBitmap(size);
            bmp.Render(mainCanvas);
            // The same temp file name is reused, so each print overwrites the previous image.
            var temp = Path.Combine(Path.GetTempPath(), "bygdeinventering_pro_karta.png");
            bmp.Save(temp);
            // Opens the PNG in the system's default handler for images; the user prints from
            // there.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(temp) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Kunde inte skriva ut:\n{ex.Message}", "Fel");
        }
    }

    /// <summary>
    /// Contains no await. It opens a non-modal window with Show and returns a completed task, so
    /// several info windows can be open at once.
    /// </summary>
    async Task PrintBuildingInfoAsync(BuildingLabel label, bool isOwner, Window owner)
    {
        var win = new Window
        {
            Title = $"Info – {label.LabelText}",
            Width = 600,
            Height = 700,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true
        };

        var scroll = new ScrollViewer { Padding = new Avalonia.Thickness(20) };
        var panel = new StackPanel { Spacing = 12 };

        panel.Children.Add(new TextBlock
        {
            Text = isOwner ? "Ägarinformation" : "Byggnadsinformation",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Margin = new Avalonia.Thickness(0, 0, 0, 10)
        });

        panel.Children.Add(MakePrintField("Namn:", label.LabelText));
        // Owner sheets show the Från/Till period, and building sheets show village, ID and P-namn.
        // Each field is added only when it has content, and the ID only when it is above zero.
        if (isOwner)
        {
            if (!string.IsNullOrWhiteSpace(label.Fran)) panel.Children.Add(MakePrintField("Från:", label.Fran));
            if (!string.IsNullOrWhiteSpace(label.Till)) panel.Children.Add(MakePrintField("Till:", label.Till));
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(label.By)) panel.Children.Add(MakePrintField("By:", label.By));
            if (label.ByggId > 0) panel.Children.Add(MakePrintField("Bygg-ID:", label.ByggId.ToString()));
            if (!string.IsNullOrWhiteSpace(label.PNamn)) panel.Children.Add(MakePrintField("P-namn:", label.PNamn));
        }
        if (!string.IsNullOrWhiteSpace(label.AttGora))
            panel.Children.Add(MakePrintField("Att göra:", label.AttGora, multi: true));
        if (!string.IsNullOrWhiteSpace(label.Fritext))
            panel.Children.Add(MakePrintField("Fritext:", label.Fritext, multi: true));
        panel.Children.Add(MakePrintField("Status:", label.Klar ? "Klar ✓" : "Ej klar"));
        panel.Children.Add(new TextBlock
        {
            Text = $"Utskrivet: {DateTime.Now:yyyy-MM-dd HH:mm}",
            FontSize = 10,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 20, 0, 0)
        });

        var closeBtn = new Button { Content = "Stäng", Width = 100, HorizontalAlignment = HorizontalAlignment.Right };
        closeBtn.Click += (_, _) => win.Close();
        panel.Children.Add(closeBtn);

        scroll.Content = panel;
        win.Content = scroll;
        win.Show(owner);
    }

    /// <summary>
    /// Label in bold above the value, with the value indented by 10. Only multi-line fields wrap;
    /// the others stay on one line.
    /// </summary>
    static StackPanel MakePrintField(string label, string value, bool multi = false)
    {
        var sp = new StackPanel { Spacing = 4 };
        sp.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.Bold, FontSize = 12 });
        var val = new TextBlock
        {
            Text = value,
            FontSize = 11,
            TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Margin = new Thickness(10, 0, 0, 0)
        };
        sp.Children.Add(val);
        return sp;
    }

    /// <summary>
    /// The BygdeinventeringPro folder that holds appstate.json, every village file and the
    /// extracted photo files.
    /// </summary>
    static string DataFolder => Path.GetDirectoryName(AppStateFilePath)!;
    static readonly FilePickerFileType ZipFileType = new("Zip-arkiv") { Patterns = new[] { "*.zip" } };

    // ─── Dialoger ─────────────────────────────────────────────────────────────

    Window CreateDialog(string title, double width, double height, bool canResize)
    {
        // ShowInTaskbar is false and the window is centred on its owner; callers fill in Content
        // and show it with ShowDialog.
        return new Window
        {
            Title = title,
            Width = width,
            Height = height,
            CanResize = canResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
    }

    /// <summary>
    /// Returns true only when the first button is clicked. Any other button, or closing the window,
    /// leaves chosen at -1 or another index and gives false.
    /// </summary>
    async Task<bool> ShowButtonsAsync(string message, string title, params string[] buttons)
    {
        // A NaN height combined with SizeToContent.Height lets the window grow to fit the message;
        // the ScrollViewer caps very long texts at 600.
        var dlg = CreateDialog(title, 420, double.NaN, false);
        dlg.SizeToContent = SizeToContent.Height;
        int chosen = -1;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        for (int i = 0; i < buttons.Length; i++)
        {
            // The for-loop variable is shared by every closure, so without this copy each button
            // would report buttons.Length.
            int index = i;
            var btn = new Button { Content = buttons[i], MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
            btn.Click += (_, _) => { chosen = index; dlg.Close(); };
            row.Children.Add(btn);
        }
        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(row);
        dlg.Content = new ScrollViewer { Content = panel, MaxHeight = 600 };
        await dlg.ShowDialog(this);
        return chosen == 0;
    }

    Task ShowMessageAsync(string message, string title)
    {
        // The bool result is dropped, because there is only one answer.
        return ShowButtonsAsync(message, title, "OK");
    }

    Task<bool> ConfirmAsync(string message, string title)
    {
        // Only Ja returns true; Nej or closing the window counts as no.
        return ShowButtonsAsync(message, title, "Ja", "Nej");
    }

    // Frågar efter en text; null om användaren avbryter
    async Task<string?> PromptTextAsync(string title, string prompt, string value, Window owner)
    {
        var dlg = CreateDialog(title, 380, 170, false);
        string? result = null;
        var box = new TextBox { Text = value };
        // IsDefault makes Enter press OK, and IsCancel on Avbryt makes Escape cancel. Only OK sets
        // result, so an empty but confirmed text returns "" rather than null.
        var okBtn = new Button { Content = "OK", Width = 80, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = true };
        okBtn.Click += (_, _) => { result = box.Text ?? ""; dlg.Close(); };
        var cancelBtn = new Button { Content = "Avbryt", Width = 80, HorizontalContentAlignment = HorizontalAlignment.Center, IsCancel = true };
        cancelBtn.Click += (_, _) => dlg.Close();
        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = prompt });
        panel.Children.Add(box);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { okBtn, cancelBtn } });
        dlg.Content = panel;
        // Focus is set after opening, because a control cannot take focus before its window is
        // shown.
        dlg.Opened += (_, _) => box.Focus();
        await dlg.ShowDialog(owner);
        return result;
    }

    // ─── Byar ─────────────────────────────────────────────────────────────────

    async void BtnNewBy_Click(object? sender, RoutedEventArgs e)
    {
        // Null means the prompt was cancelled; whitespace-only names are trimmed to "" and
        // rejected below.
        var name = (await PromptTextAsync("Ny by", "Byns namn:", "", this))?.Trim();
        if (name == null) return;
        if (name.Length == 0)
        {
            await ShowMessageAsync("Ange ett namn på byn.", "Ny by");
            return;
        }
        // Duplicates are checked ignoring case, so "Norrby" blocks "norrby". Other lookups in this
        // file match names exactly.
        if (_byar.Any(b => string.Equals(b.By_Namn, name, StringComparison.OrdinalIgnoreCase)))
        {
            await ShowMessageAsync($"Det finns redan en by som heter '{name}'.", "Ny by");
            return;
        }

        // Writes the current village's labels to disk before ShowBy clears them.
        SaveApplicationState();
        // The file name comes from a GUID in N format, 32 hex digits, so it is unique and valid
        // whatever the village is called. The file does not exist yet, so LoadByLabels skips it,
        // and the save inside ShowBy writes it with no buildings.
        var by = new By { By_Namn = name, Filnamn = $"by_{Guid.NewGuid():N}.json", Datum = DateTime.Now.ToString("yyyy-MM-dd") };
        _byar.Add(by);
        ShowBy(by);
    }

    void CmbSelectBy_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Also filters out the events raised by UpdateByComboBox: setting SelectedItem to null
        // fails the pattern, and setting it back to _currentBy matches by reference.
        if (cmbSelectBy.SelectedItem is not By by || ReferenceEquals(by, _currentBy)) return;
        SaveApplicationState();
        ShowBy(by);
    }

    async void BtnDeleteBy_Click(object? sender, RoutedEventArgs e)
    {
        if (_currentBy == null)
        {
            await ShowMessageAsync("Ingen by är vald.", "Ta bort by");
            return;
        }
        if (!await ConfirmAsync($"Vill du verkligen ta bort byn '{_currentBy.By_Namn}' med alla dess byggnader?", "Ta bort by"))
            return;

        // File.Delete does nothing if the file is missing. The save inside ShowBy then rewrites
        // the app state without this village.
        File.Delete(Path.Combine(DataFolder, _currentBy.Filnamn));
        _byar.Remove(_currentBy);
        // Falls back to the first remaining village, or to no village when the list is now empty.
        ShowBy(_byar.FirstOrDefault());
    }

    void UpdateByComboBox()
    {
        // Ingen gammal markering får följa med till den nya listan
        cmbSelectBy.SelectedItem = null;
        // A fresh list copy is needed for the combo box to see a new ItemsSource and pick up
        // added, removed or replaced villages.
        cmbSelectBy.ItemsSource = _byar.ToList();
        cmbSelectBy.SelectedItem = _currentBy;
        txtPlaceholder.IsVisible = _currentBy == null;
        txtCurrentBy.Text = _currentBy?.By_Namn ?? "Ingen by vald";
    }

    // Gör byn aktuell: tömmer canvas, panel och linjer och visar byns byggnader
    void ShowBy(By? by)
    {
        // Everything that belongs to the previous village's labels and links is dropped here, so
        // callers must save before calling.
        mainCanvas.Children.Clear();
        unplacedPanel.Children.Clear();
        _labels.Clear();
        _connectionLines.Clear();
        _lineConnections.Clear();
        _parentOf.Clear();
        _labelGroups.Clear();

        _currentBy = by;
        if (by != null) LoadByLabels(by);
        UpdateByComboBox();
        // Persists the new current village name, and writes the village file, which gives a newly
        // added village its file.
        SaveApplicationState();
    }

    // ─── Sparat tillstånd ─────────────────────────────────────────────────────

    void SaveApplicationState()
    {
        // While labels are being rebuilt, _labels is incomplete, and saving it would overwrite the
        // village file with partial data.
        if (_isLoadingState) return;

        Directory.CreateDirectory(DataFolder);
        var state = new AppState { Byar = _byar, CurrentBy = _currentBy?.By_Namn, IsDarkTheme = _isDarkTheme };
        File.WriteAllText(AppStateFilePath, JsonSerializer.Serialize(state, ByProject.JsonOptions));
        // Without a current village only the app-state file is written.
        if (_currentBy == null) return;

        var project = new ByProject();
        foreach (var label in _labels)
        {
            foreach (var photo in label.Photos)
            {
                // Embeds a photo's bytes into ImageData the first time it is saved from a file on
                // disk, so the village JSON holds the images itself and export needs no separate
                // image entries.
                if (string.IsNullOrEmpty(photo.ImageData) && File.Exists(photo.ImagePath))
                    photo.ImageData = Convert.ToBase64String(File.ReadAllBytes(photo.ImagePath));
            }
            project.Buildings.Add(new BuildingData
            {
                UUID = label.UUID,
                ByggId = label.ByggId,
                LabelText = label.LabelText,
                Position = label.IsInCanvas ? new Point(Canvas.GetLeft(label), Canvas.GetTop(label)) : default,
                Size = new Size(label.Width, label.Height),
                BorderA = label.CustomBorderColor.A,
                BorderR = label.CustomBorderColor.R,
                BorderG = label.CustomBorderColor.G,
                BorderB = label.CustomBorderColor.B,
                BgA = label.CustomBackgroundColor.A,
                BgR = label.CustomBackgroundColor.R,
                BgG = label.CustomBackgroundColor.G,
                BgB = label.CustomBackgroundColor.B,
                Photos = label.Photos,
                LinkedUUIDs = label.LinkedUUIDs.ToList(),
                GpsNorth = label.GpsNorth,
                GpsEast = label.GpsEast,
                AttGora = label.AttGora,
                Fritext = label.Fritext,
                Fran = label.Fran,
                Till = label.Till,
                By = label.By,
                Klar = label.Klar,
                IsInCanvas = label.IsInCanvas
            });
        }
        File.WriteAllText(Path.Combine(DataFolder, _currentBy.Filnamn), JsonSerializer.Serialize(project, ByProject.JsonOptions));
    }

    void LoadApplicationState()
    {
        // On a first run there is no file, and the village list stays empty.
        if (!File.Exists(AppStateFilePath)) return;

        var state = JsonSerializer.Deserialize<AppState>(File.ReadAllText(AppStateFilePath), ByProject.JsonOptions)!;
        _byar.Clear();
        _byar.AddRange(state.Byar);
        _isDarkTheme = state.IsDarkTheme;
        // Matches the stored name exactly; if no village has that name, nothing is current and the
        // placeholder is shown. The stored theme flag is only assigned here, not applied.
        _currentBy = _byar.FirstOrDefault(b => b.By_Namn == state.CurrentBy);
        if (_currentBy != null) LoadByLabels(_currentBy);
        UpdateByComboBox();
    }

    // Bygger upp byns etiketter från dess fil
    void LoadByLabels(By by)
    {
        var path = Path.Combine(DataFolder, by.Filnamn);
        if (!File.Exists(path)) return;

        // Pass one creates every label and indexes it by UUID. Pass two adds links, because a link
        // may point to a building that appears later in the file.
        var project = JsonSerializer.Deserialize<ByProject>(File.ReadAllText(path), ByProject.JsonOptions)!;
        var byUuid = new Dictionary<string, BuildingLabel>();
        // Reset in finally, so a failure part way through does not leave saving switched off.
        _isLoadingState = true;
        try
        {
            foreach (var data in project.Buildings)
            {
                var label = new BuildingLabel(data.LabelText)
                {
                    UUID = data.UUID,
                    ByggId = data.ByggId,
                    Photos = data.Photos,
                    GpsNorth = data.GpsNorth,
                    GpsEast = data.GpsEast,
                    AttGora = data.AttGora,
                    Fritext = data.Fritext,
                    Fran = data.Fran,
                    Till = data.Till,
                    By = data.By,
                    Klar = data.Klar,
                    CustomBorderColor = Color.FromArgb((byte)data.BorderA, (byte)data.BorderR, (byte)data.BorderG, (byte)data.BorderB),
                    CustomBackgroundColor = Color.FromArgb((byte)data.BgA, (byte)data.BgR, (byte)data.BgG, (byte)data.BgB),
                    IsInCanvas = data.IsInCanvas
                };
                label.BorderBrush = new SolidColorBrush(label.CustomBorderColor);
                label.Background = new SolidColorBrush(label.CustomBackgroundColor);

                for (int i = 0; i < label.Photos.Count; i++)
                {
                    var photo = label.Photos[i];
                    if (string.IsNullOrEmpty(photo.ImageData)) continue;
                    // Path.GetFileName drops any directory part, so the file always lands directly
                    // in DataFolder. Example: UUID "abc", index 2, original "bild.JPG" gives
                    // "abc_2.JPG".
                    photo.ImageFileName = Path.GetFileName($"{label.UUID}_{i}{Path.GetExtension(photo.OriginalFileName)}");
                    photo.ImagePath = Path.Combine(DataFolder, photo.ImageFileName);
                    // Photos without embedded data are skipped and keep their stored ImagePath.
                    // Photos with data are written out again on every load.
                    File.WriteAllBytes(photo.ImagePath, Convert.FromBase64String(photo.ImageData));
                }

                SubscribeLabelEvents(label);
                _labels.Add(label);
                if (data.IsInCanvas)
                {
                    mainCanvas.Children.Add(label);
                    Canvas.SetLeft(label, data.Position.X);
                    Canvas.SetTop(label, data.Position.Y);
                }
                else
                {
                    unplacedPanel.Children.Add(label);
                }
                label.UpdateStatusBoxes();
                label.UpdateThumbnail();
                // If two buildings share a UUID, the later one replaces the earlier one in this
                // lookup.
                byUuid[label.UUID] = label;
            }

            foreach (var data in project.Buildings)
            {
                // Missing link lists count as empty. Links are stored as Guid and compared via
                // ToString, so they match only UUID strings in lowercase hyphenated form; unknown
                // targets are skipped.
                foreach (var other in data.LinkedUUIDs ?? new List<Guid>())
                {
                    if (byUuid.TryGetValue(other.ToString(), out var target))
                        LinkLabels(byUuid[data.UUID], target);
                }
            }
        }
        finally
        {
            _isLoadingState = false;
        }
    }

    // ─── Export / import ──────────────────────────────────────────────────────

    async void MenuItem_Export_Click(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Exportera data",
            SuggestedFileName = $"Bygdeinventering_{DateTime.Now:yyyy-MM-dd}.zip",
            DefaultExtension = "zip",
            FileTypeChoices = new[] { ZipFileType },
            SuggestedStartLocation = _lastExportFolder == null ? null : await StorageProvider.TryGetFolderFromPathAsync(_lastExportFolder)
        });
        // Null when the picker was cancelled or the chosen file has no local path.
        var path = file?.TryGetLocalPath();
        if (path == null) return;

        _lastExportFolder = Path.GetDirectoryName(path);
        try
        {
            ExportData(path);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Kunde inte exportera:\n{ex.Message}", "Fel");
            // Returning here keeps the success message from appearing after an error.
            return;
        }
        await ShowMessageAsync($"Data exporterad till:\n{path}", "Exportera data");
    }

    internal void ExportData(string zipPath)
    {
        // Saves first, so the zipped files match what is on screen.
        SaveApplicationState();
        // ZipArchiveMode.Create throws if the file exists, so an existing archive at this path is
        // removed first.
        File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        zip.CreateEntryFromFile(AppStateFilePath, Path.GetFileName(AppStateFilePath));
        foreach (var by in _byar)
        {
            var path = Path.Combine(DataFolder, by.Filnamn);
            // Entries are stored flat under each village's file name, the same names ImportData
            // looks up.
            if (File.Exists(path)) zip.CreateEntryFromFile(path, by.Filnamn);
        }
    }

    async void MenuItem_Import_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Importera data",
            FileTypeFilter = new[] { ZipFileType },
            SuggestedStartLocation = _lastImportFolder == null ? null : await StorageProvider.TryGetFolderFromPathAsync(_lastImportFolder)
        });
        // Only the first selected file is used.
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path == null) return;

        _lastImportFolder = Path.GetDirectoryName(path);
        try
        {
            ImportData(path);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Kunde inte importera:\n{ex.Message}", "Fel");
        }
    }

    // Lägger till byarna i zip-filen; en by med samma namn ersätts
    internal void ImportData(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        AppState state;
        // An archive without the app-state entry makes GetEntry return null, and the exception is
        // reported by the click handler.
        using (var stream = zip.GetEntry(Path.GetFileName(AppStateFilePath))!.Open())
            state = JsonSerializer.Deserialize<AppState>(stream, ByProject.JsonOptions)!;
        // Byarnas filer ska ligga direkt i datamappen
        if (state.Byar.Any(b => Path.GetDirectoryName(Path.GetFullPath(Path.Combine(DataFolder, b.Filnamn))) != Path.GetFullPath(DataFolder)))
            throw new InvalidDataException("Arkivet pekar ut en fil utanför datamappen.");

        // Saves the current village before any of its files may be replaced or deleted.
        SaveApplicationState();
        Directory.CreateDirectory(DataFolder);
        foreach (var by in state.Byar)
        {
            // Villages are merged by exact name. Only the archive's village list is used; its
            // current village and theme are ignored.
            var existing = _byar.FirstOrDefault(b => b.By_Namn == by.By_Namn);
            if (existing != null)
            {
                File.Delete(Path.Combine(DataFolder, existing.Filnamn));
                // The imported village takes the old one's place in the list, and the current
                // pointer follows it, so ShowBy loads the imported data.
                _byar[_byar.IndexOf(existing)] = by;
                if (ReferenceEquals(existing, _currentBy)) _currentBy = by;
            }
            else
            {
                _byar.Add(by);
            }
            // Overwrites any file with the same name. If the archive has no entry for the village,
            // nothing is extracted, and the village loads with no buildings.
            zip.GetEntry(by.Filnamn)?.ExtractToFile(Path.Combine(DataFolder, by.Filnamn), true);
        }
        // Reloads the current village from the new files and saves the merged list.
        ShowBy(_currentBy ?? _byar.FirstOrDefault());
    }
}
