/*
 * Builds the About dialog's content in code on a window the caller supplies. Render sets the
 * title, size, background and an F1 key hook, then fills the window with a footer docked at the
 * bottom and a scrolling body above it. Small helpers turn colour strings, language pairs and
 * captions into brushes, text blocks, buttons and cards, so each visual piece is one call.
 * PackageVersion reads the version from a package manifest one folder above Plugin.Root and falls
 * back to a local-build label. The buttons either close the window, call the help display with the
 * index topic, or hand a web or mail URI to the shell through Open.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;

namespace CalsaLio;

internal static class AboutView
{
    /// <summary>
    /// Parses a colour string such as "#172033" into a new SolidColorBrush on every call; a string
    /// ColorConverter cannot parse throws, so every colour literal here must stay valid.
    /// </summary>
    private static Brush B(string value) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
    /// <summary>
    /// Every visible caption passes through here with both wordings, and UiLanguage.Text returns
    /// the one that is shown.
    /// </summary>
    private static string T(string en, string vi) => UiLanguage.Text(en, vi);
    /// <summary>
    /// Wrapping is always on, so long labels break within the card or header width; bold maps to
    /// SemiBold, not Bold.
    /// </summary>
    private static TextBlock Text(string value, double size, string color, bool bold = false) =>
        new()
        {
            Text = value,
            FontSize = size,
            Foreground = B(color),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
        };
    internal static string PackageVersion()
    {
        try
        {
            // The ".." steps from Plugin.Root up to its parent folder, where the manifest is
            // looked for.
            string p = Path.Combine(Plugin.Root, "..", "PackageContents.xml");
            // A missing root element or AppVersion attribute falls through the null-conditionals
            // to the local label, and any load or parse failure reaches the catch, so the header
            // always gets some version text.
            return System.Xml.Linq.XDocument.Load(p).Root?.Attribute("AppVersion")?.Value
                ?? T("Local build", "Bản cục bộ");
        }
        catch { return T("Local build", "Bản cục bộ"); }
    }

    /// <summary>
    /// Shared factory for the Close and link buttons; the 10-unit right margin spaces buttons in
    /// the WrapPanel, and Close overrides it.
    /// </summary>
    private static Button Action(string caption, string fill, string color, Action callback)
    {
        var b = new Button
        {
            Content = caption,
            Padding = new Thickness(16, 10, 16, 10),
            Background = B(fill),
            Foreground = B(color),
            BorderBrush = B(fill),
            BorderThickness = new Thickness(1),
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // The click arguments are discarded, so callers can pass a plain Action such as
        // window.Close.
        b.Click += (_, _) => callback();
        return b;
    }
    private static void Open(Window owner, string uri)
    {
        // On .NET 8 UseShellExecute must be true for a web or mailto URI to open in its registered
        // handler; otherwise Process.Start treats it as an executable path and throws.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(owner, ex.Message, "BrineRo"); }
    }
    /// <summary>
    /// Each card stacks a numbered title in the accent colour, a dark tools line and a grey
    /// description inside a rounded panel; the 5-unit margin leaves 10 units between neighbouring
    /// cards.
    /// </summary>
    private static Border Card(string number, string title, string tools, string description, string accent)
    {
        var stack = new StackPanel();
        stack.Children.Add(Text(number + "  /  " + title, 15, accent, true));
        stack.Children.Add(new TextBlock
        {
            Text = tools,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = B("#172033"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 5)
        });
        stack.Children.Add(Text(description, 12, "#526176"));
        return new Border
        {
            Background = DialogTheme.Surface,
            BorderBrush = DialogTheme.Divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(17),
            Margin = new Thickness(5),
            Child = stack
        };
    }
    internal static void Render(Window window)
    {
        window.Title = T("About BrineRo", "Giới thiệu BrineRo");
        DialogSizing.Fit(window, 760, 690, 480, 360);
        window.Background = DialogTheme.Background;
        // PreviewKeyDown tunnels from the window before the focused control sees the key, so F1
        // works even while a button has focus; setting Handled keeps the key from going further.
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.F1)
            {
                e.Handled = true;
                BrineroHelp.Show("index", true);
            }
        };
        var root = new DockPanel();
        window.Content = root;

        // The footer is docked to the bottom and added before the scroll viewer because the root
        // DockPanel gives its last child the remaining space; in the other order the footer would
        // take that space.
        var footer = new DockPanel
        {
            Margin = new Thickness(25, 10, 25, 16),
            LastChildFill = true
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var close = Action(T("Close", "Đóng"), "#E4ECF5", "#172033", window.Close);
        // IsCancel makes Escape click this button, so Escape closes the dialog.
        close.IsCancel = true;
        close.MinWidth = 85;
        close.Margin = new Thickness(12, 0, 0, 0);
        // Close docks right, and the text added after it fills what is left because LastChildFill
        // is true.
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(new TextBlock
        {
            Text = "© 2026 BrineRoPro  ·  brineropro.example",
            FontSize = 12,
            Foreground = B("#526176"),
            VerticalAlignment = VerticalAlignment.Center
        });
        // Disabling horizontal scrolling limits the content to the viewport width, which is what
        // lets the text and the card grid wrap; the vertical bar appears only when the content is
        // taller than the window.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        root.Children.Add(scroll);

        var main = new StackPanel();
        scroll.Content = main;
        var header = new Border
        {
            Background = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString("#061A33"),
                (Color)ColorConverter.ConvertFromString("#0B3F91"),
                25),
            Padding = new Thickness(30, 26, 30, 26)
        };
        main.Children.Add(header);
        var headerStack = new StackPanel();
        header.Child = headerStack;

        var mark = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 23)
        };
        headerStack.Children.Add(mark);
        using (Stream? logoStream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("BrineRo.Brand.brineropro.png"))
        {
            // If the resource name matches nothing, the stream is null and the header shows the
            // product text without a logo.
            if (logoStream != null)
            {
                var logo = new BitmapImage();
                logo.BeginInit();
                // OnLoad decodes the whole image during EndInit, which is needed because the using
                // block disposes the stream right after; Freeze then makes the bitmap read-only.
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.StreamSource = logoStream;
                logo.EndInit();
                logo.Freeze();
                mark.Children.Add(new Image
                {
                    Source = logo,
                    Width = 50,
                    Height = 50,
                    Margin = new Thickness(0, 0, 13, 0)
                });
            }
        }
        var product = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        mark.Children.Add(product);
        product.Children.Add(Text("BRINEROPRO", 20, "#FFFFFF", true));
        product.Children.Add(Text("Engineering Automation Ecosystem", 12, "#BBD0ED"));

        headerStack.Children.Add(Text(T("BrineRo Tools", "BrineRo Tools"), 33, "#FFFFFF", true));
        headerStack.Children.Add(new TextBlock
        {
            Text = T("Work faster in AutoCAD.", "Làm việc hiệu quả hơn trong AutoCAD."),
            FontSize = 22,
            Foreground = B("#7DCEFF"),
            Margin = new Thickness(0, 4, 0, 10)
        });
        headerStack.Children.Add(Text(
            T("Practical tools for repetitive drafting, drawing cleanup and engineering workflows.",
              "Tự động hóa thao tác lặp lại, làm sạch bản vẽ và hỗ trợ công việc thiết kế kỹ thuật."),
            14,
            "#D4E2F4"));
        // PackageVersion runs on every Render, so the manifest is read again each time the dialog
        // opens.
        var version = new Border
        {
            Background = B("#163B65"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 17, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Child = Text(
                "Ribbon " + PackageVersion() + "   |   AutoCAD 2023–2027   |   Windows 64-bit",
                12, "#E2EEFF")
        };
        headerStack.Children.Add(version);

        var body = new StackPanel { Margin = new Thickness(25, 20, 25, 0) };
        main.Children.Add(body);
        body.Children.Add(Text(
            T("One workspace. Everyday CAD tasks, simplified.",
              "Một bộ công cụ cho công việc CAD hằng ngày."),
            19,
            "#172033",
            true));
        // The negative side margins cancel the cards' own 5-unit margin, so the outer card edges
        // line up with the body text.
        var grid = new Grid { Margin = new Thickness(-5, 11, -5, 13) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        body.Children.Add(grid);
        var cards = new[]
        {
            Card("01", T("Drawing cleanup", "Làm sạch bản vẽ"), "Block Exploding · Color Cleaner · Flat 2D", T("Prepare cleaner, more consistent drawings.", "Chuẩn hóa đối tượng và dữ liệu bản vẽ."), "#235692"),
            Card("02", "Utilities", "Block Rename · Color Map", T("Organize block names and remap object colors.", "Quản lý tên block và chuyển đổi màu đối tượng."), "#235692"),
            Card("03", T("Batch & export", "Xử lý hàng loạt & xuất"), "Batch PDF · Plot", T("Publish sheets and merge PDFs in one workflow.", "Xuất bản vẽ và gộp PDF trong cùng quy trình."), "#235692"),
            Card("04", T("Geometry", "Hình học"), "Flatshot · Tank Profile", T("Create 2D projections and parametric tank profiles.", "Tạo hình chiếu 2D và biên dạng bồn theo thông số."), "#235692")
        };
        // Index to cell: 0 goes to column 0 row 0, 1 to column 1 row 0, 2 to column 0 row 1, 3 to
        // column 1 row 1; a fifth card would also need a third RowDefinition.
        for (int i = 0; i < cards.Length; i++)
        {
            Grid.SetColumn(cards[i], i % 2);
            Grid.SetRow(cards[i], i / 2);
            grid.Children.Add(cards[i]);
        }
        var links = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        body.Children.Add(links);
        links.Children.Add(Action(
            T("Explore BrineRo Tools ↗", "Khám phá BrineRo Tools ↗"),
            "#235692",
            "#FFFFFF",
            () => Open(window, "https://brineropro.example/products/brinero-tools/")));
        // Makes the same help call as the F1 handler, so the button and the key open the same
        // topic.
        links.Children.Add(Action(T("Tool guides / F1", "Hướng dẫn công cụ / F1"), "#E2E9F3", "#235692", () => BrineroHelp.Show("index", true)));
        links.Children.Add(Action(
            T("Contact us ↗", "Liên hệ ↗"),
            "#E4ECF5",
            "#172033",
            () => Open(window, "mailto:contact@brineropro.example")));
        body.Children.Add(Text(
            T("Product information, resources and engineering services: brineropro.example",
              "Thông tin sản phẩm, tài liệu và dịch vụ kỹ thuật: brineropro.example"),
            12,
            "#526176"));
    }
}
