/*
 * Opens a label's edit card through its context menu and checks how edits reach the label. Covered
 * are name validation, the fields of a building card and an owner card, photo captions and
 * deletion, showing on the map and printing. The card is an owned window of the main window, so
 * whether it is still open is read from OwnedWindows.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Bygdeinventering_Pro.Controls;

namespace Bygdeinventering_Pro.Tests;

public class EditCardTests
{
    [AvaloniaFact]
    public void Edited_name_and_fields_show_on_the_label_and_an_empty_name_is_refused()
    {
        var w = UI.OpenWithBy();
        var hus = w.AddByClick("btnAddHus");
        var card = w.OpenEditCard(hus);

        // A name of only whitespace keeps the card open and leaves the label text unchanged.
        card.Field("Namn:").Text = " ";
        card.ClickButton("OK");
        Assert.Contains(card, w.OwnedWindows);
        Assert.Equal("Hus 1", hus.LabelText);

        card.Field("Namn:").Text = "Hus Stugan";
        card.Field("By:").Text = "Norrby";
        card.Field("ByggId:").Text = "12";
        card.Field("North:").Text = "6580000";
        card.Field("East:").Text = "674000";
        card.Field("Att göra:").Text = "Byt tak";
        card.Field("Fritext:").Text = "Gammal lada";
        // The card has exactly one check box; Single fails if that changes.
        card.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        card.ClickButton("OK");

        Assert.DoesNotContain(card, w.OwnedWindows);
        Assert.Equal("Hus Stugan", hus.LabelText);
        Assert.Equal(12, hus.ByggId);
        Assert.Equal("Norrby", hus.By);
        Assert.True(hus.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Hus Stugan"));
        // The four status boxes on the label, in order, after every field above has been filled
        // and the box checked.
        Assert.Equal(new[] { Colors.LimeGreen, Colors.DodgerBlue, Colors.Red, Colors.Black }, StatusColors(hus));
    }

    [AvaloniaFact]
    public void The_owner_card_has_Fran_and_Till_instead_of_the_building_fields()
    {
        var w = UI.OpenWithBy();
        var agare = w.AddByClick("btnAddAgare");
        var card = w.OpenEditCard(agare);

        // The owner card shows Från and Till and leaves out By and North.
        Assert.True(card.Shows("Från:") && card.Shows("Till:"));
        Assert.False(card.Shows("By:") || card.Shows("North:"));
        card.Field("Från:").Text = "1850";
        card.Field("Till:").Text = "1902";
        card.ClickButton("OK");

        Assert.Equal(("1850", "1902"), (agare.Fran, agare.Till));
    }

    [AvaloniaFact]
    public void A_photo_is_added_its_caption_edited_and_deleted()
    {
        var w = UI.OpenWithBy();
        var hus = w.AddByClick("btnAddHus");
        w.AddPhotos(hus, new[] { UI.MakePng() });
        Assert.IsType<Image>(Thumbnail(hus).Child);

        var card = w.OpenEditCard(hus);
        Assert.Single(card.GetLogicalDescendants().OfType<Image>());
        card.ClickButton("Redigera");
        // Redigera opens a caption dialog, and Answer types into its first text box before
        // pressing OK.
        card.Answer("Ladugården", "OK");
        Assert.Equal("Ladugården", hus.Photos.Single().Caption);
        Assert.True(card.Shows("Ladugården"));

        // Deleting a photo here asks nothing and clears the card's image, the label's photo list
        // and its thumbnail.
        card.ClickButton("Radera");
        Assert.Empty(hus.Photos);
        Assert.Empty(card.GetLogicalDescendants().OfType<Image>());
        Assert.Null(Thumbnail(hus).Child);
    }

    [AvaloniaFact]
    public void Show_on_map_needs_coordinates_and_then_opens_the_map_panel()
    {
        var w = UI.OpenWithBy();
        var card = w.OpenEditCard(w.AddByClick("btnAddHus"));

        // Without North and East, the map is not opened and a message names the missing fields.
        card.ClickButton("🗺 Visa på karta");
        Assert.True(w.LastDialog().Shows("Ange North och East (SWEREF 99 TM) först."));
        w.Answer(null, "OK");
        Assert.False(w.Named<Control>("mapPanelHost").IsVisible);

        card.Field("North:").Text = "6580000";
        card.Field("East:").Text = "674000";
        card.ClickButton("🗺 Visa på karta");
        Assert.True(w.Named<Control>("mapPanelHost").IsVisible);
        Assert.Contains("Dölj karta", w.Named<TextBlock>("txtMapToggle").Text);
    }

    [AvaloniaFact]
    public void Print_opens_the_cards_info_window()
    {
        var w = UI.OpenWithBy();
        var card = w.OpenEditCard(w.AddByClick("btnAddHus"));

        card.ClickButton("Skriv ut");

        // The info window is owned by the card, not by the main window.
        var info = card.LastDialog();
        Assert.Equal("Info – Hus 1", info.Title);
        Assert.True(info.Shows("Byggnadsinformation"));
    }

    private static Border Thumbnail(BuildingLabel label) =>
        ((Grid)label.Child!).Children.OfType<Border>().Single(b => b.Name == "ThumbnailBorder");

    /// <summary>
    /// Expects exactly one StackPanel in the label, whose children are all Borders with solid-color
    /// backgrounds.
    /// </summary>
    private static IEnumerable<Color> StatusColors(BuildingLabel label) =>
        label.GetLogicalDescendants().OfType<StackPanel>().Single().Children
            .Select(b => ((ISolidColorBrush)((Border)b).Background!).Color);
}
