/*
 * Collects seven tank dimensions, an orientation and three drawing options in a modal dialog, and
 * re-renders a scaled, dimensioned preview on every edit. The constructor builds every control in
 * code and routes each text, focus, selection and checkbox change into Refresh. Refresh parses and
 * validates the fields, stores them in Values, and pushes them into the preview together with the
 * active field index, the orientation and the centerline flag, then invalidates it. In OnRender
 * the preview redraws the shell and both dished heads from those pushed fields and highlights the
 * dimension for the active field. Draw closes the dialog with a true result only when Refresh
 * reports valid input.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalsaLio;

internal sealed class TankProfileWindow : Window
{
    /// <summary>
    /// Indexed in the same order as names, descriptions, the defaults and Values; index 0 is ID, 5
    /// is crown radius R and 6 is knuckle radius r.
    /// </summary>
    private readonly TextBox[] fields = new TextBox[7];
    private readonly CheckBox[] options = new CheckBox[3];
    private readonly ComboBox orientation = new();
    private readonly TextBlock selected = new();
    private readonly TextBlock detail = new();
    private readonly TankProfilePreview preview = new();
    private readonly string[] names = { "Inside Diameter ID", "Shell Length L", "Shell Thickness ST", "Head Thickness HT", "Head Straight Length", "Inside Crown Radius R", "Inside Knuckle Radius r" };
    private readonly string[] descriptions = { "Inside diameter across the shell bore.", "Straight shell length, excluding the heads.", "Shell wall thickness (cyan outline).", "Head wall thickness (curved end cap).", "Straight flange between shell and head curve.", "Large inside radius of the head crown.", "Small inside radius at the head shoulder." };
    /// <summary>
    /// Index of the field that last got keyboard focus; it picks the highlighted field, the label
    /// text and which dimension the preview draws.
    /// </summary>
    private int active;
    /// <summary>
    /// Stays false until the constructor has built every control, so change events raised while the
    /// controls are being set up never run Refresh against options or labels that do not exist yet.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Parsed field values from the latest Refresh, set even when validation fails, so callers
    /// should read it only after a true dialog result.
    /// </summary>
    public double[] Values { get; private set; }
    public bool Vertical => orientation.SelectedIndex == 1;
    /// <summary>
    /// Builds a new array on each read, in the order centerline, top view, side view.
    /// </summary>
    public bool[] Options => new[] { options[0].IsChecked == true, options[1].IsChecked == true, options[2].IsChecked == true };

    public TankProfileWindow()
    {
        Title = "BrineRo - Tank Profile Generator";
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 12;
        Background = DialogTheme.Background;
        Foreground = DialogTheme.Ink;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new StackPanel { Margin = new Thickness(12) };
        Content = root;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(500) });
        root.Children.Add(grid);
        var left = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        grid.Children.Add(left);
        var parameters = new StackPanel { Margin = new Thickness(10) };
        left.Children.Add(DialogTheme.Group("Tank Parameters", parameters));
        string[] defaults = { "1500", "2440", "10", "10", "50", "1422", "265" };
        for (int i = 0; i < fields.Length; i++)
        {
            // Copies the loop variable so each focus handler records its own field index rather
            // than the final loop value.
            int index = i;
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
            row.Children.Add(new TextBlock { Text = $"[{i + 1}] {names[i]}", VerticalAlignment = VerticalAlignment.Center });
            var field = new TextBox { Text = defaults[i], Padding = new Thickness(3), VerticalContentAlignment = VerticalAlignment.Center };
            fields[i] = field;
            Grid.SetColumn(field, 1);
            row.Children.Add(field);
            parameters.Children.Add(row);
            field.GotKeyboardFocus += (_, _) => { active = index; Refresh(); };
            field.TextChanged += (_, _) => Refresh();
        }
        var orientationRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        orientationRow.Children.Add(new TextBlock { Text = "Orientation", VerticalAlignment = VerticalAlignment.Center });
        orientation.Items.Add("Horizontal");
        orientation.Items.Add("Vertical");
        orientation.SelectedIndex = 0;
        orientation.Width = 110;
        orientation.HorizontalAlignment = HorizontalAlignment.Right;
        orientationRow.Children.Add(orientation);
        parameters.Children.Add(orientationRow);
        orientation.SelectionChanged += (_, _) => Refresh();
        var optionHost = new StackPanel { Margin = new Thickness(10) };
        var optionsGroup = DialogTheme.Group("Options", optionHost);
        optionsGroup.Margin = new Thickness(0, 10, 0, 0);
        left.Children.Add(optionsGroup);
        string[] labels = { "Draw centerline", "Draw top view", "Draw side view" };
        for (int i = 0; i < 3; i++)
        {
            options[i] = new CheckBox { Content = labels[i], IsChecked = true, Margin = new Thickness(0, 5, 0, 5) };
            optionHost.Children.Add(options[i]);
            options[i].Checked += (_, _) => Refresh();
            options[i].Unchecked += (_, _) => Refresh();
        }
        var previewHost = new StackPanel { Margin = new Thickness(10) };
        var previewGroup = DialogTheme.Group("Dimension Preview - Main Profile", previewHost);
        Grid.SetColumn(previewGroup, 1);
        grid.Children.Add(previewGroup);
        preview.Width = 475; preview.Height = 310;
        preview.ClipToBounds = true;
        previewHost.Children.Add(preview);
        selected.Margin = new Thickness(0, 9, 0, 4);
        selected.FontWeight = FontWeights.SemiBold;
        selected.Foreground = DialogTheme.Heading;
        previewHost.Children.Add(selected);
        detail.TextWrapping = TextWrapping.Wrap;
        detail.Width = 475;
        previewHost.Children.Add(detail);
        previewHost.Children.Add(new TextBlock { Text = "Cyan: shell | Gold: head | Yellow: selected dimension", Margin = new Thickness(0, 10, 0, 3) });
        previewHost.Children.Add(new TextBlock { Text = "Click a field or use Tab. Preview follows the active field." });
        previewHost.Children.Add(new TextBlock { Text = "Values update while typing. Dimensions use drawing units.", Margin = new Thickness(0, 3, 0, 0) });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 6) };
        root.Children.Add(actions);
        var ok = DialogTheme.ActionButton(UiLanguage.Text("Draw", "Vẽ"), highlighted: true); ok.IsDefault = true;
        // Refresh re-validates on click; on failure the dialog stays open and focus returns to the
        // active field.
        ok.Click += (_, _) => { if (Refresh()) DialogResult = true; else fields[active].Focus(); }; actions.Children.Add(ok);
        var cancel = DialogTheme.ActionButton(UiLanguage.Text("Cancel", "Hủy")); cancel.IsCancel = true; actions.Children.Add(cancel);
        var help = DialogTheme.ActionButton("Help / F1");
        help.Click += (_, _) => BrineroHelp.Show("tank-profile", true);
        actions.Children.Add(help);
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1)
            {
                e.Handled = true;
                BrineroHelp.Show("tank-profile", true);
            }
        };
        root.Children.Add(new TextBlock { Text = "Version 1.0.0 | Updated 2026-10-29", HorizontalAlignment = HorizontalAlignment.Center });
        root.Children.Add(new TextBlock { Text = "Developed by toolvendor.example", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
        // Enabling Refresh only now and then calling it once paints the first preview from the
        // defaults; focus moves to the first field after load.
        ready = true; Refresh(); Loaded += (_, _) => fields[0].Focus();
    }

    private bool Refresh()
    {
        if (!ready) return false;
        var v = new double[7];
        bool valid = true;
        for (int i = 0; i < fields.Length; i++)
        {
            // Tries the current culture first and then the invariant culture, so "12.5" still
            // parses where the current culture uses a comma as its decimal separator.
            bool parsed = double.TryParse(fields[i].Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double n)
                || double.TryParse(fields[i].Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n);
            valid &= parsed && !double.IsNaN(n) && !double.IsInfinity(n);
            v[i] = n;
            fields[i].Background = i == active ? new SolidColorBrush(Color.FromRgb(255, 248, 220)) : Brushes.White;
        }
        // R > ID/2 is what keeps the preview's square root real, because it needs R - r to be at
        // least ID/2 - r. With the defaults, 1422 > 750 and 0 < 265 < 750, so the profile passes.
        double r = v[0] / 2.0;
        valid &= v[0] > 0 && v[1] > 0 && v[2] > 0 && v[3] > 0 && v[4] >= 0 && v[5] > r && v[6] > 0 && v[6] < r;
        Values = v;
        // A null array makes the preview paint only its background, so invalid input shows an
        // empty panel.
        preview.Values = valid ? v : null;
        preview.Active = active;
        preview.Vertical = Vertical;
        preview.Centerline = options[0].IsChecked == true;
        preview.InvalidateVisual();
        selected.Text = $"[{active + 1}] {names[active]} = {fields[active].Text}";
        detail.Text = valid ? descriptions[active] : "Enter valid dimensions: ID,L,ST,HT > 0; HSL >= 0; R > ID/2; 0 < r < ID/2.";
        detail.Foreground = valid ? DialogTheme.Ink : Brushes.Firebrick;
        return valid;
    }
}

internal sealed class TankProfilePreview : FrameworkElement
{
    /// <summary>
    /// These public fields are read only in OnRender, so nothing repaints until the owner calls
    /// InvalidateVisual after setting them.
    /// </summary>
    public double[]? Values;
    public int Active;
    public bool Vertical;
    public bool Centerline;
    private readonly Pen shell = new(Brushes.Cyan, 1.4); private readonly Pen head = new(Brushes.Orange, 1.4); private readonly Pen selected = new(Brushes.Gold, 1.8); private readonly Pen muted = new(Brushes.SlateGray, 1.0);
    /// <summary>
    /// Set at the start of each OnRender and used by the helpers below, so those helpers may only
    /// be called during a render pass.
    /// </summary>
    private DrawingContext? context; private double scale;
    /// <summary>
    /// Maps model units, with the tank axis along x and the origin at the tank center, to pixels
    /// around the element center. Screen y is flipped so positive model y goes up; vertical mode
    /// rotates the drawing so model x runs up the screen and positive model y runs left.
    /// </summary>
    private Point Screen(double x, double y) => new(ActualWidth / 2 + scale * (Vertical ? -y : x), ActualHeight / 2 - scale * (Vertical ? x : y));
    private void Line(double x1, double y1, double x2, double y2, Pen pen) => context!.DrawLine(pen, Screen(x1, y1), Screen(x2, y2));
    /// <summary>
    /// Approximates a circular arc between two angles in radians with 48 straight segments; mirror
    /// multiplies x after each point is computed, so -1 reflects the arc across the vertical axis
    /// to draw the left head.
    /// </summary>
    private void Arc(double x, double y, double radius, double from, double to, int mirror, Pen pen)
    {
        const int steps = 48; var p0 = Screen(mirror * (x + radius * Math.Cos(from)), y + radius * Math.Sin(from));
        for (int i = 1; i <= steps; i++) { double a = from + (to - from) * i / steps; var p = Screen(mirror * (x + radius * Math.Cos(a)), y + radius * Math.Sin(a)); context!.DrawLine(pen, p0, p); p0 = p; }
    }
    private void Badge(double x, double y)
    {
        // Clamps the center 12 pixels inside the edges so the badge, with its 10-pixel radius,
        // stays visible even when its anchor lies off the panel.
        var p = Screen(x, y); p.X = Math.Max(12, Math.Min(ActualWidth - 12, p.X)); p.Y = Math.Max(12, Math.Min(ActualHeight - 12, p.Y));
        context!.DrawEllipse(new SolidColorBrush(Color.FromRgb(28, 34, 42)), selected, p, 10, 10);
        var label = new FormattedText((Active + 1).ToString(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.Gold, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        context!.DrawText(label, new Point(p.X - label.Width / 2, p.Y - label.Height / 2));
    }
    private void Dim(double x1, double y1, double x2, double y2)
    {
        // Each end tick is a short diagonal reaching 4 pixels each way, converted to model units
        // by dividing by scale.
        Line(x1, y1, x2, y2, selected); double m = 4.0 / scale; Line(x1 - m, y1 - m, x1 + m, y1 + m, selected); Line(x2 - m, y2 - m, x2 + m, y2 + m, selected); Badge((x1 + x2) / 2, (y1 + y2) / 2);
    }
    protected override void OnRender(DrawingContext drawingContext)
    {
        // The background is painted before the null check, so an invalid state still clears the
        // previous drawing.
        base.OnRender(drawingContext); context = drawingContext;
        context.DrawRectangle(new SolidColorBrush(Color.FromRgb(28, 34, 42)), null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (Values == null) return;
        double id = Values[0], l = Values[1], st = Values[2], ht = Values[3], hsl = Values[4], r = Values[5], k = Values[6];
        // xr is the shell end, le the end of the straight flange and h the knuckle center height.
        // The crown center sits on the axis at crownX, R - r away from the knuckle center, which
        // fixes the horizontal gap v. With the defaults: half 750, h 485, R - r 1157, v ≈ 1050.4,
        // le 1270, crownX ≈ 219.6.
        double xr = l / 2, half = id / 2, le = xr + hsl, h = half - k, v = Math.Sqrt((r - k) * (r - k) - h * h);
        // alpha is the angle of the line from the crown center to the knuckle center, where the
        // two arcs meet (≈ 0.432 rad with the defaults). halfLength is the outermost x of the outer
        // head contour, the larger of the knuckle and crown extents: max(1545, ≈1651.6) with the
        // defaults.
        double crownX = le - v, alpha = Math.Atan2(h, v), halfLength = Math.Max(le + k + ht, crownX + r + ht);
        double overall = half + Math.Max(st, ht), pad = 0.18 * id;
        // Takes the tighter of the width fit and the height fit, each padded by 0.18 ID; vertical
        // mode swaps which extent maps to the width because Screen rotates the drawing.
        scale = Vertical ? Math.Min(ActualWidth * 0.68 / (2 * (overall + pad)), ActualHeight * 0.76 / (2 * (halfLength + pad))) : Math.Min(ActualWidth * 0.80 / (2 * (halfLength + pad)), ActualHeight * 0.70 / (2 * (overall + pad)));
        if (Centerline) Line(-halfLength - 0.1 * id, 0, halfLength + 0.1 * id, 0, muted);
        // Inner and outer shell lines on both sides of the axis, spanning the shell length only.
        foreach (double radial in new[] { half, -half, half + st, -half - st }) Line(-xr, radial, xr, radial, shell);
        foreach (int side in new[] { -1, 1 })
        {
            // Offset 0 draws the inside head contour and offset HT the outside one, growing every
            // arc radius by HT around the same centers.
            foreach (double offset in new[] { 0, ht })
            {
                Line(side * xr, half + offset, side * le, half + offset, head);
                Line(side * xr, -half - offset, side * le, -half - offset, head);
                // Upper knuckle, crown and lower knuckle in sequence, joining the top flange line
                // to the bottom one.
                Arc(le, h, k + offset, alpha, Math.PI / 2, side, head);
                Arc(crownX, 0, r + offset, -alpha, alpha, side, head);
                Arc(le, -h, k + offset, -Math.PI / 2, -alpha, side, head);
            }
            // Short joints at each shell end between the shell's outer line and the head's outer
            // line, which differ whenever ST and HT differ.
            Line(side * xr, half + st, side * xr, half + ht, head);
            Line(side * xr, -half - st, side * xr, -half - ht, head);
        }
        // Height of the dimension rail beyond the outer shell, used by the length and flange
        // dimensions.
        double rail = overall + pad;
        switch (Active)
        {
            case 0: Dim(0, -half, 0, half); break;
            case 1: Line(-xr, half, -xr, rail, muted); Line(xr, half, xr, rail, muted); Dim(-xr, rail, xr, rail); break;
            // ST gets no two-ended dimension; the outer shell line is highlighted and a leader
            // runs out to the badge.
            case 2: Line(-xr, half + st, xr, half + st, selected); Line(-xr * 0.45, half + st, -xr * 0.45, rail, selected); Badge(-xr * 0.45, rail); break;
            // Only the right head's outer crown is highlighted, with a leader along the axis to a
            // badge beyond the head.
            case 3: Arc(crownX, 0, r + ht, -alpha, alpha, 1, selected); Line(crownX + r + ht, 0, halfLength + pad, 0, selected); Badge(halfLength + pad, 0); break;
            case 4: Line(xr, half, xr, rail, muted); Line(le, half, le, rail, muted); Dim(xr, rail, le, rail); break;
            case 5: Dim(crownX, 0, crownX + r * Math.Cos(alpha * .6), r * Math.Sin(alpha * .6)); break;
            // The knuckle radius is drawn from its center to the arc midpoint, halfway between
            // alpha and a right angle.
            case 6: Arc(le, h, k, alpha, Math.PI / 2, 1, selected); double a = (alpha + Math.PI / 2) / 2; Dim(le, h, le + k * Math.Cos(a), h + k * Math.Sin(a)); break;
        }
    }
}
