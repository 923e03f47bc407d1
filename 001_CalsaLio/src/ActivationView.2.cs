/*
 * Builds the licensing window in code on a fixed-size Canvas that a Viewbox scales to the window,
 * and gates tools on having a current license. Render asks LicenseCore for the current grant and
 * lays out, in order: a header, a status strip, two plan cards, a request, import and remove area,
 * and a footer. Whenever the license changes, after an import or a removal, Render runs again and
 * replaces window.Content from scratch. The plan cards and the copy button share one closure that
 * regenerates the activation request for a chosen plan and updates the request box, the hint and
 * the button label together. Require is the gate: it returns true when a license is current and
 * otherwise shows the reason in a message box.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrineRo.Licensing;
using Microsoft.Win32;

namespace CalsaLio
{
    internal static class ActivationView
    {
        /// <summary>
        /// Parses a colour string into a new Brush on every call; an unparseable string throws.
        /// </summary>
        private static Brush B(string s) { return (Brush)new BrushConverter().ConvertFromString(s); }
        /// <summary>
        /// Positions the element on the canvas and then adds it; children added later draw on top
        /// of earlier ones, which is how badges overlay cards.
        /// </summary>
        private static void At(Canvas c, UIElement e, double x, double y) { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); c.Children.Add(e); }
        /// <summary>
        /// The bold flag maps to ExtraBold, not Bold.
        /// </summary>
        private static TextBlock Label(string s, double size, string color, bool bold) { return new TextBlock { Text = s, FontFamily = new FontFamily("Segoe UI"), FontSize = size, Foreground = B(color), FontWeight = bold ? FontWeights.ExtraBold : FontWeights.Normal }; }
        private static void Line(Canvas c, string s, double x, double y, double size, string color, bool bold) { At(c, Label(s, size, color, bold), x, y); }
        private static Border Box(double w, double h, string start, string end, string stroke, double radius, double thickness)
        {
            return new Border { Width = w, Height = h, CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(thickness), BorderBrush = B(stroke), Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(start), (Color)ColorConverter.ConvertFromString(end), 45) };
        }
        /// <summary>
        /// Replacing the Template removes the default button chrome, so the Border template-binds
        /// Background, BorderBrush and BorderThickness back to the button's own values; this is why
        /// the colours passed here show at all.
        /// </summary>
        private static Button Action(string title, double w, double h, string fill, string text, string stroke, double thickness)
        {
            var b = new Button { Content = title, Width = w, Height = h, Background = B(fill), Foreground = B(text), BorderBrush = B(stroke), BorderThickness = new Thickness(thickness), FontSize = 14, FontWeight = FontWeights.ExtraBold, Cursor = System.Windows.Input.Cursors.Hand };
            var t = new ControlTemplate(typeof(Button));
            var f = new FrameworkElementFactory(typeof(Border));
            f.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            f.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            f.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            f.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            f.AppendChild(content);
            t.VisualTree = f;
            // The hover trigger only lowers the opacity to 0.85; no other visual state is defined.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
            t.Triggers.Add(hover);
            b.Template = t;
            return b;
        }
        private static Image Artwork(string name, double width, double height, bool glow)
        {
            var img = new BitmapImage();
            // The resource name is "BrineRo.Activation." plus the name plus ".png", for example
            // "BrineRo.Activation.gem.png"; GetManifestResourceStream returns null when no
            // resource has that name.
            using (var stream = typeof(ActivationView).Assembly.GetManifestResourceStream("BrineRo.Activation." + name + ".png"))
            {
                img.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the stream can be disposed when
                // the using block ends; Freeze makes the bitmap immutable and usable from any
                // thread.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = stream;
                img.EndInit();
                img.Freeze();
            }
            var image = new Image { Source = img, Width = width, Height = height, Stretch = Stretch.Uniform };
            // When glow is set, "gem" gets a DeepSkyBlue shadow and every other name gets
            // CornflowerBlue.
            if (glow) image.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = name == "gem" ? Colors.DeepSkyBlue : Colors.CornflowerBlue, BlurRadius = 30, ShadowDepth = 0, Opacity = 0.65 };
            return image;
        }
        /// <summary>
        /// Picks one of the two strings through UiLanguage.Text, so every visible text is supplied
        /// in both forms.
        /// </summary>
        private static string T(string en, string vi) { return UiLanguage.Text(en, vi); }
        internal static bool Require()
        {
            Grant grant;
            string reason;
            // A current license returns at once; otherwise the reason text from LicenseCore is
            // appended to the message and the caller gets false.
            if (LicenseCore.Current(out grant, out reason)) return true;
            MessageBox.Show(T("Activate BrineRo Tools to run this tool. Type CBLICENSE.\n\n", "Kích hoạt BrineRo Tools để chạy công cụ. Gõ CBLICENSE.\n\n") + reason, "BrineRo Tools", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        /// <summary>
        /// When a plan is expected, the file is first verified for this device, product
        /// "brinero-tools", version "1" and today, and it is rejected if it carries the other plan.
        /// Any failure in verifying or importing ends in the warning box.
        /// </summary>
        private static void Import(Window owner, string expectedPlan)
        {
            var dialog = new OpenFileDialog { Filter = "BrineRo license (*.cbl; *.brinero-license)|*.cbl;*.brinero-license", DefaultExt = ".cbl", CheckFileExists = true };
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // simply returns.
            if (dialog.ShowDialog(owner) != true) return;
            try
            {
                // A plan mismatch is thrown as InvalidDataException, so it reaches the same catch
                // and the same warning box as any verification failure.
                if (expectedPlan != null) { var selected = LicenseCore.Verify(File.ReadAllText(dialog.FileName), LicenseCore.Device(), "brinero-tools", "1", System.DateTime.Today); if (selected.Plan != expectedPlan) throw new InvalidDataException(T("This file is for the other plan. Use Import license below to activate it.", "File này thuộc gói khác. Dùng nút Nhập license bên dưới để kích hoạt.")); }
                // LicenseCore.Import is given the file path, and this step runs for both null and
                // non-null expected plans.
                LicenseCore.Import(dialog.FileName);
                // The window is rebuilt before the success box appears, so the new plan is already
                // shown behind it.
                Render(owner);
                MessageBox.Show(owner, T("License activated successfully.", "Kích hoạt thành công."), "BrineRo Tools");
            }
            catch (System.Exception e) { MessageBox.Show(owner, e.Message, T("Activation failed", "Kích hoạt thất bại"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        /// <summary>
        /// Draws one plan card: life selects the perpetual card, otherwise the annual card. Cards
        /// are 309 wide at x 27 and 346, so the annual card ends at 336 and a 10 px gap precedes
        /// the perpetual card, which ends at 655, the right edge of the 628-wide inner panel that
        /// starts at 27.
        /// </summary>
        private static void Plan(Canvas root, bool life, Window owner, Grant grant, System.Action<string> copyRequest)
        {
            // A null grant makes neither card current; otherwise the card matches only when the
            // plan string equals "perpetual" or "annual" exactly.
            var current = grant != null && grant.Plan == (life ? "perpetual" : "annual");
            double x = life ? 346 : 27;
            var card = new Canvas { Width = 309, Height = 366 };
            At(card, Box(309, 366, life ? "#1F1807" : "#0A1934", life ? "#181205" : "#08152D", life ? "#FACC15" : "#31548D", 16, life ? 2 : 1), 0, 0);
            Line(card, life ? "PRO PERPETUAL" : "PRO ANNUAL", 15, 29, 20, "#F8FAFC", true);
            Line(card, life ? T("One-time license", "License vĩnh viễn") : T("Flexible yearly access", "Gia hạn hằng năm"), 15, 68, 13, life ? "#FACC15" : "#6BB7FF", true);
            Line(card, life ? T("Forever", "Vĩnh viễn") : T("12 months", "12 tháng"), 15, 104, 26, life ? "#FFD64D" : "#4EA3FF", true);
            Line(card, life ? T("Pay once, use forever", "Thanh toán một lần") : T("Renew every year", "Sử dụng theo thời hạn license"), 15, 150, 13, "#B7C5DF", false);
            At(card, Artwork(life ? "gem" : "rocket", 86, life ? 82 : 90, true), life ? 196 : 196, life ? 81 : 72);
            At(card, new Border { Width = 279, Height = 1, Background = B("#355D9A") }, 15, 174);
            string[] benefits = life ? new[] { T("Full PRO tool access", "Đầy đủ công cụ PRO"), T("No expiration date", "Không hết hạn sử dụng"), T("Products listed in license", "Sản phẩm theo license"), T("Licensed major version", "Phiên bản theo license"), T("Offline activation", "Kích hoạt offline"), T("One device", "Sử dụng trên một thiết bị") } : new[] { T("Full PRO tool access", "Đầy đủ công cụ PRO"), T("Valid until expiration date", "Dùng đến ngày hết hạn"), T("Renew with a new license", "Gia hạn bằng license mới"), T("Licensed major version", "Phiên bản theo license"), T("Offline activation", "Kích hoạt offline"), T("One device", "Sử dụng trên một thiết bị") };
            // The six benefit rows start at y 182 and are spaced 22 apart, so the last row sits at
            // 292, above the copy button at 314.
            for (int i = 0; i < benefits.Length; i++) Line(card, "◉  " + benefits[i], 15, 182 + i * 22, 12, life ? "#FFEAB2" : "#DBE7FF", false);
            string requestTitle = life ? T("Copy Perpetual code", "Sao chép mã vĩnh viễn") : T("Copy Annual code", "Sao chép mã 1 năm");
            var copyButton = Action(requestTitle, 279, 38, life ? "#F4C430" : "#10213D", life ? "#1F2937" : "#59ABFF", life ? "#F4C430" : "#3B82F6", life ? 0 : 2);
            copyButton.ToolTip = life ? T("Copy an activation request for a perpetual license", "Sao chép yêu cầu cấp license vĩnh viễn") : T("Copy an activation request for a one-year license", "Sao chép yêu cầu cấp license 1 năm");
            // The click passes only the plan string; generating the request, copying it and
            // updating the shared UI all happen in the closure supplied by Render.
            copyButton.Click += (_, __) => copyRequest(life ? "perpetual" : "annual");
            At(card, copyButton, 15, 314);
            At(root, card, x, 138);
            // The perpetual card always gets a badge, either the current-plan text or the one-time
            // text, while the annual card gets one only when it is current.
            if (life || current)
            {
                var badge = Box(230, 30, life ? "#FACC15" : "#2563EB", life ? "#FACC15" : "#2563EB", life ? "#FDE68A" : "#60A5FA", 12, 1);
                var badgeText = Label(current ? T("✓  CURRENT PLAN", "✓  GÓI ĐANG SỬ DỤNG") : T("★  ONE-TIME LICENSE", "★  KÍCH HOẠT VĨNH VIỄN"), 11, life ? "#111827" : "#FFFFFF", true);
                badgeText.HorizontalAlignment = HorizontalAlignment.Center;
                badgeText.VerticalAlignment = VerticalAlignment.Center;
                badge.Child = badgeText;
                // An x offset of 39 centres the 230-wide badge over the 309-wide card, and y 123
                // lets it overhang the card top at 138 by 15 px; it is added after the card, so it
                // draws above it.
                At(root, badge, x + 39, 123);
            }
        }
        internal static void Render(Window window)
        {
            Grant grant;
            string reason;
            bool hasLicense = LicenseCore.Current(out grant, out reason);
            // The grant is passed only when Current succeeds, while reason is passed in either
            // case and becomes the status tooltip.
            Render(window, hasLicense ? grant : null, reason);
        }
        private static void Render(Window window, Grant grant, string reason)
        {
            bool hasLicense = grant != null;
            // A licensed layout gets 44 extra pixels for the customer and license ID lines, and
            // everything below them shifts down by that amount. For example, the window height
            // goes from 804 to 848 and the button row from y 600 to 644.
            double licenseY = hasLicense ? 44 : 0;
            window.Title = hasLicense ? T("BrineRo Tools - License Management", "BrineRo Tools - Quản lý license") : T("BrineRo Tools - Upgrade & Activation", "BrineRo Tools - Nâng cấp & Kích hoạt");
            // Width and height are pinned by equal minimums and NoResize; the Viewbox scales the
            // 680 by 764 (plus licenseY) canvas uniformly into the client area.
            window.Width = 698; window.Height = 804 + licenseY; window.MinWidth = 698; window.MinHeight = 804 + licenseY;
            window.ResizeMode = ResizeMode.NoResize; window.Background = B("#030813");
            var root = new Canvas { Width = 680, Height = 764 + licenseY, Background = B("#030813") };
            At(root, Box(658, 744 + licenseY, "#07162F", "#060D1C", "#223A66", 18, 1), 12, 10);
            var title = Label(hasLicense ? T("BrineRo Tools PRO is Active", "BrineRo Tools PRO đã kích hoạt") : T("Upgrade to Unlock Full Power", "Kích hoạt để mở toàn bộ công cụ"), 20, "#F8FAFC", true); title.Width = 628; title.TextAlignment = TextAlignment.Center; At(root, title, 27, 22);
            var subtitle = Label(hasLicense ? T("Manage your license and renew your plan", "Quản lý license và gia hạn gói sử dụng") : T("Choose the plan that fits your workflow", "Chọn gói phù hợp với công việc của bạn"), 12, "#B7C5DF", false); subtitle.Width = 628; subtitle.TextAlignment = TextAlignment.Center; At(root, subtitle, 27, 54);
            At(root, Box(628, 32, "#0A1220", "#0A1220", "#2F4C7F", 12, 1), 27, 77);
            // This is a nested conditional. A licensed "annual" plan shows the expiry date as
            // yyyy-MM-dd, any other licensed plan shows the perpetual text, and no license shows
            // the not-activated text.
            var status = hasLicense ? grant.Plan == "annual" ? T("PRO ANNUAL • Active through ", "PRO HẰNG NĂM • Hạn sử dụng ") + grant.Expires.ToString("yyyy-MM-dd") : T("PRO PERPETUAL • Activated • No expiration", "PRO VĨNH VIỄN • Đã kích hoạt • Không hết hạn") : T("Not activated • Activate a license to unlock BrineRo tools", "Chưa kích hoạt • Nhập license để mở công cụ BrineRo");
            var statusText = Label(status, 12, hasLicense ? "#22C55E" : "#DBE7FF", true);
            statusText.Width = 600; statusText.TextAlignment = TextAlignment.Center; statusText.TextTrimming = TextTrimming.CharacterEllipsis; statusText.ToolTip = reason;
            At(root, statusText, 41, 85);
            At(root, Box(628, 121 + licenseY, "#0A1220", "#0A1220", "#2C4B7E", 12, 1), 27, 518);
            At(root, Artwork(hasLicense ? "check" : "lock", 26, 28, false), 42, 528);
            Line(root, hasLicense ? T("Manage your license", "Quản lý license") : T("Already have a license?", "Đã có license?"), 78, 527, 14, hasLicense ? "#4ADE80" : "#C084FC", true);
            if (hasLicense)
            {
                // The customer and ID lines at y 547 and 565 fill the extra 44 px, pushing the
                // request hint from 548 to 592; long values are trimmed, with the full text in the
                // tooltip.
                var customer = Label(T("Customer: ", "Khách hàng: ") + grant.Customer, 11, "#D7DEEC", false); customer.Width = 555; customer.TextTrimming = TextTrimming.CharacterEllipsis; customer.ToolTip = grant.Customer; At(root, customer, 78, 547);
                var code = Label("License ID: " + grant.Id, 11, "#D7DEEC", false); code.Width = 555; code.TextTrimming = TextTrimming.CharacterEllipsis; code.ToolTip = grant.Id; At(root, code, 78, 565);
            }
            // The initial request is for the current plan when licensed, so it acts as a renewal
            // request, and for "annual" otherwise.
            string requestedPlan = hasLicense ? grant.Plan : "annual";
            var requestHint = Label(RequestHint(requestedPlan), 11, "#B7C5DF", false);
            At(root, requestHint, 78, 548 + licenseY);
            string request = "";
            // If creating the request fails, its message replaces reason, so the empty request box
            // shows the error as its tooltip, and the copy button below stays disabled.
            try { request = LicenseCore.CreateRequest("brinero-tools", "1", LicenseCore.Device(), requestedPlan); }
            catch (System.Exception access) { reason = access.Message; }
            var requestText = new TextBox { Text = request, IsReadOnly = true, Width = 590, Height = 22, FontFamily = new FontFamily("Consolas"), FontSize = 8.5, Background = B("#071224"), Foreground = B("#D7DEEC"), BorderBrush = B("#2C4B7E"), Padding = new Thickness(4, 2, 4, 2), ToolTip = request == "" ? reason : request };
            At(root, requestText, 45, 570 + licenseY);
            var copyRequest = Action(T("Copy activation request", "Sao chép mã kích hoạt"), 174, 28, "#10213D", "#59ABFF", "#31548D", 1); copyRequest.FontSize = 11; copyRequest.IsEnabled = request != ""; At(root, copyRequest, 45, 600 + licenseY);
            // Regenerates the request for the selected plan and puts it on the clipboard first;
            // only after both succeed does it update requestedPlan, the box, the hint and the
            // button label. A failure in either step shows a message and leaves all of them
            // unchanged.
            System.Action<string> copyRequestForPlan = selectedPlan =>
            {
                try
                {
                    string selectedRequest = LicenseCore.CreateRequest("brinero-tools", "1", LicenseCore.Device(), selectedPlan);
                    System.Windows.Clipboard.SetText(selectedRequest);
                    // requestedPlan is a captured local, so later clicks on the copy button reuse
                    // whichever plan was copied last.
                    requestedPlan = selectedPlan;
                    requestText.Text = selectedRequest;
                    requestText.ToolTip = selectedRequest;
                    requestHint.Text = RequestHint(selectedPlan);
                    copyRequest.Content = selectedPlan == "annual" ? T("Annual code copied!", "Đã chép mã 1 năm!") : T("Perpetual code copied!", "Đã chép mã vĩnh viễn!");
                }
                catch (System.Exception ex) { MessageBox.Show(window, ex.Message); }
            };
            // requestedPlan is read at click time, not when the handler is attached.
            copyRequest.Click += (_, __) => copyRequestForPlan(requestedPlan);
            Plan(root, false, window, grant, copyRequestForPlan); Plan(root, true, window, grant, copyRequestForPlan);
            // Passing a null expected plan skips the plan check, so any valid license file can be
            // imported here.
            var import = Action(T("Import license...", "Nhập license..."), 174, 28, "#123A2C", "#86EFAC", "#227454", 1); import.FontSize = 11; At(root, import, 230, 600 + licenseY); import.Click += (_, __) => Import(window, null);
            // The Remove button appears only if the store file exists when the window is built.
            if (File.Exists(LicenseCore.Store))
            {
                var remove = Action(T("Remove activation", "Xóa kích hoạt"), 174, 28, "#211628", "#D8B4FE", "#59386D", 1); remove.FontSize = 11; At(root, remove, 415, 600 + licenseY);
                // After a Yes answer, the store file is deleted and Render re-reads the license
                // state, so the window falls back to the unlicensed layout when nothing else is
                // current.
                remove.Click += (sender, args) => { if (MessageBox.Show(window, T("Remove the local activation? Keep your license file to activate again.", "Xóa kích hoạt đang lưu? Giữ file license để kích hoạt lại."), "BrineRo Tools", MessageBoxButton.YesNo) == MessageBoxResult.Yes) { try { File.Delete(LicenseCore.Store); Render(window); } catch (System.Exception ex) { MessageBox.Show(window, ex.Message); } } };
            }
            At(root, Box(628, 55, "#0A1220", "#0A1220", "#2C4B7E", 12, 1), 27, 649 + licenseY);
            string[] trust = { T("✓ Signed license", "✓ License có chữ ký"), T("⌁ Offline license", "⌁ Dùng offline"), T("▣ One device", "▣ Một thiết bị"), T("↻ Easy renewal", "↻ Dễ gia hạn") };
            string[] detail = { T("Verified on activation", "Xác minh khi kích hoạt"), T("No internet required", "Không cần internet"), T("Bound to your machine", "Gắn với máy của bạn"), T("Import a new license", "Nhập license mới") };
            // These are the left x positions of the four footer columns, used for both the title
            // line and the detail line.
            double[] xs = { 45, 205, 365, 510 };
            for (int i = 0; i < 4; i++) { Line(root, trust[i], xs[i], 659 + licenseY, 11, "#E8EEFB", true); Line(root, detail[i], xs[i], 678 + licenseY, 10, "#9FB2D9", false); }
            // IsCancel makes Escape press this button, and its Click handler closes the window.
            var close = Action(hasLicense ? T("Close", "Đóng") : T("Maybe later", "Để sau"), 106, 35, "#060D1C", "#C7D2FE", "#334155", 1); close.FontSize = 13; close.IsCancel = true; close.Click += (_, __) => window.Close(); At(root, close, 549, 713 + licenseY);
            window.Content = new Viewbox { Child = root, Stretch = Stretch.Uniform };
        }
        /// <summary>
        /// Only "annual" gets the one-year wording; every other plan string is described as
        /// perpetual.
        /// </summary>
        private static string RequestHint(string plan)
        {
            return T("Request: ", "Yêu cầu: ") + (plan == "annual" ? T("Annual (1 year)", "1 năm") : T("Perpetual", "Vĩnh viễn")) + T(" • Send the copied code to your administrator", " • Gửi mã đã sao chép để được cấp license");
        }
    }
}
