/*
 * Handles user actions on building labels in the main window: a right-click menu for editing,
 * linking, unlinking and deleting, plus recoloring a label's descendants. Each link is a line on
 * the canvas. _lineConnections maps each line to its pair of labels, and each label also keeps its
 * own ConnectedLines list. Unlinking therefore has to update the canvas, _connectionLines,
 * _lineConnections and both labels' lists together. Every change ends with SaveApplicationState.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Bygdeinventering_Pro.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Bygdeinventering_Pro;

public partial class MainWindow
{
    #region Context menu

    /// <summary>
    /// The menu is rebuilt on every right-click, so the link and disconnect submenus show the
    /// current labels and lines.
    /// </summary>
    private void Label_RightClicked(object? sender, EventArgs e)
    {
        if (sender is not BuildingLabel label) return;

        var context = new ContextMenu();

        var edit = new MenuItem { Header = "Redigera..." };
        edit.Click += (_, _) => _ = EditLabelAsync(label);
        context.Items.Add(edit);
        context.Items.Add(new Separator());

        var linkMenu = new MenuItem { Header = "Länka med..." };
        foreach (var other in _labels.Where(l => l != label))
        {
            var item = new MenuItem { Header = other.LabelText };
            item.Click += (_, _) => LinkLabels(label, other);
            linkMenu.Items.Add(item);
        }
        context.Items.Add(linkMenu);

        if (label.ConnectedLines.Any())
        {
            var disconnect = new MenuItem { Header = "Koppla bort från..." };
            // A set, so several lines to the same label produce only one menu entry.
            var connectedLabels = new HashSet<BuildingLabel>();
            foreach (var line in label.ConnectedLines)
            {
                if (_lineConnections.TryGetValue(line, out var pair))
                    connectedLabels.Add(pair.From == label ? pair.To : pair.From);
            }
            foreach (var other in connectedLabels)
            {
                var item = new MenuItem { Header = other.LabelText };
                item.Click += (_, _) => UnlinkLabels(label, other);
                disconnect.Items.Add(item);
            }
            var separator = new Separator();
            var allItem = new MenuItem { Header = "Alla kopplingar" };
            allItem.Click += (_, _) => UnlinkAllLabels(label);
            disconnect.Items.Add(separator);
            disconnect.Items.Add(allItem);
            context.Items.Add(disconnect);
        }
        context.Items.Add(new Separator());

        var delete = new MenuItem { Header = "Radera" };
        delete.Click += (_, _) => _ = DeleteLabelAsync(label);
        context.Items.Add(delete);

        label.ContextMenu = context;
        context.Open(label);
    }
    #endregion

    #region Color propagation

    /// <summary>
    /// Walks down from source and recolors each line and child border, recursing into every child.
    /// A neighbour counts as a child only when its _parentOf entry is source; which end of the line
    /// it sits on does not matter. The visited set stops cycles, because Add returns false on a
    /// second visit.
    /// </summary>
    private void PropagateColorToDescendants(BuildingLabel source, Color color, HashSet<BuildingLabel> visited)
    {
        if (!visited.Add(source)) return;

        foreach (var line in source.ConnectedLines)
        {
            if (!_lineConnections.TryGetValue(line, out var pair)) continue;

            BuildingLabel child;
            // Lines to source's own parent, or to labels with no parent link to source, fall
            // through to continue and are left uncolored.
            if (pair.To == source && _parentOf.TryGetValue(pair.From, out var p1) && p1 == source)
                child = pair.From;
            else if (pair.From == source && _parentOf.TryGetValue(pair.To, out var p2) && p2 == source)
                child = pair.To;
            else
                continue;
            
            line.Stroke = new SolidColorBrush(color);
            child.CustomBorderColor = color;
            child.BorderBrush = new SolidColorBrush(color);
            PropagateColorToDescendants(child, color, visited);
        }
    }
    #endregion

    #region Unlink

    private void UnlinkLabels(BuildingLabel l1, BuildingLabel l2)
    {
        // Iterates over a copy because matching lines are removed from l1.ConnectedLines inside
        // the loop.
        foreach (var line in l1.ConnectedLines.ToList())
        {
            if (_lineConnections.TryGetValue(line, out var pair) &&
                ((pair.From == l1 && pair.To == l2) || (pair.From == l2 && pair.To == l1)))
            {
                mainCanvas.Children.Remove(line);
                _connectionLines.Remove(line);
                _lineConnections.Remove(line);
                l1.ConnectedLines.Remove(line);
                l2.ConnectedLines.Remove(line);
            }
        }
        // Guid.Parse throws if a UUID is not a valid GUID string.
        l1.UnlinkFrom(Guid.Parse(l2.UUID));
        l2.UnlinkFrom(Guid.Parse(l1.UUID));
        SaveApplicationState();
    }

    private void UnlinkAllLabels(BuildingLabel label)
    {
        // Copied for the same reason; the label's own list is cleared once, after the loop.
        foreach (var line in label.ConnectedLines.ToList())
        {
            if (_lineConnections.TryGetValue(line, out var pair))
            {
                var other = pair.From == label ? pair.To : pair.From;
                other.ConnectedLines.Remove(line);
                other.UnlinkFrom(Guid.Parse(label.UUID));
            }
            // A line is taken off the canvas and out of the maps even when it has no entry in
            // _lineConnections.
            mainCanvas.Children.Remove(line);
            _connectionLines.Remove(line);
            _lineConnections.Remove(line);
        }
        label.ConnectedLines.Clear();
        label.ClearLinks();
        SaveApplicationState();
    }
    #endregion

    #region Delete

    private async Task DeleteLabelAsync(BuildingLabel label)
    {
        if (!await ConfirmAsync(
            $"Vill du verkligen radera '{label.LabelText}'?",
            "Bekräfta radering"))
            return;

        // Removing all links first keeps any line or partner label from pointing at the deleted
        // label. UnlinkAllLabels also saves, so state is saved twice.
        UnlinkAllLabels(label);

        // IsInCanvas decides which container holds the label: the canvas, or the panel of unplaced
        // labels.
        if (label.IsInCanvas)
            mainCanvas.Children.Remove(label);
        else
            unplacedPanel.Children.Remove(label);

        _labels.Remove(label);
        SaveApplicationState();
    }
    #endregion
}
