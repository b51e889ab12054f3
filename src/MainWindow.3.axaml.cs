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
using Bygdeinventering_Pro.Serialization;
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using VBy = Bygdeinventering_Pro.Serialization.ByProject;

namespace Bygdeinventering_Pro;

public partial class MainWindow : Window
{
    static readonly string AppStateFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BygdeinventeringPro", "appstate.json");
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
        Color? selected = null;

        var dlg = CreateDialog("Välj färg", 360, 520, false);

        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Välj färg:", FontWeight = FontWeight.Bold, FontSize = 14 });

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
            var size = new PixelSize((int)mainCanvas.Bounds.Width, (int)mainCanvas.Bounds.Height);
            if (size.Width < 10 || size.Height < 10)
            {
                await ShowMessageAsync("Rita ut byggnader på kartan för att kunna skriva ut.", "Inget att skriva ut");
                return;
            }
            var bmp = new RenderTargetBitmap(size);
            bmp.Render(mainCanvas);
            var temp = Path.Combine(Path.GetTempPath(), "bygdeinventering_pro_karta.png");
            bmp.Save(temp);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(temp) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Kunde inte skriva ut:\n{ex.Message}", "Fel");
        }
    }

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
        win.Show();
    }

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
}
