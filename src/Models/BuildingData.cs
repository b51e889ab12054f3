/*
 * A building's state is held here in storable types that mirror BuildingLabel: colours split into
 * ARGB integers, position and size as values, and linked labels as GUIDs. The model has no
 * behaviour and only carries values between the label and saved state.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Bygdeinventering_Pro.Controls;

namespace Bygdeinventering_Pro.Models
{
    public class BuildingData
    {
        /// <summary>
        /// UUID is a string, while LinkedUUIDs holds Guid values.
        /// </summary>
        public string UUID { get; set; }
        public int ByggId { get; set; } = 0;
        public string LabelText { get; set; }
        public Point Position { get; set; }
        public Size Size { get; set; }

        // Border & background colors (stored as ARGB components)
        public int BorderA { get; set; }
        public int BorderR { get; set; }
        public int BorderG { get; set; }
        public int BorderB { get; set; }
        public int BgA { get; set; }
        public int BgR { get; set; }
        public int BgG { get; set; }
        public int BgB { get; set; }

        public List<PhotoData> Photos { get; set; } = new List<PhotoData>();
        /// <summary>
        /// Has no initializer, so it stays null unless it is set.
        /// </summary>
        public List<Guid> LinkedUUIDs { get; set; }

        public string GpsNorth { get; set; } = "";
        public string GpsEast { get; set; } = "";
        public string AttGora { get; set; } = "";
        public string Fritext { get; set; } = "";
        public string Fran { get; set; } = "";
        public string Till { get; set; } = "";
        public string By { get; set; } = "";
        public bool Klar { get; set; } = false;
        public bool IsInCanvas { get; set; }
    }
}
