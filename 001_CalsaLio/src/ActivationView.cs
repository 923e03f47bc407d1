/*
 * Builds the licensing window for the add-in entirely in code as one fixed-size Canvas of
 * absolutely placed elements wrapped in a Viewbox, and provides the gate that tools call before
 * running. Render reads the current grant from LicenseCore and draws the status line, two plan
 * cards, the request-code box and the action buttons. Plan cards and the bottom copy button share
 * one copyRequest delegate that keeps the plan being requested. Import and Remove activation
 * change the stored license and then call Render again, which replaces the window content with a
 * fresh tree instead of patching the existing one.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using BrineRo.Licensing;

namespace CalsaLio
{
    /// <summary>
    /// Stateless helper class; every window built by Render owns its own element tree and timers,
    /// so separate windows share nothing but the constant below.
    /// </summary>
    static class ActivationView
    {
        /// <summary>
        /// Shown as a hyperlink after the request hint and copied to the clipboard when it is
        /// clicked.
        /// </summary>
        const string SupportEmail = "support@vendor.example";

        /// <summary>
        /// Parses a color string into a new brush on every call, so each element gets its own brush
        /// instance.
        /// </summary>
        static Brush B(string s) { return (Brush)new BrushConverter().ConvertFromString(s); }
        /// <summary>
        /// Sets the Canvas position before adding the element, so the element is placed at x,y as
        /// soon as it joins the canvas.
        /// </summary>
        static void At(Canvas c, UIElement e, double x, double y) { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); c.Children.Add(e); }
        static TextBlock Label(string s, double size, string color, bool bold)
        {
            return new TextBlock { Text = s, FontFamily = new FontFamily("Segoe UI"), FontSize = size, Foreground = B(color), FontWeight = bold ? FontWeights.ExtraBold : FontWeights.Normal };
        }
        static void Line(Canvas c, string s, double x, double y, double size, string color, bool bold)
        {
            At(c, Label(s, size, color, bold), x, y);
        }
        /// <summary>
        /// The background is a two-stop gradient at a 45 degree angle; passing the same color for
        /// start and end gives a flat fill, as the info panels in Render do.
        /// </summary>
        static Border Box(double w, double h, string start, string end, string stroke, double radius, double thickness)
        {
            return new Border
            {
                Width = w,
                Height = h,
                CornerRadius = new CornerRadius(radius),
                BorderThickness = new Thickness(thickness),
                BorderBrush = B(stroke),
                Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(start), (Color)ColorConverter.ConvertFromString(end), 45)
            };
        }
        /// <summary>
        /// Replaces the default button chrome with a rounded Border whose fill, stroke and
        /// thickness are template-bound, so each button's own colors show. The hover trigger only
        /// lowers opacity to 0.85; the standard mouse-over highlight no longer applies.
        /// </summary>
        static Button Action(string title, double w, double h, string fill, string text, string stroke, double thickness)
        {
            var b = new Button { Content = title, Width = w, Height = h, Background = B(fill), Foreground = B(text), BorderBrush = B(stroke), BorderThickness = new Thickness(thickness), FontSize = 14, FontWeight = FontWeights.ExtraBold, Cursor = Cursors.Hand };
            var t = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            t.VisualTree = border;
            var over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            over.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
            t.Triggers.Add(over);
            b.Template = t;
            return b;
        }
        /// <summary>
        /// Loads a PNG embedded in the assembly, with the resource name built from a fixed prefix
        /// plus name.
        /// </summary>
        static Image Artwork(string name, double width, double height, bool glow)
        {
            var bitmap = new BitmapImage();
            using (var stream = typeof(ActivationView).Assembly.GetManifestResourceStream("BrineRo.Activation." + name + ".png"))
            {
                bitmap.BeginInit();
                // OnLoad decodes the whole image during EndInit, which lets the using block
                // dispose the stream right afterwards; freezing then makes the bitmap read-only.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
            }
            var image = new Image { Source = bitmap, Width = width, Height = height, Stretch = Stretch.Uniform };
            if (glow)
                image.Effect = new DropShadowEffect { Color = name == "gem" ? Colors.DeepSkyBlue : Colors.CornflowerBlue, BlurRadius = 30, ShadowDepth = 0, Opacity = 0.65 };
            return image;
        }
        /// <summary>
        /// Draws one of four vector icons for the feature strip. The index selects both the path
        /// and the pen color, so it must be 0 to 3, or the array lookups throw.
        /// </summary>
        static Image LicenseFeatureIcon(int index)
        {
            var paths = new[] {
                "M12,2 L21,6 L20,13 C19,18 15,21 12,23 C9,21 5,18 4,13 L3,6 Z",
                "M6,17 C1,17 1,10 6,9 C6,3 16,2 18,9 C24,9 25,17 19,17 M3,22 L22,3",
                "M3,3 L21,3 Q22,3 22,4 L22,16 L2,16 L2,4 Q2,3 3,3 Z M12,16 L12,21 M7,22 L17,22",
                "M21,10 A9,9 0 0 0 5,5 L2,8 M2,3 L2,8 L7,8 M3,14 A9,9 0 0 0 19,19 L22,16 M17,16 L22,16 L22,21"
            };
            var pen = new Pen(B(new[] { "#68E8BA", "#70CFFF", "#BEA5FF", "#FFD071" }[index]), 1.8)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            var group = new DrawingGroup();
            // A transparent 24x24 rectangle fixes the drawing's bounds to the full grid, so each
            // icon keeps the same scale and offset whatever its path covers.
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
            // Icons 0 and 2 get a dark fill; icons 1 and 3 are drawn as strokes only.
            Brush fill = index == 0 || index == 2 ? B("#10213D") : null;
            group.Children.Add(new GeometryDrawing(fill, pen, Geometry.Parse(paths[index])));
            // Icon 0 gets a second stroke-only path drawn on top of its filled outline.
            if (index == 0)
                group.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M8,12 L11,15 L17,9")));
            var source = new DrawingImage(group);
            source.Freeze();
            return new Image { Source = source, Width = 24, Height = 24, Stretch = Stretch.Uniform };
        }
        /// <summary>
        /// Every user-facing string goes through this helper with both its English and Vietnamese
        /// text, and UiLanguage.Text picks which one is used.
        /// </summary>
        static string T(string en, string vi) { return UiLanguage.Text(en, vi); }
        /// <summary>
        /// Gate for tool commands: it returns true when LicenseCore reports a current license.
        /// Otherwise it shows an information box with LicenseCore's reason appended, and returns
        /// false.
        /// </summary>
        internal static bool Require()
        {
            Grant grant; string reason;
            if (LicenseCore.Current(out grant, out reason)) return true;
            MessageBox.Show(T("Activate BrineRo Tools to run this tool. Type CBLICENSE.\n\n", "Kích hoạt BrineRo Tools để chạy công cụ. Gõ CBLICENSE.\n\n") + reason, "BrineRo Tools", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        /// <summary>
        /// Lets the user pick a license file, checks it and stores it, then rebuilds the window so
        /// the status reflects the new grant.
        /// </summary>
        static void Import(Window owner, string expectedPlan)
        {
            var d = new OpenFileDialog { Filter = "BrineRo license (*.cbl; *.brinero-license)|*.cbl;*.brinero-license", DefaultExt = ".cbl", CheckFileExists = true };
            if (d.ShowDialog(owner) != true) return;
            try
            {
                // The plan check runs only when expectedPlan is not null. It verifies the file
                // against this device, product "brinero-tools", version "1" and today's date
                // before anything is imported.
                if (expectedPlan != null && LicenseCore.Verify(File.ReadAllText(d.FileName), LicenseCore.Device(), "brinero-tools", "1", DateTime.Today).Plan != expectedPlan)
                    throw new InvalidDataException(T("This file is for the other plan. Use Import license below to activate it.", "File này thuộc gói khác. Dùng nút Nhập license bên dưới để kích hoạt."));
                // If the plan check or Import throws, the catch below shows its message as a
                // warning and the window is not rebuilt.
                LicenseCore.Import(d.FileName);
                Render(owner);
                MessageBox.Show(owner, T("License activated successfully.", "Kích hoạt thành công."), "BrineRo Tools");
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, T("Activation failed", "Kích hoạt thất bại"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Builds one plan card: life true gives the perpetual card at x 346, false gives the
        /// annual card at x 27, both at y 123.
        /// </summary>
        static void Plan(Canvas root, bool life, Window owner, Grant grant, Action<string> copyRequest)
        {
            // A card counts as current only when a grant exists and its Plan string exactly
            // matches the card's plan name.
            bool current = grant != null && grant.Plan == (life ? "perpetual" : "annual");
            double left = life ? 346 : 27;
            // The outer canvas is 15 px taller than the frame, and the frame sits at y 15. The
            // badge placed at y -15 therefore lands inside the outer canvas, and the transparent
            // background makes the whole area, badge included, hit-testable for the hover events.
            var group = new Canvas { Width = 309, Height = 381, Background = Brushes.Transparent };
            var frame = new Canvas { Width = 309, Height = 366 };
            var card = Box(309, 366, life ? "#1F1807" : "#0A1934", life ? "#181205" : "#08152D", life ? "#FACC15" : "#31548D", 16, life ? 2 : 1);
            // A separate brush replaces the border brush set by Box, so its Color can be animated
            // on hover. The glow starts at opacity 0 and only becomes visible through that
            // animation.
            var borderColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(life ? "#FACC15" : "#31548D"));
            var lift = new TranslateTransform();
            var glow = new DropShadowEffect { Color = (Color)ColorConverter.ConvertFromString(life ? "#FACC15" : "#3B9FFF"), BlurRadius = 20, ShadowDepth = 0, Opacity = 0 };
            card.BorderBrush = borderColor; card.Effect = glow; frame.RenderTransform = lift;
            At(frame, card, 0, 0);
            Line(frame, life ? "PRO PERPETUAL" : "PRO ANNUAL", 15, 29, 20, "#F8FAFC", true);
            Line(frame, life ? T("One-time license", "License vĩnh viễn") : T("Flexible yearly access", "Gia hạn hằng năm"), 15, 68, 13, life ? "#FACC15" : "#6BB7FF", true);
            Line(frame, life ? "99 USD" : "69 USD", 15, 104, 26, life ? "#FFD64D" : "#4EA3FF", true);
            Line(frame, life ? T("One-time payment • Forever", "Thanh toán một lần • Vĩnh viễn") : T("Per year • 12 months", "Mỗi năm • 12 tháng"), 15, 150, 13, "#B7C5DF", false);
            At(frame, Artwork(life ? "gem" : "rocket", 86, life ? 82 : 90, true), 196, life ? 81 : 72);
            At(frame, new Border { Width = 279, Height = 1, Background = B("#355D9A") }, 15, 174);
            var perpetualFeatures = new[] { T("Full PRO tool access", "Đầy đủ công cụ PRO"), T("No expiration date", "Không hết hạn sử dụng"), T("Products listed in license", "Sản phẩm theo license"), T("Licensed major version", "Phiên bản theo license"), T("Offline activation", "Kích hoạt offline"), T("One device", "Sử dụng trên một thiết bị") };
            var annualFeatures = new[] { T("Full PRO tool access", "Đầy đủ công cụ PRO"), T("Valid until expiration date", "Dùng đến ngày hết hạn"), T("Renew with a new license", "Gia hạn bằng license mới"), T("Licensed major version", "Phiên bản theo license"), T("Offline activation", "Kích hoạt offline"), T("One device", "Sử dụng trên một thiết bị") };
            var f = life ? perpetualFeatures : annualFeatures;
            // Feature rows start at y 182 and step 22 px, so the sixth row sits at y 292, just
            // above the copy button at y 314.
            for (int i = 0; i < f.Length; i++) Line(frame, "◉  " + f[i], 15, 182 + i * 22, 12, life ? "#FFEAB2" : "#DBE7FF", false);
            var copy = Action(life ? T("Copy Perpetual code", "Sao chép mã vĩnh viễn") : T("Copy Annual code", "Sao chép mã 1 năm"), 279, 38, life ? "#F4C430" : "#10213D", life ? "#1F2937" : "#59ABFF", life ? "#F4C430" : "#3B82F6", life ? 0 : 2);
            copy.ToolTip = life ? T("Copy an activation request for a perpetual license", "Sao chép yêu cầu cấp license vĩnh viễn") : T("Copy an activation request for a one-year license", "Sao chép yêu cầu cấp license 1 năm");
            // The card only reports which plan was clicked; the shared copyRequest delegate from
            // Render does the work and updates the request box.
            copy.Click += (_, _) => copyRequest(life ? "perpetual" : "annual");
            At(frame, copy, 15, 314);
            At(group, frame, 0, 15);
            At(root, group, left, 123);
            // The perpetual card always shows a badge, the annual card only when it is the current
            // plan; for a current plan the badge text is the current-plan label.
            if (life || current)
            {
                var badge = Box(230, 30, life ? "#FACC15" : "#2563EB", life ? "#FACC15" : "#2563EB", life ? "#FDE68A" : "#60A5FA", 12, 1);
                var tag = Label(current ? T("✓  CURRENT PLAN", "✓  GÓI ĐANG SỬ DỤNG") : T("★  ONE-TIME LICENSE", "★  KÍCH HOẠT VĨNH VIỄN"), 11, life ? "#111827" : "#FFFFFF", true);
                tag.HorizontalAlignment = HorizontalAlignment.Center; tag.VerticalAlignment = VerticalAlignment.Center;
                badge.Child = tag; At(frame, badge, 39, -15);
            }
            Action<bool> hover = entered =>
            {
                // When the system turns client-area animation off, the duration is zero, so the
                // card snaps to its hover state without animating.
                var duration = new Duration(TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? 180 : 0));
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                // On enter the card lifts 3 px and the glow fades to 0.45; on leave both go back
                // to 0. Starting a new animation replaces the running one, so quick enter and
                // leave do not pile up.
                lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(entered ? -3 : 0, duration) { EasingFunction = ease });
                glow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(entered ? 0.45 : 0, duration) { EasingFunction = ease });
                var color = (Color)ColorConverter.ConvertFromString(entered ? (life ? "#FFF0A3" : "#77CFFF") : (life ? "#FACC15" : "#31548D"));
                borderColor.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(color, duration) { EasingFunction = ease });
            };
            group.MouseEnter += (_, _) => hover(true);
            group.MouseLeave += (_, _) => hover(false);
        }
        /// <summary>
        /// Public entry point: it asks LicenseCore for the current grant and passes null when it is
        /// not active, so the rest of the layout only needs to test grant for null.
        /// </summary>
        internal static void Render(Window window)
        {
            Grant grant; string reason;
            bool active = LicenseCore.Current(out grant, out reason);
            Render(window, active ? grant : null, reason);
        }
        static void Render(Window window, Grant grant, string reason)
        {
            bool active = grant != null;
            // When active, 26 px are added for the customer and ID row; the top allowance is 14 px
            // when active and 24 px when not. For example, the dialog is 732+26+14 = 772 tall when
            // active and 732+0+24 = 756 when not, and the bottom buttons sit at y 640 and y 624.
            double viewboxExtraHeight = active ? 26 : 0;
            double viewboxTopAllowance = active ? 14 : 24;
            window.Title = active ? T("BrineRo Tools - License Management", "BrineRo Tools - Quản lý license") : T("BrineRo Tools - Upgrade & Activation", "BrineRo Tools - Nâng cấp & Kích hoạt");
            DialogSizing.Fit(window, 636, 732 + viewboxExtraHeight + viewboxTopAllowance, 0, 0, true);
            window.ResizeMode = ResizeMode.NoResize;
            window.Background = B("#030813");
            var root = new Canvas { Width = 680, Height = 764 + viewboxExtraHeight + viewboxTopAllowance, Background = B("#030813") };
            At(root, Box(658, 744 + viewboxExtraHeight + viewboxTopAllowance, "#07162F", "#060D1C", "#223A66", 18, 1), 12, 10);
            var title = Label(active ? T("BrineRo Tools PRO is Active", "BrineRo Tools PRO đã kích hoạt") : T("Upgrade to Unlock Full Power", "Kích hoạt để mở toàn bộ công cụ"), 20, "#F8FAFC", true);
            title.Width = 628; title.TextAlignment = TextAlignment.Center; At(root, title, 27, 22);
            var sub = Label(active ? T("Manage your license and renew your plan", "Quản lý license và gia hạn gói sử dụng") : T("Choose the plan that fits your workflow", "Chọn gói phù hợp với công việc của bạn"), 12, "#B7C5DF", false);
            sub.Width = 628; sub.TextAlignment = TextAlignment.Center; At(root, sub, 27, 54);
            At(root, Box(628, 32, "#0A1220", "#0A1220", "#2F4C7F", 12, 1), 27, 77);
            // Nested choice: an active annual grant shows its expiry date as yyyy-MM-dd, any other
            // active plan shows the no-expiration text, and an inactive state shows the prompt to
            // activate. The reason from LicenseCore is kept as the tooltip.
            var current = Label(active ? grant.Plan == "annual" ? T("PRO ANNUAL • Active through ", "PRO HẰNG NĂM • Hạn sử dụng ") + grant.Expires.ToString("yyyy-MM-dd") : T("PRO PERPETUAL • Activated • No expiration", "PRO VĨNH VIỄN • Đã kích hoạt • Không hết hạn") : T("Not activated • Activate a license to unlock BrineRo tools", "Chưa kích hoạt • Nhập license để mở công cụ BrineRo"), 12, active ? "#22C55E" : "#DBE7FF", true);
            current.Width = 600; current.TextAlignment = TextAlignment.Center; current.TextTrimming = TextTrimming.CharacterEllipsis; current.ToolTip = reason;
            At(root, current, 41, 85);
            At(root, Box(628, 121 + viewboxExtraHeight + viewboxTopAllowance, "#0A1220", "#0A1220", "#2C4B7E", 12, 1), 27, 518);
            At(root, Artwork(active ? "check" : "lock", 26, 28, false), 42, 528);
            Line(root, active ? T("Manage your license", "Quản lý license") : T("Already have a license?", "Đã có license?"), 78, 527, 14, active ? "#4ADE80" : "#C084FC", true);
            if (active)
            {
                var customer = Label(T("Customer: ", "Khách hàng: ") + grant.Customer, 11, "#D7DEEC", false);
                customer.Width = 236; customer.TextTrimming = TextTrimming.CharacterEllipsis; customer.ToolTip = grant.Customer; At(root, customer, 78, 547);
                var id = Label("License ID: " + grant.Id, 11, "#D7DEEC", false);
                id.Width = 303; id.TextTrimming = TextTrimming.CharacterEllipsis; id.ToolTip = grant.Id; At(root, id, 330, 547);
            }
            // With no active license the request box starts on the annual plan. This local
            // variable is captured by the lambdas below, so later plan choices change what the
            // bottom copy button copies.
            string requestedPlan = active ? grant.Plan : "annual";
            var sourceLine = Label("", 11, "#B7C5DF", false);
            var requestDescription = new Run(RequestHint(requestedPlan));
            var mail = new Run(SupportEmail);
            string copyEmailHint = T("Click to copy email address", "Bấm để sao chép địa chỉ email");
            var email = new Hyperlink(mail) { Foreground = B("#82C4FF"), ToolTip = copyEmailHint };
            var copiedFeedback = new Run { Foreground = B("#4ADE80"), FontWeight = FontWeights.SemiBold };
            // The copied mark is cleared after 3 seconds. Stopping before starting on each click
            // restarts the countdown, so repeated clicks always keep the mark visible for the full
            // 3 seconds.
            var feedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            feedbackTimer.Tick += (_, _) =>
            {
                feedbackTimer.Stop();
                copiedFeedback.Text = "";
                email.ToolTip = copyEmailHint;
            };
            email.Click += (_, _) =>
            {
                try
                {
                    Clipboard.SetText(SupportEmail);
                    copiedFeedback.Text = T("  ✓ Copied", "  ✓ Đã sao chép");
                    email.ToolTip = T("Email copied", "Đã sao chép email");
                    feedbackTimer.Stop();
                    feedbackTimer.Start();
                }
                catch (Exception ex) { MessageBox.Show(window, ex.Message); }
            };
            // When Render replaces the content, the old text block unloads and its timer stops, so
            // a pending tick does not act on elements that are no longer shown.
            sourceLine.Unloaded += (_, _) => feedbackTimer.Stop();
            sourceLine.Inlines.Add(requestDescription);
            sourceLine.Inlines.Add(email);
            sourceLine.Inlines.Add(copiedFeedback);
            At(root, sourceLine, 78, active ? 566 : 548);
            string request = "";
            // If the request cannot be built, the box stays empty and its tooltip shows the error,
            // which replaces the grant's reason. The copy button below is then disabled.
            try { request = LicenseCore.CreateRequest("brinero-tools", "1", LicenseCore.Device(), requestedPlan); }
            catch (Exception ex) { reason = ex.Message; }
            var code = new TextBox { Text = request, IsReadOnly = true, Width = 590, Height = 46, FontFamily = new FontFamily("Consolas"), FontSize = 14, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Center, Background = B("#071224"), Foreground = B("#F1F5F9"), BorderBrush = B("#2C4B7E"), Padding = new Thickness(6, 4, 6, 4), ToolTip = request == "" ? reason : request };
            At(root, code, 45, active ? 586 : 570);
            var copy = Action(T("Copy activation request", "Sao chép mã kích hoạt"), 174, 28, "#10213D", "#59ABFF", "#31548D", 1);
            copy.FontSize = 11; copy.IsEnabled = request != ""; At(root, copy, 45, 600 + viewboxExtraHeight + viewboxTopAllowance);
            // Builds the request and copies it before changing any state. If either step throws,
            // only an error box appears and the remembered plan, box text and hint stay as they
            // were. The button caption changes to a copied label and stays that way until the next
            // Render.
            Action<string> copyRequest = selectedPlan =>
            {
                try { string value = LicenseCore.CreateRequest("brinero-tools", "1", LicenseCore.Device(), selectedPlan); Clipboard.SetText(value); requestedPlan = selectedPlan; code.Text = value; code.ToolTip = value; requestDescription.Text = RequestHint(selectedPlan); copy.Content = selectedPlan == "annual" ? T("Annual code copied!", "Đã chép mã 1 năm!") : T("Perpetual code copied!", "Đã chép mã vĩnh viễn!"); }
                catch (Exception ex) { MessageBox.Show(window, ex.Message); }
            };
            copy.Click += (_, _) => copyRequest(requestedPlan);
            Plan(root, false, window, grant, copyRequest);
            Plan(root, true, window, grant, copyRequest);
            var imp = Action(T("Import license...", "Nhập license..."), 174, 28, "#123A2C", "#86EFAC", "#227454", 1);
            imp.FontSize = 11; At(root, imp, 230, 600 + viewboxExtraHeight + viewboxTopAllowance); imp.Click += (_, _) => Import(window, null);
            // Remove activation is offered only while the stored license file exists. After a
            // confirmed delete, Render rebuilds the window from whatever LicenseCore then reports.
            if (File.Exists(LicenseCore.Store))
            {
                var off = Action(T("Remove activation", "Xóa kích hoạt"), 174, 28, "#211628", "#D8B4FE", "#59386D", 1);
                off.FontSize = 11; At(root, off, 415, 600 + viewboxExtraHeight + viewboxTopAllowance);
                off.Click += (_, _) => {
                    if (MessageBox.Show(window, T("Remove the local activation? Keep your license file to activate again.", "Xóa kích hoạt đang lưu? Giữ file license để kích hoạt lại."), "BrineRo Tools", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    { try { File.Delete(LicenseCore.Store); Render(window); } catch (Exception ex) { MessageBox.Show(window, ex.Message); } }
                };
            }
            At(root, Box(628, 55, "#0A1220", "#0A1220", "#2C4B7E", 12, 1), 27, 649 + viewboxExtraHeight + viewboxTopAllowance);
            var names = new[] { T("Signed license", "License có chữ ký"), T("Offline license", "Dùng offline"), T("One device", "Một thiết bị"), T("Easy renewal", "Dễ gia hạn") };
            var descriptions = new[] { T("Verified on activation", "Xác minh khi kích hoạt"), T("No internet required", "Không cần internet"), T("Bound to your machine", "Gắn với máy của bạn"), T("Import a new license", "Nhập license mới") };
            // Left edges of the four feature columns; each column's name and description start 32
            // px to the right of its 24 px icon.
            var x = new[] { 45d, 205d, 365d, 510d };
            for (int i = 0; i < 4; i++) { At(root, LicenseFeatureIcon(i), x[i], 663 + viewboxExtraHeight + viewboxTopAllowance); Line(root, names[i], x[i] + 32, 659 + viewboxExtraHeight + viewboxTopAllowance, 11, "#E8EEFB", true); Line(root, descriptions[i], x[i] + 32, 678 + viewboxExtraHeight + viewboxTopAllowance, 10, "#9FB2D9", false); }
            var cancel = Action(active ? T("Close", "Đóng") : T("Maybe later", "Để sau"), 106, 35, "#060D1C", "#C7D2FE", "#334155", 1);
            // IsCancel lets the Esc key trigger this button as well, closing the window.
            cancel.FontSize = 13; cancel.IsCancel = true; cancel.Click += (_, _) => window.Close();
            At(root, cancel, 549, 713 + viewboxExtraHeight + viewboxTopAllowance);
            // DownOnly means the Viewbox shrinks the fixed 680-wide canvas to fit a smaller window
            // but never enlarges it beyond its design size.
            window.Content = new Viewbox { Child = root, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
        }
        /// <summary>
        /// Any plan other than "annual" is labeled perpetual. The text ends with the send-to prompt
        /// because the email hyperlink is the next inline in the same line.
        /// </summary>
        static string RequestHint(string plan)
        {
            return T("Request: ", "Yêu cầu: ") + (plan == "annual" ? T("Annual (1 year)", "1 năm") : T("Perpetual", "Vĩnh viễn")) + T(" • Send the copied code to ", " • Gửi mã đã sao chép tới ");
        }
    }
}
