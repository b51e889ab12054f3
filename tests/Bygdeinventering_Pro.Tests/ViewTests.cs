/*
 * Checks the view of the work area through the window: wheel and pinch zoom, panning, the grid
 * toggle, the F1 dialog, the dark theme and printing the canvas to a picture. Zoom is read from
 * the scale in the viewbox's MatrixTransform. Contrast computes the WCAG contrast ratio between a
 * text block and the first visible solid background behind it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Bygdeinventering_Pro.Controls;

namespace Bygdeinventering_Pro.Tests;

public class ViewTests
{
    [AvaloniaFact]
    public void A_wheel_step_zooms_in_and_keeps_the_canvas_point_under_the_pointer()
    {
        var w = UI.Open();
        var canvas = w.Named<Canvas>("mainCanvas");
        var p = w.Center(w.Named<Border>("mainCanvasBorder")) + new Point(100, 50);
        // The canvas point under the pointer before zooming, which must return to the same window
        // point afterwards.
        var under = w.TranslatePoint(p, canvas)!.Value;
        var zoom = Zoom(w);

        // Two wheel steps have to more than reach a factor of 1.2 together.
        w.MouseWheel(p, new Vector(0, 1));
        w.MouseWheel(p, new Vector(0, 1));

        Assert.True(Zoom(w) > zoom * 1.2);
        CanvasTests.AssertNear(p, canvas.TranslatePoint(under, w)!.Value, 0.5);
        // The grid must draw at the same zoom as the canvas.
        Assert.Equal(Zoom(w), w.Named<ViewportGrid>("viewportGrid").Zoom, 6);
    }

    [AvaloniaFact]
    public void Each_pinch_zooms_from_where_the_last_one_ended()
    {
        var w = UI.Open();
        var border = w.Named<Border>("mainCanvasBorder");
        border.RaiseEvent(new PinchEventArgs(2, new Point(200, 150)));
        border.RaiseEvent(new PinchEndedEventArgs());
        var zoom = Zoom(w);

        border.RaiseEvent(new PinchEventArgs(2, new Point(300, 200)));

        // The second pinch's scale of 2 is applied to the zoom left by the first pinch, so the
        // zoom doubles again instead of restarting from the original.
        Assert.Equal(zoom * 2, Zoom(w), 6);
    }

    [AvaloniaFact]
    public void Dragging_the_empty_canvas_pans_it()
    {
        var w = UI.Open();
        var canvas = w.Named<Canvas>("mainCanvas");
        var from = w.Center(w.Named<Border>("mainCanvasBorder"));
        var under = w.TranslatePoint(from, canvas)!.Value;

        w.Drag(from, from + new Point(120, -60));

        CanvasTests.AssertNear(from + new Point(120, -60), canvas.TranslatePoint(under, w)!.Value, 0.5);
        // Panning leaves the zoom at the starting value of 0.35.
        Assert.Equal(Zoom(w), 0.35, 6);
    }

    [AvaloniaFact]
    public void The_grid_menu_item_turns_the_grid_off_and_on()
    {
        var w = UI.Open();
        var grid = w.Named<ViewportGrid>("viewportGrid");

        w.ClickMenu("_Släck rutnät");
        Assert.False(grid.GridVisible);
        w.ClickMenu("_Tänd rutnät");
        Assert.True(grid.GridVisible);
        // After turning the grid back on, the menu header offers to turn it off again.
        Assert.Equal("_Släck rutnät", w.Named<MenuItem>("menuToggleGrid").Header);
    }

    [AvaloniaFact]
    public void F1_opens_the_functions_dialog()
    {
        var w = UI.Open();
        w.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null);
        Dispatcher.UIThread.RunJobs();

        var dialog = w.LastDialog();
        Assert.Equal("Funktioner", dialog.Title);
        Assert.True(dialog.Shows("Ctrl+P"));
    }

    [AvaloniaFact]
    public void The_dark_theme_item_switches_the_theme()
    {
        var w = UI.OpenWithBy();
        var hus = w.AddByClick("btnAddHus");
        w.ClickMenu("🌙 _Mörkt tema");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        // A ratio of at least 3 is required for the village name and for text on a label.
        Assert.True(Contrast(w.Named<TextBlock>("txtCurrentBy")) >= 3);
        Assert.True(Contrast(hus.GetVisualDescendants().OfType<TextBlock>().First()) >= 3);
        w.ClickMenu("_Ljust tema");
        Assert.Equal(ThemeVariant.Light, Application.Current.RequestedThemeVariant);
    }

    [AvaloniaFact]
    public void Print_writes_the_canvas_picture_or_says_why_not()
    {
        var png = Path.Combine(Path.GetTempPath(), "bygdeinventering_pro_karta.png");
        File.Delete(png);
        var w = UI.Open();

        w.ClickMenu("_Skriv ut karta...");
        // Gives the printing work half a second of dispatcher time to write the file.
        UI.Wait(0.5);

        Assert.True(File.Exists(png));
        // Passes when no dialog opened or when the last one reports that printing failed; the
        // picture file must exist in either case.
        Assert.True(w.OwnedWindows.Count == 0 || w.LastDialog().Shows("Kunde inte skriva ut"));
    }

    // Kontrasten (WCAG) mellan texten och den första synliga bakgrunden bakom den
    private static double Contrast(TextBlock text)
    {
        // Walks up the visual tree and takes the first solid brush that is not fully transparent.
        // Throws when there is none.
        var back = text.GetVisualAncestors()
            .Select(v => v switch { Border b => b.Background, Panel p => p.Background, TemplatedControl c => c.Background, _ => null })
            .OfType<ISolidColorBrush>().First(b => b.Color.A > 0).Color;
        // Relative luminance: each channel is scaled to 0..1, linearized and weighted. White gives
        // 1 and black gives 0.
        static double L(Color c) => new[] { c.R, c.G, c.B }.Select(v => v / 255.0)
            .Select(v => v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4))
            .Zip(new[] { 0.2126, 0.7152, 0.0722 }, (v, k) => v * k).Sum();
        double a = L(((ISolidColorBrush)text.Foreground!).Color), b = L(back);
        // Black text on white gives (1 + 0.05) / (0 + 0.05) = 21, the highest ratio, and equal
        // colors give 1.
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>
    /// M11 is the horizontal scale, which equals the zoom as long as the transform only scales and
    /// translates.
    /// </summary>
    private static double Zoom(Window w) =>
        ((MatrixTransform)w.Named<Border>("viewbox").RenderTransform!).Matrix.M11;
}
