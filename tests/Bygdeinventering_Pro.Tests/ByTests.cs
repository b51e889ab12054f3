/*
 * Runs the main window headless and drives it as a user would to check villages. Covered are
 * creating, switching and deleting villages, restoring saved state after a restart, and exporting
 * and importing archives. Each test starts from an emptied data folder through UI.Open, except the
 * restart test, which reopens with the existing data. The Archive helper builds a zip by hand so
 * that import can be tested with file names and UUIDs that contain folder parts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Bygdeinventering_Pro.Controls;
using Bygdeinventering_Pro.Models;
using Bygdeinventering_Pro.Serialization;
using System.IO.Compression;
using System.Text.Json;

namespace Bygdeinventering_Pro.Tests;

public class ByTests
{
    [AvaloniaFact]
    public void New_village_is_made_and_selected_and_bad_names_are_refused()
    {
        // Creating a village also makes it the current one, which hides the placeholder.
        var w = UI.OpenWithBy("Norrby");
        Assert.Equal("Norrby", w.Named<TextBlock>("txtCurrentBy").Text);
        Assert.Equal("Norrby", (w.Named<ComboBox>("cmbSelectBy").SelectedItem as By)?.By_Namn);
        Assert.False(w.Named<TextBlock>("txtPlaceholder").IsVisible);

        // A name of only spaces is refused with a message.
        UI.NewBy(w, "  ");
        Assert.True(w.LastDialog().Shows("Ange ett namn"));
        w.Answer(null, "OK");
        // A name that differs from an existing one only in case counts as a duplicate.
        UI.NewBy(w, "norrby");
        Assert.True(w.LastDialog().Shows("finns redan"));
        w.Answer(null, "OK");
        Assert.Single(w.Named<ComboBox>("cmbSelectBy").Items);
    }

    [AvaloniaFact]
    public void Switching_villages_shows_each_ones_own_buildings()
    {
        var w = UI.OpenWithBy("Norrby");
        w.AddByClick("btnAddHus");
        // The new village becomes current and starts with an empty panel.
        UI.NewBy(w, "Söderby");
        Assert.Empty(w.Unplaced());
        w.AddByClick("btnAddTorp");

        var combo = w.Named<ComboBox>("cmbSelectBy");
        // Index 0 is the first village created and index 1 the second.
        combo.SelectedIndex = 0;
        Assert.Equal("Norrby", w.Named<TextBlock>("txtCurrentBy").Text);
        Assert.Equal(new[] { "Hus 1" }, w.Unplaced().Select(l => l.LabelText));
        combo.SelectedIndex = 1;
        Assert.Equal(new[] { "Torp 1" }, w.Unplaced().Select(l => l.LabelText));
    }

    [AvaloniaFact]
    public void Deleting_a_village_asks_first_and_leaves_the_remaining_one_current()
    {
        var w = UI.Open();
        w.ClickButton("Ta bort by");
        Assert.True(w.LastDialog().Shows("Ingen by är vald"));
        w.Answer(null, "OK");

        UI.NewBy(w, "Norrby");
        UI.NewBy(w, "Söderby");
        w.AddByClick("btnAddHus");
        // Finds the file of the current village, Söderby, by the building it holds, so that its
        // removal can be checked after deletion.
        var file = Directory.GetFiles(UI.DataFolder, "by_*.json").Single(f => File.ReadAllText(f).Contains("Hus 1"));

        w.ClickButton("Ta bort by");
        // Answering no keeps both villages.
        w.Answer(null, "Nej");
        Assert.Equal(2, w.Named<ComboBox>("cmbSelectBy").ItemCount);

        w.ClickButton("Ta bort by");
        w.Answer(null, "Ja");
        // Once Söderby is deleted, Norrby becomes current, and its panel is empty because it never
        // got a building.
        Assert.Equal("Norrby", w.Named<TextBlock>("txtCurrentBy").Text);
        Assert.Equal(1, w.Named<ComboBox>("cmbSelectBy").ItemCount);
        Assert.Empty(w.Unplaced());
        Assert.False(File.Exists(file));
    }

    [AvaloniaFact]
    public void A_restart_brings_back_labels_positions_panel_links_photo_and_theme()
    {
        var w = UI.OpenWithBy("Norrby");
        var hus = w.AddByClick("btnAddHus");
        var torp = w.AddByDrag("btnAddTorp", w.Center(w.Named<Border>("mainCanvasBorder")));
        w.ClickLabelMenu(torp, "Länka med...", "Hus 1");
        w.AddPhotos(torp, new[] { UI.MakePng() });
        w.ClickMenu("🌙 _Mörkt tema");
        // Switches the running app back to light so the dark theme asserted after the restart can
        // only come from saved state.
        Application.Current!.RequestedThemeVariant = ThemeVariant.Light;

        // keepData keeps the data folder, so the new window loads what the first one saved.
        var again = UI.Open(keepData: true);
        Assert.Equal("Norrby", again.Named<TextBlock>("txtCurrentBy").Text);
        Assert.Equal(new[] { "Hus 1" }, again.Unplaced().Select(l => l.LabelText));
        var back = again.Placed().Single();
        Assert.Equal(torp.UUID, back.UUID);
        Assert.Equal(Canvas.GetLeft(torp), Canvas.GetLeft(back));
        Assert.Equal(Canvas.GetTop(torp), Canvas.GetTop(back));
        Assert.Equal(torp.CustomBorderColor, back.CustomBorderColor);
        Assert.Equal(1, again.LineCount());
        // The link made from the torp's menu is stored on the torp and points at the house.
        Assert.Equal(Guid.Parse(hus.UUID), Assert.Single(back.LinkedUUIDs));
        Assert.True(File.Exists(back.Photos.Single().ImagePath));
        Assert.IsType<Image>(Thumbnail(back).Child);
        Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
        // Puts the theme back to light, since Application.Current is shared by all later tests.
        again.ClickMenu("_Ljust tema");
    }

    [AvaloniaFact]
    public void Export_then_import_into_an_empty_data_folder_brings_the_villages_back()
    {
        var w = UI.OpenWithBy("Norrby");
        w.AddByClick("btnAddHus");
        UI.NewBy(w, "Söderby");
        w.AddByClick("btnAddTorp");
        var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        w.ExportData(zip);

        var empty = UI.Open();
        empty.ImportData(zip);
        // A second import of the same archive must not add the villages again, which the count of
        // two names below confirms.
        empty.ImportData(zip);

        var combo = empty.Named<ComboBox>("cmbSelectBy");
        Assert.Equal(new[] { "Norrby", "Söderby" }, combo.Items.OfType<By>().Select(b => b.By_Namn));
        Assert.Equal(new[] { "Hus 1" }, empty.Unplaced().Select(l => l.LabelText));
        combo.SelectedIndex = 1;
        Assert.Equal(new[] { "Torp 1" }, empty.Unplaced().Select(l => l.LabelText));

        // Namn med mappdelar skriver ingenting utanför datamappen
        Assert.Throws<InvalidDataException>(() => empty.ImportData(Archive("../utanfor.json", Guid.NewGuid().ToString())));
        Assert.False(File.Exists(Path.Combine(UI.DataFolder, "..", "utanfor.json")));
        Assert.Equal(2, combo.ItemCount);
        // Here the file name is plain but the building UUID contains a folder part, and the photo
        // written from it must still land directly in the data folder.
        empty.ImportData(Archive("by_fjarr.json", "../foto"));
        // Index 2 is the imported Fjärrby.
        combo.SelectedIndex = 2;
        var photo = empty.Label("Hus 1").Photos.Single();
        Assert.Equal(UI.DataFolder, Path.GetDirectoryName(photo.ImagePath));
        Assert.True(File.Exists(photo.ImagePath));
    }

    // Ett arkiv med byn Fjärrby i filen filnamn och en byggnad med ett foto
    private static string Archive(string filnamn, string uuid)
    {
        var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        // The archive is disposed when the method returns, which completes the zip before the
        // caller opens the path.
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        void Write(string name, object value)
        {
            using var stream = archive.CreateEntry(name).Open();
            // Uses the app's own options so that Point and Size go through the same converters the
            // app reads with.
            JsonSerializer.Serialize(stream, value, ByProject.JsonOptions);
        }
        Write("appstate.json", new AppState { Byar = { new By { By_Namn = "Fjärrby", Filnamn = filnamn } } });
        var photo = new PhotoData { OriginalFileName = "a.png", ImageData = Convert.ToBase64String(File.ReadAllBytes(UI.MakePng())) };
        // The photo is stored inline as base64, as in an exported archive.
        Write(filnamn, new ByProject { Buildings = { new BuildingData { UUID = uuid, LabelText = "Hus 1", Photos = { photo } } } });
        return zip;
    }

    /// <summary>
    /// Expects the label's child to be a Grid holding exactly one Border named ThumbnailBorder;
    /// Single throws otherwise.
    /// </summary>
    private static Border Thumbnail(BuildingLabel label) =>
        ((Grid)label.Child!).Children.OfType<Border>().Single(b => b.Name == "ThumbnailBorder");
}
