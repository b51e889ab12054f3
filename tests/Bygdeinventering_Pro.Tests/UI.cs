/*
 * Extension methods that drive a window as a user would. Each input method runs the pending
 * dispatcher jobs before it returns, so a test can read the result on the next line. Controls are
 * found by name or text: by Named, Button, Field and the label-menu path. Dialogs are reached as
 * the window's last owned window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Bygdeinventering_Pro.Controls;

namespace Bygdeinventering_Pro.Tests;

// Hjälp för att styra fönstret som en användare: mus, menyer och dialoger
internal static class UI
{
    /// <summary>
    /// Under the XDG_DATA_HOME that TestApp sets before the app starts.
    /// </summary>
    public static string DataFolder =>
        Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "BygdeinventeringPro");

    /// <summary>
    /// Unless keepData is set, the data folder is deleted first, so each test starts with no
    /// villages. Running jobs after Show lets layout and loading finish before controls are read.
    /// </summary>
    public static MainWindow Open(bool keepData = false)
    {
        if (!keepData && Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    public static MainWindow OpenWithBy(string name = "Norrby")
    {
        var window = Open();
        NewBy(window, name);
        return window;
    }

    /// <summary>
    /// Gives null instead of throwing when no control has that name, so a wrong name fails later at
    /// first use.
    /// </summary>
    public static T Named<T>(this Window w, string name) where T : Control => w.FindControl<T>(name)!;

    public static Point Center(this TopLevel top, Visual v) =>
        v.TranslatePoint(new Point(v.Bounds.Width / 2, v.Bounds.Height / 2), top)!.Value;

    /// <summary>
    /// Press and release at the same point with no movement between, so it counts as a click and
    /// not a drag.
    /// </summary>
    public static void Click(this TopLevel top, Visual v, MouseButton button = MouseButton.Left)
    {
        var p = top.Center(v);
        top.MouseDown(p, button);
        top.MouseUp(p, button);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Moves in ten equal steps so drag handlers see movement. From (0,0) to (100,50) the pointer
    /// passes (10,5), (20,10) and so on up to (100,50). Holding before release gives time-based
    /// handlers the chance to act while the pointer rests over the target.
    /// </summary>
    public static void Drag(this TopLevel top, Point from, Point to, double holdSeconds = 0)
    {
        top.MouseDown(from, MouseButton.Left);
        for (int i = 1; i <= 10; i++)
            top.MouseMove(from + (to - from) * (i / 10.0), RawInputModifiers.LeftMouseButton);
        Dispatcher.UIThread.RunJobs();
        if (holdSeconds > 0) Wait(holdSeconds);
        top.MouseUp(to, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Unlike RunJobs, which only runs queued work, this runs the dispatcher loop for the whole
    /// time, so timers fire.
    /// </summary>
    public static void Wait(double seconds)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        Dispatcher.UIThread.MainLoop(cts.Token);
    }

    /// <summary>
    /// Throws when the window owns no other window.
    /// </summary>
    public static Window LastDialog(this Window w) => w.OwnedWindows.Last();

    /// <summary>
    /// Only buttons whose content is a plain string can match. When several match, the last one is
    /// taken.
    /// </summary>
    public static Button Button(this Window w, string content) =>
        w.GetLogicalDescendants().OfType<Button>().Last(b => b.Content as string == content);

    public static void ClickButton(this Window w, string content) => w.Click(w.Button(content));

    /// <summary>
    /// True when any text block contains the text, not only when it is equal to it.
    /// </summary>
    public static bool Shows(this Window w, string text) =>
        w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true);

    /// <summary>
    /// Raises Click on the first item with that header without opening the menu, so nested items
    /// can be reached directly.
    /// </summary>
    public static void ClickMenu(this Window w, string header) =>
        w.GetLogicalDescendants().OfType<MenuItem>().First(m => m.Header as string == header)
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    // Svarar i den senaste dialogen: skriver text i dess ruta och trycker på knappen
    public static void Answer(this Window w, string? text, string button)
    {
        // Only the first text box is filled, and a null text leaves it as it is.
        var dialog = w.LastDialog();
        if (text != null) dialog.GetLogicalDescendants().OfType<TextBox>().First().Text = text;
        dialog.ClickButton(button);
    }

    public static void NewBy(MainWindow w, string name)
    {
        w.Click(w.Named<Button>("btnNewBy"));
        w.Answer(name, "OK");
    }

    public static IEnumerable<BuildingLabel> Placed(this Window w) =>
        w.Named<Canvas>("mainCanvas").Children.OfType<BuildingLabel>();

    public static IEnumerable<BuildingLabel> Unplaced(this Window w) =>
        w.Named<StackPanel>("unplacedPanel").Children.OfType<BuildingLabel>();

    public static BuildingLabel Label(this Window w, string text) =>
        w.Placed().Concat(w.Unplaced()).Single(l => l.LabelText == text);

    public static int LineCount(this Window w) =>
        w.Named<Canvas>("mainCanvas").Children.OfType<Avalonia.Controls.Shapes.Line>().Count();

    /// <summary>
    /// Assumes the new label is appended at the end of the panel.
    /// </summary>
    public static BuildingLabel AddByClick(this MainWindow w, string button)
    {
        w.Click(w.Named<Border>(button));
        return w.Unplaced().Last();
    }

    public static BuildingLabel AddByDrag(this MainWindow w, string button, Point to)
    {
        w.Drag(w.Center(w.Named<Border>(button)), to);
        return w.Placed().Last();
    }

    public static MenuItem OpenMenu(this Window w, BuildingLabel label)
    {
        w.Click(label, MouseButton.Right);
        // Right-clicking opens the label's menu. The first item is cast to MenuItem and returned.
        return (MenuItem)label.ContextMenu!.Items[0]!;
    }

    /// <summary>
    /// Each header in path selects a child of the item picked before. For example "Länka med...",
    /// "Torp 1" opens the link submenu and picks Torp 1, and the last item found is clicked.
    /// </summary>
    public static void ClickLabelMenu(this Window w, BuildingLabel label, params string[] path)
    {
        w.OpenMenu(label);
        IEnumerable<object?> items = label.ContextMenu!.Items;
        MenuItem item = null!;
        foreach (var header in path)
        {
            item = items.OfType<MenuItem>().First(m => m.Header as string == header);
            items = item.Items;
        }
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The click is raised on the item rather than made with the pointer, so the menu is closed
        // here explicitly.
        label.ContextMenu.Close();
        Dispatcher.UIThread.RunJobs();
    }

    public static Window OpenEditCard(this MainWindow w, BuildingLabel label)
    {
        w.ClickLabelMenu(label, "Redigera...");
        return w.LastDialog();
    }

    // Textrutan på samma rad som rubriken i redigeringskortet
    public static TextBox Field(this Window card, string caption)
    {
        var cap = card.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == caption);
        var cell = ((Grid)cap.Parent!).Children.First(c => Grid.GetRow(c) == Grid.GetRow(cap) && Grid.GetColumn(c) == 1);
        return cell as TextBox ?? cell.GetLogicalDescendants().OfType<TextBox>().First();
    }

    public static string MakePng()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        // An 8 by 8 pixel bitmap saved as PNG under a unique temporary name, to be used as a photo
        // file.
        using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize(8, 8));
        bmp.Save(path);
        return path;
    }
}
