/*
 * Checks how labels get onto the canvas and the unplaced panel and how they move between them
 * through simulated mouse input. Also covers linking by holding one label over another, the label
 * context menu and a long press. AssertNear compares positions per axis with a pixel tolerance,
 * and ViewTests reuses it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;

namespace Bygdeinventering_Pro.Tests;

public class CanvasTests
{
    [AvaloniaFact]
    public void A_click_on_an_add_button_puts_the_next_numbered_label_in_the_panel()
    {
        var w = UI.OpenWithBy();
        // Each click adds the next number for that type, in creation order.
        w.AddByClick("btnAddHus");
        w.AddByClick("btnAddHus");

        Assert.Equal(new[] { "Hus 1", "Hus 2" }, w.Unplaced().Select(l => l.LabelText));
        Assert.Empty(w.Placed());
        Assert.All(w.Unplaced(), l => Assert.False(l.IsInCanvas));
    }

    [AvaloniaFact]
    public void A_drag_from_an_add_button_places_the_label_where_it_is_dropped()
    {
        var w = UI.OpenWithBy();
        var drop = w.Center(w.Named<Border>("mainCanvasBorder"));
        var torp = w.AddByDrag("btnAddTorp", drop);

        Assert.Equal("Torp 1", torp.LabelText);
        Assert.True(torp.IsInCanvas);
        // The dropped label is centered on the drop point to within 2 pixels on each axis.
        AssertNear(drop, w.Center(torp));
    }

    [AvaloniaFact]
    public void A_drop_at_three_quarters_of_the_work_area_lands_there_with_the_canvas_origin_at_its_top_left()
    {
        var w = UI.OpenWithBy();
        var border = w.Named<Border>("mainCanvasBorder");
        // The canvas origin sits at the work area's top-left corner to within half a pixel, so
        // canvas and work-area coordinates line up.
        AssertNear(border.TranslatePoint(default, w)!.Value, w.Named<Canvas>("mainCanvas").TranslatePoint(default, w)!.Value, 0.5);

        // Example: a 800 by 600 work area gives a drop point at (600, 450) inside it, turned into
        // window coordinates.
        var drop = border.TranslatePoint(new Point(border.Bounds.Width * 0.75, border.Bounds.Height * 0.75), w)!.Value;
        AssertNear(drop, w.Center(w.AddByDrag("btnAddHus", drop)));
    }

    [AvaloniaFact]
    public void With_no_village_nothing_is_added()
    {
        var w = UI.Open();
        // With no village selected, the add button only shows a message.
        w.Click(w.Named<Border>("btnAddHus"));

        Assert.True(w.LastDialog().Shows("Välj eller skapa en by först."));
        Assert.Empty(w.Unplaced());
        Assert.Empty(w.Placed());
    }

    [AvaloniaFact]
    public void Dragging_a_placed_label_moves_it_and_its_line_and_outside_the_canvas_it_goes_to_the_panel()
    {
        var w = UI.OpenWithBy();
        var border = w.Named<Border>("mainCanvasBorder");
        // Offsets of ±150 keep the two labels well apart, so neither drop lands on the other.
        var hus = w.AddByDrag("btnAddHus", w.Center(border) + new Point(-150, -120));
        var torp = w.AddByDrag("btnAddTorp", w.Center(border) + new Point(150, -120));
        w.ClickLabelMenu(hus, "Länka med...", "Torp 1");
        var line = w.Named<Canvas>("mainCanvas").Children.OfType<Line>().Single();
        // Kept so the line's start can be compared after the house has moved.
        var start = line.StartPoint;

        var to = w.Center(border) + new Point(-150, 60);
        w.Drag(w.Center(hus), to);
        AssertNear(to, w.Center(hus));
        Assert.NotEqual(start, line.StartPoint);

        var left = Canvas.GetLeft(torp);
        // A click without movement must leave the label where it is.
        w.Click(torp);
        Assert.Equal(left, Canvas.GetLeft(torp));

        w.Drag(w.Center(torp), w.Center(w.Named<StackPanel>("unplacedPanel")));
        Assert.Contains(torp, w.Unplaced());
        // The link line is hidden, not removed, once one end leaves the canvas.
        Assert.False(line.IsVisible);
    }

    [AvaloniaFact]
    public void A_label_dragged_from_the_panel_onto_the_canvas_is_placed_there()
    {
        var w = UI.OpenWithBy();
        var hus = w.AddByClick("btnAddHus");
        var to = w.Center(w.Named<Border>("mainCanvasBorder"));

        w.Drag(w.Center(hus), to);

        Assert.Contains(hus, w.Placed());
        Assert.True(hus.IsInCanvas);
        AssertNear(to, w.Center(hus), 30);
    }

    [AvaloniaFact]
    public void Holding_a_label_over_another_for_a_second_links_them()
    {
        var w = UI.OpenWithBy();
        var border = w.Named<Border>("mainCanvasBorder");
        var hus = w.AddByDrag("btnAddHus", w.Center(border) + new Point(-150, 0));
        var torp = w.AddByDrag("btnAddTorp", w.Center(border) + new Point(150, 0));
        var agare = w.AddByDrag("btnAddAgare", w.Center(border) + new Point(0, -120));

        // A short hold of 0.3 s over another label makes no link.
        w.Drag(w.Center(agare), w.Center(torp) + new Point(0, 20), holdSeconds: 0.3);
        Assert.Equal(0, w.LineCount());

        // A hold of 1.4 s links them, with the link stored on the label that was dragged.
        w.Drag(w.Center(hus), w.Center(torp), holdSeconds: 1.4);
        Assert.Equal(1, w.LineCount());
        Assert.Contains(Guid.Parse(torp.UUID), hus.LinkedUUIDs);
    }

    [AvaloniaFact]
    public void The_context_menu_links_unlinks_and_deletes()
    {
        var w = UI.OpenWithBy();
        var hus = w.AddByClick("btnAddHus");
        var torp = w.AddByClick("btnAddTorp");
        w.AddByClick("btnAddAgare");

        w.ClickLabelMenu(hus, "Länka med...", "Torp 1");
        w.ClickLabelMenu(hus, "Länka med...", "Ägare 1");
        Assert.Equal(2, w.LineCount());
        w.ClickLabelMenu(hus, "Koppla bort från...", "Torp 1");
        Assert.Equal(1, w.LineCount());
        Assert.Equal(1, hus.LinkedUUIDs.Count);
        // Links the pair again from the torp's side, so that "Alla kopplingar" on the house is
        // shown to clear the link held by the other label too.
        w.ClickLabelMenu(torp, "Länka med...", "Hus 1");
        w.ClickLabelMenu(hus, "Koppla bort från...", "Alla kopplingar");
        Assert.Equal(0, w.LineCount());
        Assert.Empty(torp.LinkedUUIDs);

        w.ClickLabelMenu(hus, "Radera");
        // Answering no to the confirmation keeps the label.
        w.Answer(null, "Nej");
        Assert.Contains(hus, w.Unplaced());
        w.ClickLabelMenu(hus, "Radera");
        w.Answer(null, "Ja");
        Assert.DoesNotContain(hus, w.Unplaced());
    }

    [AvaloniaFact]
    public void A_long_press_opens_the_menu()
    {
        var w = UI.OpenWithBy();
        var hus = w.AddByClick("btnAddHus");

        w.MouseDown(w.Center(hus), MouseButton.Left);
        // Holds the button for a second with the dispatcher running, so timer-based handling can
        // fire before release.
        UI.Wait(1);
        w.MouseUp(w.Center(hus), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        Assert.True(hus.ContextMenu?.IsOpen);
    }

    /// <summary>
    /// Each axis is checked on its own, so a point 2 pixels off in both X and Y still passes with
    /// the default tolerance.
    /// </summary>
    internal static void AssertNear(Point expected, Point actual, double tolerance = 2)
    {
        Assert.True(Math.Abs(expected.X - actual.X) <= tolerance && Math.Abs(expected.Y - actual.Y) <= tolerance,
            $"väntade {expected}, fick {actual}");
    }
}
