/*
 * Opens the main window with no data and checks its starting layout: the three top menus, the
 * village controls, the add buttons, the unplaced panel, a canvas with nonzero width and the
 * "Ingen by vald" text shown when no village is selected.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;

namespace Bygdeinventering_Pro.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Window_opens_with_menus_village_toolbar_panel_and_canvas()
    {
        var w = UI.Open();

        var menus = w.GetLogicalDescendants().OfType<Menu>().Single().Items.OfType<MenuItem>().Select(m => m.Header);
        Assert.Equal(new object[] { "_Arkiv", "_Verktyg", "_Hjälp" }, menus);
        Assert.True(w.Named<Button>("btnNewBy").IsVisible);
        Assert.True(w.Named<ComboBox>("cmbSelectBy").IsVisible);
        foreach (var add in new[] { "btnAddHus", "btnAddTorp", "btnAddAgare" })
            Assert.True(w.Named<Border>(add).IsEffectivelyVisible);
        Assert.True(w.Shows("Oplacerade byggnader"));
        Assert.True(w.Named<StackPanel>("unplacedPanel").IsEffectivelyVisible);
        Assert.True(w.Named<Canvas>("mainCanvas").Bounds.Width > 0);
        Assert.Equal("Ingen by vald", w.Named<TextBlock>("txtCurrentBy").Text);
    }
}
