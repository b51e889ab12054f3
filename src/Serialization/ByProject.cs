using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Bygdeinventering_Pro.Models;

namespace Bygdeinventering_Pro.Serialization
{
    /// <summary>
    /// Sparad form av en by: dess byggnader. Sparas i en egen fil (By.Filnamn) bredvid appstate.json.
    /// </summary>
    public class ByProject
    {
        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Converters = { new PointJsonConverter(), new SizeJsonConverter() }
        };

        public List<BuildingData> Buildings { get; set; } = new();
    }

    /// <summary>
    /// Roten i appstate.json: byarna, den aktuella byns namn och temat.
    /// </summary>
    public class AppState
    {
        public List<By> Byar { get; set; } = new();
        public string? CurrentBy { get; set; }
        public bool IsDarkTheme { get; set; }
    }

    // Avalonias Point och Size saknar publika set-egenskaper och läses annars tillbaka som 0,0
    public class PointJsonConverter : JsonConverter<Point>
    {
        public override Point Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var v = JsonSerializer.Deserialize<double[]>(ref reader, options)!;
            return new Point(v[0], v[1]);
        }

        public override void Write(Utf8JsonWriter writer, Point value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, new[] { value.X, value.Y }, options);
        }
    }

    public class SizeJsonConverter : JsonConverter<Size>
    {
        public override Size Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var v = JsonSerializer.Deserialize<double[]>(ref reader, options)!;
            return new Size(v[0], v[1]);
        }

        public override void Write(Utf8JsonWriter writer, Size value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, new[] { value.Width, value.Height }, options);
        }
    }
}
