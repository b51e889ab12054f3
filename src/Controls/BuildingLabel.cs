using System;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using Bygdeinventering_Pro.Models;

namespace Bygdeinventering_Pro.Controls
{
    public class BuildingLabel : Border
    {
        private static readonly Dictionary<string, (Color Border, Color Bg)> TypeColors = new()
        {
            { "Stengrund", (Color.FromRgb(0x96, 0x96, 0x96), Color.FromRgb(0xFF, 0xFF, 0xF0)) },
            { "Trabebyggelse", (Color.FromRgb(0x00, 0x64, 0x8C), Color.FromRgb(0xFF, 0xFF, 0xF0)) },
            { "Skärstensbyggelse", (Color.FromRgb(0x96, 0x00, 0x96), Color.FromRgb(0xFF, 0xFF, 0xF0)) },
            { "Timmerbyggelse (grop\u00A0och\u00A0grund)", (Color.FromRgb(0x00, 0x96, 0x00), Color.FromRgb(0xFF, 0xFF, 0xF0)) },
            { "Timmerbyggelse (trästock)", (Color.FromRgb(0xFF, 0x64, 0x64), Color.FromRgb(0xFF, 0xFF, 0xF0)) },
            { "Skifferbyggelse", (Color.FromRgb(0xFF, 0xC0, 0x80), Color.FromRgb(0xFF, 0xFF, 0xF0)) },
        };

        public string UUID { get; set; } = Guid.NewGuid().ToString();

        public int ByggId { get; set; } = 0;

        public bool Klar { get; set; } = false;

        public string LabelText { get; set; }

        public bool IsInCanvas => Parent is Canvas;

        public List<string> GetLinkedUUIDs()
        {
            return _linkedUUIDs.ConvertAll(g => g.ToString());
        }

        public Color CustomBorderColor { get; set; }
        public Color CustomBackgroundColor { get; set; }

        public List<PhotoData> Photos { get; set; } = new List<PhotoData>();

        // Additional building information fields
        public string GpsNorth { get; set; } = "";
        public string GpsEast { get; set; } = "";
        public string AttGora { get; set; } = "";
        public string Fritext { get; set; } = "";
        public string Fran { get; set; } = "";
        public string Till { get; set; } = "";
        public string By { get; set; } = "";

        public BuildingLabel() { }

        public void UpdateStatusBoxes()
        {
            if (Child is Grid g)
            {
                var statusGrid = g.Children[2] as Grid;
                if (statusGrid != null)
                {
                    statusGrid.Children.Clear();
                    statusGrid.ColumnDefinitions.Clear();

                    int count = Photos.Count;
                    if (count <= 0) return;

                    for (int i = 0; i < count; i++)
                    {
                        statusGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                    }

                    for (int i = 0; i < count; i++)
                    {
                        var box = new Border
                        {
                            Background = new SolidColorBrush(Photos[i].StatusColor),
                            MinHeight = 5,
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
                        };
                        Grid.SetColumn(box, i);
                        statusGrid.Children.Add(box);
                    }
                }
            }
        }

        private readonly List<Guid> _linkedUUIDs = new List<Guid>();
        public IReadOnlyList<Guid> LinkedUUIDs => _linkedUUIDs;

        public void LinkTo(Guid otherUuid)
        {
            if (!_linkedUUIDs.Contains(otherUuid))
                _linkedUUIDs.Add(otherUuid);
        }


        public void UnlinkFrom(Guid otherUuid)
        {
            _linkedUUIDs.Remove(otherUuid);
        }


        public void ClearLinks()
        {
            _linkedUUIDs.Clear();
        }

        public Color GetTypeBorderColor()
        {
            return GetTypeColorCore(0);
        }

        public Color GetTypeBackgroundColor()
        {
            return GetTypeColorCore(1);
        }

        private Color GetTypeColorCore(int idx)
        {
            if (LabelText != null)
            {
                int trimIndex = LabelText.IndexOf("---");
                string key = trimIndex >= 0
                    ? LabelText.Substring(trimIndex + 3).Trim()
                    : LabelText.Trim();

                if (TypeColors.TryGetValue(key, out var colors))
                    return idx == 0 ? colors.Border : colors.Bg;
            }
            return idx == 0 ? CustomBorderColor : CustomBackgroundColor;
        }
    }
}
