/*
 * One photo entry: the caption and comments are stored, while the image path and status colour
 * live only in memory.
 */
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Media;

namespace Bygdeinventering_Pro.Models
{
    public class PhotoData
    {
        public string OriginalFileName { get; set; } // Original filename with extension
        public string ImageData { get; set; }
        public string Caption { get; set; } = "";
        public string BuildingComment { get; set; } = "";
        public string PhotoComment { get; set; } = "";

        /// <summary>
        /// These three are left out of JSON serialization, so after loading they hold their
        /// defaults until they are set again.
        /// </summary>
        [JsonIgnore]
        public string ImageFileName { get; set; } = "";
        [JsonIgnore]
        public string ImagePath { get; set; } = "";
        [JsonIgnore]
        public Color StatusColor { get; set; } = Color.Parse("Red");
    }
}
