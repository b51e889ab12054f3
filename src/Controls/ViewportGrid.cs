/*
 * Draws a white background and a light grey square grid with 50-unit spacing scaled by Zoom,
 * shifted by PanX and PanY. All four styled properties trigger a redraw when they change.
 * Rendering stops after the background when the grid is hidden, the control has no size, or the
 * spacing drops below 2.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Bygdeinventering_Pro.Controls
{
    /// <summary>
    /// Lättvikts-kontroll som ritar ett cm-rutnät direkt som GPU-primitiva
    /// (DrawLine). Tusentals linjer renderas med hårdvaruacceleration.
    /// </summary>
    public class ViewportGrid : Control
    {
        public static readonly StyledProperty<double> PanXProperty =
            AvaloniaProperty.Register<ViewportGrid, double>(nameof(PanX), 0.0);

        public static readonly StyledProperty<double> PanYProperty =
            AvaloniaProperty.Register<ViewportGrid, double>(nameof(PanY), 0.0);

        public static readonly StyledProperty<double> ZoomProperty =
            AvaloniaProperty.Register<ViewportGrid, double>(nameof(Zoom), 1.0);

        public static readonly StyledProperty<bool> GridVisibleProperty =
            AvaloniaProperty.Register<ViewportGrid, bool>(nameof(GridVisible), true);

        static ViewportGrid()
        {
            // Any change to these four properties invalidates the visual, so Render runs again.
            AffectsRender<ViewportGrid>(PanXProperty, PanYProperty, ZoomProperty, GridVisibleProperty);
        }

        public double PanX
        {
            get => GetValue(PanXProperty);
            set => SetValue(PanXProperty, value);
        }

        public double PanY
        {
            get => GetValue(PanYProperty);
            set => SetValue(PanYProperty, value);
        }

        public double Zoom
        {
            get => GetValue(ZoomProperty);
            set => SetValue(ZoomProperty, value);
        }

        public bool GridVisible
        {
            get => GetValue(GridVisibleProperty);
            set => SetValue(GridVisibleProperty, value);
        }

        public override void Render(DrawingContext context)
        {
            double w = Bounds.Width;
            double h = Bounds.Height;

            // Bakgrund i panelens färg
            context.FillRectangle(Brushes.White, new Rect(0, 0, w, h));

            if (!GridVisible || w <= 0 || h <= 0)
                return;

            // Skärm-avstånd mellan rutnätslinjerna
            double spacing = 50.0 * Zoom;
            // For example, Zoom 0.03 gives a spacing of 1.5, so only the background is drawn.
            if (spacing < 2.0)
                return; // för små rutor - rita inget

            // Enhetligt färgtema för rutnätet (ljusgrå)
            var penBrush = new SolidColorBrush(Color.FromRgb(210, 210, 210));
            var pen      = new Pen(penBrush, 0.8);

            // Rita varje rutnätslinje som separat GPU DrawLine
            double offsetX = (PanX % spacing + spacing) % spacing;
            double offsetY = (PanY % spacing + spacing) % spacing;

            // The loop starts one spacing before the offset and runs to w + spacing, so edge lines
            // are never missing. With offset 20, spacing 50 and w 200, x goes -30, 20, 70, 120,
            // 170, 220.
            for (double x = offsetX - spacing; x <= w + spacing; x += spacing)
                context.DrawLine(pen, new Point(x, 0), new Point(x, h));

            for (double y = offsetY - spacing; y <= h + spacing; y += spacing)
                context.DrawLine(pen, new Point(0, y), new Point(w, y));
        }
    }
}
