/*
 * Builds the main window's whole control tree in code: a five-row root grid holding the menu bar,
 * the village toolbar, a work area (unplaced-buildings list beside a 2000×2000 canvas), a
 * clickable map toggle bar, and a hidden map panel in a zero-height last row. Named controls are
 * kept in fields and registered in one NameScope, which is attached to the window and completed
 * only after every registration.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Bygdeinventering_Pro.Controls;

namespace Bygdeinventering_Pro
{
    public partial class MainWindow : Window
    {
        private MenuItem menuToggleGrid;
        private MenuItem menuThemeLight;
        private MenuItem menuThemeDark;
        private Button btnNewBy;
        private ComboBox cmbSelectBy;
        /// <summary>
        /// Overlays the combo box with hit testing off, so clicks pass through to it.
        /// </summary>
        private TextBlock txtPlaceholder;
        private Button btnDeleteBy;
        private TextBlock txtCurrentBy;
        private StackPanel addButtonsPanel;
        /// <summary>
        /// Border rather than Button, so clicks arrive through PointerPressed.
        /// </summary>
        private Border btnAddHus;
        private Border btnAddTorp;
        private Border btnAddAgare;
        private StackPanel unplacedPanel;
        private Border toolbarBorder;
        private Border unplacedBorder;
        private Border mainCanvasBorder;
        private ViewportGrid viewportGrid;
        /// <summary>
        /// Top-left aligned with an absolute origin at 0,0, so any render transform on it acts from
        /// the canvas corner.
        /// </summary>
        private Border viewbox;
        private Canvas mainCanvas;
        private TextBlock txtMapToggle;
        private MapPanelHost mapPanelHost;

        /// <summary>
        /// Builds the window layout: menu bar, village toolbar,
        /// unplaced-buildings list, drawing canvas, map toggle bar
        /// and the (initially hidden) map panel.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Title = "Bygdeinventering Pro";
            Width = 1024;
            Height = 768;
            MinWidth = 800;
            MinHeight = 600;

            var rootGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,0")
            };
            Content = rootGrid;

            // ---------------- Menu bar ----------------
            var menu = new Menu();
            Grid.SetRow(menu, 0);
            rootGrid.Children.Add(menu);

            var arkivMenu = new MenuItem { Header = "_Arkiv" };
            var printItem = new MenuItem { Header = "_Skriv ut karta..." };
            printItem.Click += MenuItem_Print_Click;
            arkivMenu.Items.Add(printItem);
            arkivMenu.Items.Add(new Separator());
            var exitItem = new MenuItem { Header = "_Avsluta" };
            exitItem.Click += MenuItem_Exit_Click;
            arkivMenu.Items.Add(exitItem);
            menu.Items.Add(arkivMenu);

            var verktygMenu = new MenuItem { Header = "_Verktyg" };
            menuToggleGrid = new MenuItem { Name = "menuToggleGrid", Header = "_Släck rutnät" };
            nameScope.Register("menuToggleGrid", menuToggleGrid);
            menuToggleGrid.Click += MenuItem_ToggleGrid_Click;
            verktygMenu.Items.Add(menuToggleGrid);

            var temaMenu = new MenuItem { Header = "_Tema" };
            menuThemeLight = new MenuItem { Name = "menuThemeLight", Header = "_Ljust tema" };
            nameScope.Register("menuThemeLight", menuThemeLight);
            menuThemeLight.Click += MenuItem_ThemeLight_Click;
            temaMenu.Items.Add(menuThemeLight);
            menuThemeDark = new MenuItem { Name = "menuThemeDark", Header = "🌙 _Mörkt tema" };
            nameScope.Register("menuThemeDark", menuThemeDark);
            menuThemeDark.Click += MenuItem_ThemeDark_Click;
            temaMenu.Items.Add(menuThemeDark);
            verktygMenu.Items.Add(temaMenu);

            verktygMenu.Items.Add(new Separator());
            var exportItem = new MenuItem { Header = "📤 _Exportera data..." };
            exportItem.Click += MenuItem_Export_Click;
            verktygMenu.Items.Add(exportItem);
            var importItem = new MenuItem { Header = "📥 _Importera data..." };
            importItem.Click += MenuItem_Import_Click;
            verktygMenu.Items.Add(importItem);
            menu.Items.Add(verktygMenu);

            var hjalpMenu = new MenuItem { Header = "_Hjälp" };
            var functionsItem = new MenuItem { Header = "_Funktioner" };
            functionsItem.Click += MenuItem_Functions_Click;
            hjalpMenu.Items.Add(functionsItem);
            var manualItem = new MenuItem { Header = "_Manual" };
            manualItem.Click += MenuItem_Manual_Click;
            hjalpMenu.Items.Add(manualItem);
            hjalpMenu.Items.Add(new Separator());
            var aboutItem = new MenuItem { Header = "_Om Bygdeinventering Pro..." };
            aboutItem.Click += MenuItem_About_Click;
            hjalpMenu.Items.Add(aboutItem);
            menu.Items.Add(hjalpMenu);

            // ---------------- Village toolbar ----------------
            toolbarBorder = new Border
            {
                Background = SolidColorBrush.Parse("#F0F0F0"),
                BorderBrush = SolidColorBrush.Parse("#CCCCCC"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            Grid.SetRow(toolbarBorder, 1);
            rootGrid.Children.Add(toolbarBorder);

            var toolbarGrid = new Grid
            {
                Margin = new Thickness(10),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            toolbarBorder.Child = toolbarGrid;

            var byPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            Grid.SetColumn(byPanel, 0);
            toolbarGrid.Children.Add(byPanel);

            btnNewBy = new Button
            {
                Name = "btnNewBy",
                Content = "Ny by",
                Padding = new Thickness(10, 5, 10, 5)
            };
            nameScope.Register("btnNewBy", btnNewBy);
            btnNewBy.Click += BtnNewBy_Click;
            byPanel.Children.Add(btnNewBy);

            var comboHost = new Panel { Width = 160 };
            byPanel.Children.Add(comboHost);

            cmbSelectBy = new ComboBox
            {
                Name = "cmbSelectBy",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                DisplayMemberBinding = new Binding("By_Namn")
            };
            nameScope.Register("cmbSelectBy", cmbSelectBy);
            cmbSelectBy.SelectionChanged += CmbSelectBy_SelectionChanged;
            comboHost.Children.Add(cmbSelectBy);

            txtPlaceholder = new TextBlock
            {
                Name = "txtPlaceholder",
                Text = "Välj by",
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Foreground = SolidColorBrush.Parse("#808080")
            };
            nameScope.Register("txtPlaceholder", txtPlaceholder);
            comboHost.Children.Add(txtPlaceholder);

            btnDeleteBy = new Button
            {
                Name = "btnDeleteBy",
                Content = "Ta bort by",
                Padding = new Thickness(10, 5, 10, 5)
            };
            nameScope.Register("btnDeleteBy", btnDeleteBy);
            btnDeleteBy.Click += BtnDeleteBy_Click;
            byPanel.Children.Add(btnDeleteBy);

            txtCurrentBy = new TextBlock
            {
                Name = "txtCurrentBy",
                Text = "Ingen by vald",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameScope.Register("txtCurrentBy", txtCurrentBy);
            Grid.SetColumn(txtCurrentBy, 1);
            toolbarGrid.Children.Add(txtCurrentBy);

            addButtonsPanel = new StackPanel
            {
                Name = "addButtonsPanel",
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            nameScope.Register("addButtonsPanel", addButtonsPanel);
            Grid.SetColumn(addButtonsPanel, 2);
            toolbarGrid.Children.Add(addButtonsPanel);

            btnAddHus = CreateAddButton("btnAddHus", "Lägg till hus");
            nameScope.Register("btnAddHus", btnAddHus);
            addButtonsPanel.Children.Add(btnAddHus);

            btnAddTorp = CreateAddButton("btnAddTorp", "Lägg till torp");
            nameScope.Register("btnAddTorp", btnAddTorp);
            addButtonsPanel.Children.Add(btnAddTorp);

            btnAddAgare = CreateAddButton("btnAddAgare", "Lägg till ägare");
            nameScope.Register("btnAddAgare", btnAddAgare);
            addButtonsPanel.Children.Add(btnAddAgare);

            // ---------------- Work area ----------------
            var workGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("220,*")
            };
            Grid.SetRow(workGrid, 2);
            rootGrid.Children.Add(workGrid);

            unplacedBorder = new Border
            {
                Background = SolidColorBrush.Parse("#FAFAFA"),
                BorderBrush = SolidColorBrush.Parse("#CCCCCC"),
                BorderThickness = new Thickness(0, 0, 1, 0)
            };
            Grid.SetColumn(unplacedBorder, 0);
            workGrid.Children.Add(unplacedBorder);

            var unplacedDock = new DockPanel();
            unplacedBorder.Child = unplacedDock;

            var unplacedHeader = new TextBlock
            {
                Text = "Oplacerade byggnader",
                FontWeight = FontWeight.Bold,
                FontSize = 12,
                Margin = new Thickness(10, 10, 10, 5),
                TextAlignment = TextAlignment.Center
            };
            DockPanel.SetDock(unplacedHeader, Dock.Top);
            unplacedDock.Children.Add(unplacedHeader);

            var unplacedScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            unplacedDock.Children.Add(unplacedScroll);

            unplacedPanel = new StackPanel
            {
                Name = "unplacedPanel",
                Margin = new Thickness(10),
                Background = SolidColorBrush.Parse("#00FFFFFF"),
                MinHeight = 500,
                Spacing = 0
            };
            nameScope.Register("unplacedPanel", unplacedPanel);
            unplacedScroll.Content = unplacedPanel;

            mainCanvasBorder = new Border
            {
                Name = "mainCanvasBorder",
                ClipToBounds = true
            };
            nameScope.Register("mainCanvasBorder", mainCanvasBorder);
            Grid.SetColumn(mainCanvasBorder, 1);
            workGrid.Children.Add(mainCanvasBorder);

            var canvasHost = new Panel();
            mainCanvasBorder.Child = canvasHost;

            viewportGrid = new ViewportGrid
            {
                Name = "viewportGrid",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            nameScope.Register("viewportGrid", viewportGrid);
            canvasHost.Children.Add(viewportGrid);

            viewbox = new Border
            {
                Name = "viewbox",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute)
            };
            nameScope.Register("viewbox", viewbox);
            canvasHost.Children.Add(viewbox);

            mainCanvas = new Canvas
            {
                Name = "mainCanvas",
                Width = 2000,
                Height = 2000,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Background = SolidColorBrush.Parse("#00FFFFFF")
            };
            nameScope.Register("mainCanvas", mainCanvas);
            viewbox.Child = mainCanvas;

            // ---------------- Map toggle bar ----------------
            var mapToggleBar = new Border
            {
                Background = SolidColorBrush.Parse("#E8F0F8"),
                BorderBrush = SolidColorBrush.Parse("#99AABB"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetRow(mapToggleBar, 3);
            mapToggleBar.PointerPressed += MapToggleBar_PointerPressed;
            rootGrid.Children.Add(mapToggleBar);

            var mapToggleGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                Margin = new Thickness(0, 3, 0, 3)
            };
            mapToggleBar.Child = mapToggleGrid;

            txtMapToggle = new TextBlock
            {
                Name = "txtMapToggle",
                Text = "▲  Visa karta (Lantmäteriet)  ▲",
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = SolidColorBrush.Parse("#336699"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameScope.Register("txtMapToggle", txtMapToggle);
            Grid.SetColumn(txtMapToggle, 1);
            mapToggleGrid.Children.Add(txtMapToggle);

            // ---------------- Map panel ----------------
            mapPanelHost = new MapPanelHost
            {
                Name = "mapPanelHost",
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            nameScope.Register("mapPanelHost", mapPanelHost);
            Grid.SetRow(mapPanelHost, 4);
            rootGrid.Children.Add(mapPanelHost);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Creates one of the bordered "add" buttons in the toolbar.
        /// </summary>
        private Border CreateAddButton(string name, string text)
        {
            var button = new Border
            {
                Name = name,
                Background = SolidColorBrush.Parse("#DDDDDD"),
                BorderBrush = SolidColorBrush.Parse("#999999"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10, 5, 10, 5),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = Brushes.Black,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // All three add buttons share this one handler.
            button.PointerPressed += AddBtn_PointerPressed;
            return button;
        }
    }
}
