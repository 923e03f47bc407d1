/*
 * A WPF dialog that collects seven tank dimensions, an orientation and three drawing options, and
 * shows a live preview of the tank profile. Focus changes, typing, the orientation choice and
 * checkbox toggles all call Refresh. Refresh parses and checks every field, stores the numbers in
 * Values, and passes them with the active field and the view flags to TankProfilePreview before
 * asking it to redraw. The preview works out the head geometry from those numbers and draws the
 * shell, both heads and the dimension for the active field. OK closes the dialog only when Refresh
 * reports valid input.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CalsaLio {
    internal sealed class TankProfileWindow : Window {
        /// <summary>
        /// Index positions are shared by fields, names, descriptions and the defaults: 0 ID, 1 L, 2
        /// ST, 3 HT, 4 head straight length, 5 crown radius R, 6 knuckle radius r.
        /// </summary>
        private readonly TextBox[] fields = new TextBox[7]; private readonly CheckBox[] options = new CheckBox[3]; private readonly ComboBox orientation = new ComboBox(); private readonly TextBlock selected = new TextBlock(); private readonly TextBlock detail = new TextBlock(); private readonly TankProfilePreview preview = new TankProfilePreview();
        private readonly string[] names = { "Inside Diameter ID", "Shell Length L", "Shell Thickness ST", "Head Thickness HT", "Head Straight Length", "Inside Crown Radius R", "Inside Knuckle Radius r" };
        private readonly string[] descriptions = { "Inside diameter across the shell bore.", "Straight shell length, excluding the heads.", "Shell wall thickness (cyan outline).", "Head wall thickness (curved end cap).", "Straight flange between shell and head curve.", "Large inside radius of the head crown.", "Small inside radius at the head shoulder." };
        /// <summary>
        /// active is the index of the last focused field and picks both the highlighted box and the
        /// dimension the preview draws; ready stays false until every control exists, because
        /// Refresh reads all fields, the option boxes and the preview.
        /// </summary>
        private int active; private bool ready;
        /// <summary>
        /// Assigned on every Refresh, even when the input is invalid, so it is only meaningful
        /// after the dialog closes with DialogResult true.
        /// </summary>
        public double[] Values { get; private set; }
        public bool Vertical { get { return orientation.SelectedIndex == 1; } }
        /// <summary>
        /// Returns a new array on each read, in checkbox order: centerline, top view, side view.
        /// </summary>
        public bool[] Options { get { return new[] { options[0].IsChecked == true, options[1].IsChecked == true, options[2].IsChecked == true }; } }
        public TankProfileWindow() {
            Title = "BrineRo - Tank Profile Generator"; FontFamily = new FontFamily("Segoe UI"); FontSize = 12; ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var root = new StackPanel { Margin = new Thickness(12) }; Content = root;
            var layout = new Grid(); layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) }); layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(500) }); root.Children.Add(layout);
            var left = new StackPanel { Margin = new Thickness(0, 0, 12, 0) }; layout.Children.Add(left);
            var inputs = new StackPanel { Margin = new Thickness(10) }; left.Children.Add(new GroupBox { Header = "Tank Parameters", Content = inputs });
            string[] defaults = { "1500", "2440", "10", "10", "50", "1422", "265" };
            // index is copied per iteration so each focus handler records its own field number
            // rather than the final loop value.
            for (int i = 0; i < fields.Length; i++) { int index = i; var row = new Grid { Margin = new Thickness(0, 4, 0, 4) }; row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) }); row.Children.Add(new TextBlock { Text = "[" + (i + 1) + "] " + names[i], VerticalAlignment = VerticalAlignment.Center }); fields[i] = new TextBox { Text = defaults[i], Padding = new Thickness(3), VerticalContentAlignment = VerticalAlignment.Center }; Grid.SetColumn(fields[i], 1); row.Children.Add(fields[i]); inputs.Children.Add(row); fields[i].GotKeyboardFocus += (sender, args) => { active = index; Refresh(); }; fields[i].TextChanged += (sender, args) => Refresh(); }
            var orientationRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) }; orientationRow.Children.Add(new TextBlock { Text = "Orientation", VerticalAlignment = VerticalAlignment.Center }); orientation.Items.Add("Horizontal"); orientation.Items.Add("Vertical"); orientation.SelectedIndex = 0; orientation.Width = 110; orientation.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; orientationRow.Children.Add(orientation); inputs.Children.Add(orientationRow); orientation.SelectionChanged += (sender, args) => Refresh();
            var opts = new StackPanel { Margin = new Thickness(10) }; left.Children.Add(new GroupBox { Header = "Options", Content = opts, Margin = new Thickness(0, 10, 0, 0) }); string[] optionNames = { "Draw centerline", "Draw top view", "Draw side view" };
            for (int i = 0; i < 3; i++) { options[i] = new CheckBox { Content = optionNames[i], IsChecked = true, Margin = new Thickness(0, 5, 0, 5) }; opts.Children.Add(options[i]); options[i].Checked += (sender, args) => Refresh(); options[i].Unchecked += (sender, args) => Refresh(); }
            var previewPanel = new StackPanel { Margin = new Thickness(10) }; var previewGroup = new GroupBox { Header = "Dimension Preview - Main Profile", Content = previewPanel }; Grid.SetColumn(previewGroup, 1); layout.Children.Add(previewGroup);
            preview.Width = 475; preview.Height = 310; preview.ClipToBounds = true; previewPanel.Children.Add(preview);
            selected.Margin = new Thickness(0, 9, 0, 4); selected.FontWeight = FontWeights.SemiBold; previewPanel.Children.Add(selected);
            detail.TextWrapping = TextWrapping.Wrap; detail.Width = 475; previewPanel.Children.Add(detail);
            previewPanel.Children.Add(new TextBlock { Text = "Cyan: shell | Gold: head | Yellow: selected dimension", Margin = new Thickness(0, 10, 0, 3) });
            previewPanel.Children.Add(new TextBlock { Text = "Click a field or use Tab. Preview follows the active field." });
            previewPanel.Children.Add(new TextBlock { Text = "Values update while typing. Dimensions use drawing units.", Margin = new Thickness(0, 3, 0, 0) });
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 6) }; root.Children.Add(actions);
            // When validation fails, the dialog stays open and focus goes back to the field the
            // user was editing.
            var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(6), IsDefault = true }; ok.Click += (sender, args) => { if (Refresh()) DialogResult = true; else fields[active].Focus(); }; actions.Children.Add(ok);
            actions.Children.Add(new Button { Content = "Cancel", Width = 80, Margin = new Thickness(6), IsCancel = true });
            var help = new Button { Content = "Help / F1", Width = 80, Margin = new Thickness(6) }; help.Click += (sender, args) => BrineroHelp.Show("tank-profile", true); actions.Children.Add(help);
            // PreviewKeyDown runs before the focused text box handles the key, so F1 opens help
            // from anywhere in the dialog; Handled stops further processing of the key.
            PreviewKeyDown += (sender, e) => { if (e.Key == System.Windows.Input.Key.F1) { e.Handled = true; BrineroHelp.Show("tank-profile", true); } };
            root.Children.Add(new TextBlock { Text = "Version 1.0.0 | Updated 2026-10-29", HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            root.Children.Add(new TextBlock { Text = "Developed by toolmaker.example", HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
            // The first Refresh runs only after ready is set; focusing field 0 on Loaded sets
            // active to 0 through its GotKeyboardFocus handler.
            ready = true; Refresh(); Loaded += (sender, args) => fields[0].Focus();
        }
        private bool Refresh() {
            if (!ready) return false; var result = new double[7]; bool valid = true;
            for (int i = 0; i < 7; i++) {
                // Tries the current culture first, then the invariant culture, so "1500.5" is
                // still accepted where the comma is the decimal separator.
                double value; var current = double.TryParse(fields[i].Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) || double.TryParse(fields[i].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                // NumberStyles.Float accepts the NaN and infinity symbols, so they are rejected
                // here; a failed parse leaves 0 in result but clears valid.
                valid &= current && !double.IsNaN(value) && !double.IsInfinity(value); result[i] = value; fields[i].Background = i == active ? new SolidColorBrush(Color.FromRgb(255, 248, 220)) : System.Windows.Media.Brushes.White;
            }
            // R > ID/2 and r < ID/2 keep the square root in OnRender real: with defaults ID 1500,
            // R 1422 and r 265 give R - r = 1157, larger than ID/2 - r = 485.
            double radius = result[0] / 2.0; valid &= result[0] > 0 && result[1] > 0 && result[2] > 0 && result[3] > 0 && result[4] >= 0 && result[5] > radius && result[6] > 0 && result[6] < radius;
            // The preview gets null when invalid and then paints only its background, while the
            // error text replaces the field description.
            Values = result; preview.Values = valid ? result : null; preview.Active = active; preview.Vertical = Vertical; preview.Centerline = options[0].IsChecked == true; preview.InvalidateVisual(); selected.Text = "[" + (active + 1) + "] " + names[active] + " = " + fields[active].Text; detail.Text = valid ? descriptions[active] : "Enter valid dimensions: ID,L,ST,HT > 0; HSL >= 0; R > ID/2; 0 < r < ID/2."; detail.Foreground = valid ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Firebrick; return valid;
        }
    }
    /// <summary>
    /// Draws the profile in model units, scaled to fit; the window sets its public fields and then
    /// calls InvalidateVisual.
    /// </summary>
    internal sealed class TankProfilePreview : System.Windows.FrameworkElement {
        /// <summary>
        /// Values is either null or the seven numbers in the window's field order; Active uses the
        /// same indices.
        /// </summary>
        public double[] Values; public int Active; public bool Vertical; public bool Centerline;
        /// <summary>
        /// context and scale are assigned at the start of OnRender, and every drawing helper below
        /// relies on them being set.
        /// </summary>
        private readonly Pen shell = new Pen(Brushes.Cyan, 1.4), head = new Pen(Brushes.Orange, 1.4), selected = new Pen(Brushes.Gold, 1.8), muted = new Pen(Brushes.SlateGray, 1); private System.Windows.Media.DrawingContext context; private double scale;
        /// <summary>
        /// Model origin maps to the element centre with y pointing up; when Vertical, the tank axis
        /// runs up the screen and model y goes to the left.
        /// </summary>
        private System.Windows.Point Screen(double x, double y) { return new System.Windows.Point(ActualWidth / 2 + scale * (Vertical ? -y : x), ActualHeight / 2 - scale * (Vertical ? x : y)); }
        private void Line(double x1, double y1, double x2, double y2, Pen pen) { context.DrawLine(pen, Screen(x1, y1), Screen(x2, y2)); }
        /// <summary>
        /// Approximates the arc with 48 straight segments, angles in radians; mirror multiplies the
        /// final x, so -1 reflects the arc onto the left head.
        /// </summary>
        private void Arc(double x, double y, double radius, double from, double to, int mirror, Pen pen) { var previous = Screen(mirror * (x + radius * Math.Cos(from)), y + radius * Math.Sin(from)); for (int i = 1; i <= 48; i++) { double angle = from + (to - from) * i / 48; var point = Screen(mirror * (x + radius * Math.Cos(angle)), y + radius * Math.Sin(angle)); context.DrawLine(pen, previous, point); previous = point; } }
        /// <summary>
        /// Clamped 12 pixels inside the edges so the 10-pixel circle stays visible; the label is
        /// the one-based field number.
        /// </summary>
        private void Badge(double x, double y) { var point = Screen(x, y); point.X = Math.Max(12, Math.Min(ActualWidth - 12, point.X)); point.Y = Math.Max(12, Math.Min(ActualHeight - 12, point.Y)); context.DrawEllipse(new SolidColorBrush(Color.FromRgb(28, 34, 42)), selected, point, 10, 10); var text = new FormattedText((Active + 1).ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.Gold, System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip); context.DrawText(text, new System.Windows.Point(point.X - text.Width / 2, point.Y - text.Height / 2)); }
        /// <summary>
        /// Dividing by scale keeps the end ticks about 4 pixels long at any zoom.
        /// </summary>
        private void Dim(double x1, double y1, double x2, double y2) { Line(x1, y1, x2, y2, selected); double mark = 4.0 / scale; Line(x1 - mark, y1 - mark, x1 + mark, y1 + mark, selected); Line(x2 - mark, y2 - mark, x2 + mark, y2 + mark, selected); Badge((x1 + x2) / 2, (y1 + y2) / 2); }
        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext) {
            base.OnRender(drawingContext); context = drawingContext; drawingContext.DrawRectangle(new SolidColorBrush(Color.FromRgb(28, 34, 42)), null, new System.Windows.Rect(0, 0, ActualWidth, ActualHeight)); if (Values == null) return;
            // x is where the straight flange ends and y is the knuckle centre height; crown and
            // knuckle are tangent, so their centres lie R - r apart. Defaults give shell 1220, x
            // 1270, y 485, haunch ≈ 1050.4, centre ≈ 219.6 and angle ≈ 0.433 rad.
            double id = Values[0], inside = id / 2, shell = Values[1] / 2, outerThickness = Values[2], outerHead = Values[3], straight = Values[4], crown = Values[5], knuckle = Values[6], x = shell + straight, y = inside - knuckle, haunch = Math.Sqrt((crown - knuckle) * (crown - knuckle) - y * y), center = x - haunch, angle = Math.Atan2(y, haunch);
            // halfLength takes the farther of the knuckle and crown outer tips; with defaults the
            // crown tip at about 1651.6 is farther than 1545. Vertical swaps which extent is
            // fitted to width and which to height.
            double halfLength = Math.Max(x + knuckle + outerHead, center + crown + outerHead), halfHeight = inside + Math.Max(outerThickness, outerHead), margin = id * 0.18; scale = Vertical ? Math.Min(ActualWidth * 0.68 / (2 * (halfHeight + margin)), ActualHeight * 0.76 / (2 * (halfLength + margin))) : Math.Min(ActualWidth * 0.8 / (2 * (halfLength + margin)), ActualHeight * 0.7 / (2 * (halfHeight + margin)));
            if (Centerline) Line(-halfLength - id * 0.1, 0, halfLength + id * 0.1, 0, muted);
            // Inner and outer shell walls on both sides of the axis.
            foreach (double wall in new[] { inside, -inside, inside + outerThickness, -inside - outerThickness }) Line(-shell, wall, shell, wall, this.shell);
            // For each head and each surface (inner, then outer offset by HT), draws the flange,
            // upper knuckle, crown and lower knuckle on shared centres; the two closing lines join
            // shell and head walls where ST and HT differ.
            foreach (int mirror in new[] { -1, 1 }) { foreach (double wall in new[] { 0.0, outerHead }) { Line(mirror * shell, inside + wall, mirror * x, inside + wall, head); Line(mirror * shell, -inside - wall, mirror * x, -inside - wall, head); Arc(x, y, knuckle + wall, angle, Math.PI / 2, mirror, head); Arc(center, 0, crown + wall, -angle, angle, mirror, head); Arc(x, -y, knuckle + wall, -Math.PI / 2, -angle, mirror, head); } Line(mirror * shell, inside + outerThickness, mirror * shell, inside + outerHead, head); Line(mirror * shell, -inside - outerThickness, mirror * shell, -inside - outerHead, head); }
            // label is the height above the tank where dimension lines and leaders end.
            double label = halfHeight + margin;
            switch (Active) {
                case 0: Dim(0, -inside, 0, inside); break; case 1: Line(-shell, inside, -shell, label, muted); Line(shell, inside, shell, label, muted); Dim(-shell, label, shell, label); break;
                // Shell thickness is shown by retracing the outer wall with a leader at 45% of the
                // half shell length.
                case 2: Line(-shell, inside + outerThickness, shell, inside + outerThickness, selected); Line(-shell * 0.45, inside + outerThickness, -shell * 0.45, label, selected); Badge(-shell * 0.45, label); break;
                // Head thickness traces the outer crown of the right head and runs a leader out to
                // the right margin.
                case 3: Arc(center, 0, crown + outerHead, -angle, angle, 1, selected); Line(center + crown + outerHead, 0, halfLength + margin, 0, selected); Badge(halfLength + margin, 0); break;
                case 4: Line(shell, inside, shell, label, muted); Line(x, inside, x, label, muted); Dim(shell, label, x, label); break;
                // The radius line ends at 60% of the crown's half angle so it lands on the crown
                // arc.
                case 5: Dim(center, 0, center + crown * Math.Cos(angle * 0.6), crown * Math.Sin(angle * 0.6)); break;
                // Highlights the upper right knuckle arc and draws its radius to the arc's angular
                // midpoint.
                case 6: Arc(x, y, knuckle, angle, Math.PI / 2, 1, selected); var mid = (angle + Math.PI / 2) / 2; Dim(x, y, x + knuckle * Math.Cos(mid), y + knuckle * Math.Sin(mid)); break;
                default: break;
            }
        }
    }
}
