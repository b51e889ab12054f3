/*
 * Keeps a label's own UUID and the set of label UUIDs it links to, and chooses its border and
 * background colors. The colors come from a table keyed by the building type written in the label
 * text, with the label's custom colors used when no type matches. Links are held only on this
 * label: linking, unlinking or clearing never touches the other label's list.
 */
using System;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using Bygdeinventering_Pro.Models;

namespace Bygdeinventering_Pro.Controls
{
    public partial class BuildingLabel : Border
    {
        /// <summary>
        /// Border and background colors per building type. Lookup uses the dictionary's default
        /// ordinal comparer, so a key must match exactly, including case and the non-breaking
        /// spaces escaped in one of the names.
        /// </summary>
        private static readonly Dictionary<string, (Color Border, Color Bg)> TypeColors = new()
        {
            { "Stengrund", (Color.FromRgb(0x96, 0x96, 0x96), Color.FromRgb(0xFF, 0xFF, 0xF0)) },
            { "Trabebyggelse", (Color.FromRgb(0x00, 0x64, 0x8C), Color.FromRgb(0xFF, 0xFF, 0xF0)) },
            { "Skärstensbyggelse", (Color.FromRgb(0x96, 0x00, 0x96), Color.FromRgb(0xFF, 0xFF, 0xF0)) },
            { "Timmerbyggelse (grop\u00A0och\u00A0grund)", (Color.FromRgb(0x00, 0x96, 0x00), Color.FromRgb(0xFF, 0xFF, 0xF0)) },
            { "Timmerbyggelse (trästock)", (Color.FromRgb(0xFF, 0x64, 0x64), Color.FromRgb(0xFF, 0xFF, 0xF0)) },
            { "Skifferbyggelse", (Color.FromRgb(0xFF, 0xC0, 0x80), Color.FromRgb(0xFF, 0xFF, 0xF0)) },
        };

        /// <summary>
        /// Starts as a fresh GUID string in the default hyphenated form; other labels store it
        /// parsed as a Guid in their link lists.
        /// </summary>
        public string UUID { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// String forms of the linked GUIDs, in the order they were linked.
        /// </summary>
        public List<string> GetLinkedUUIDs()
        {
            return _linkedUUIDs.ConvertAll(g => g.ToString());
        }

        public BuildingLabel() { }

        private readonly List<Guid> _linkedUUIDs = new List<Guid>();
        public IReadOnlyList<Guid> LinkedUUIDs => _linkedUUIDs;

        /// <summary>
        /// Adding a GUID that is already present does nothing, so the list never holds duplicates.
        /// </summary>
        public void LinkTo(Guid otherUuid)
        {
            if (!_linkedUUIDs.Contains(otherUuid))
                _linkedUUIDs.Add(otherUuid);
        }


        /// <summary>
        /// Removing a GUID that is not linked does nothing.
        /// </summary>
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

        /// <summary>
        /// idx 0 gives the border color and any other value the background. Only the text after the
        /// first "---" is used as the type, trimmed: "Hus 1 --- Stengrund" gives the key
        /// "Stengrund". Text without "---" is trimmed and used whole.
        /// </summary>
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
            // Reached when LabelText is null or its type is not in the table.
            return idx == 0 ? CustomBorderColor : CustomBackgroundColor;
        }
    }
}
