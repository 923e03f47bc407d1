/*
 * Builds a bilingual help window from a help document's topic element and rebuilds its whole
 * content whenever the language is switched. Render lays out a header, footer, section links and a
 * scrolling article; each section's child elements become numbered steps, notes, plain lines or
 * figures, and Figure builds those figures. Clicking a figure calls OpenImage, which opens at most
 * one enlarged-image window, tracked in imageViewer. The language flag is shared state: T and
 * HelpDocument.Text read it at call time, so each rebuild shows the newly chosen language.
 */
using System;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalsaLio;

internal sealed class HelpWindow : Window
{
    private readonly HelpDocument document;
    /// <summary>
    /// Read by every text lookup; Render must run again after it changes, because existing controls
    /// keep the text they were built with.
    /// </summary>
    private bool vietnamese;
    /// <summary>
    /// The one open enlarged-image window, or null. OpenImage sets it and the viewer's Closed
    /// handler clears it.
    /// </summary>
    private Window? imageViewer;

    internal HelpWindow(HelpDocument document, bool vietnamese)
    {
        this.document = document;
        this.vietnamese = vietnamese;
        Title = $"BrineRo Help - {HelpDocument.Text(document.Topic, "title", vietnamese)}";
        Width = 980;
        Height = 760;
        MinWidth = 760;
        MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        Background = DialogTheme.Background;
        Foreground = Ink;
        // PreviewKeyDown runs before child controls see the key, so Escape closes the window even
        // when a button has focus. F1 is only marked handled, so pressing it here does nothing.
        PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape) { args.Handled = true; Close(); return; }
            if (args.Key == Key.F1) { args.Handled = true; }
        };
        // The image viewer is a separate window, so it is closed together with this one.
        Closed += (_,_) => imageViewer?.Close();
        Render();
    }

    /// <summary>
    /// Chooses between the two literals by the current flag, e.g. T("Close", "Đóng") gives "Đóng"
    /// once the language is switched to Vietnamese.
    /// </summary>
    private string T(string en, string vi) => vietnamese ? vi : en;

    private static readonly Brush Ink = DialogTheme.Ink;
    private static readonly Brush Muted = DialogTheme.Muted;
    private static readonly Brush Accent = DialogTheme.Accent;

    /// <summary>
    /// Parses a colour string such as "#D7E5F5" into a solid brush. Freezing it makes the brush
    /// read-only.
    /// </summary>
    private static Brush Brush(string color)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
        brush.Freeze();
        return brush;
    }
    /// <summary>
    /// Line height follows the font size at 1.5 times, so size 14 gives 21 and size 12 gives 18.
    /// </summary>
    private static TextBlock Text(string value, double size, Brush color) => new()
    {
        Text = value, FontSize = size, Foreground = color, TextWrapping = TextWrapping.Wrap,
        LineHeight = size * 1.5};

    /// <summary>
    /// Replaces Content with a new tree on every call, dropping the old controls and their
    /// handlers. The title is set here again so that it follows the language toggle.
    /// </summary>
    private void Render()
    {
        Title = $"BrineRo Help - {HelpDocument.Text(document.Topic, "title", vietnamese)}";
        // DockPanel fills its remaining space with the last child added. The header, footer and
        // navigation are docked first and the scroller is added last, so the article takes the
        // centre; adding anything after the scroller would break this.
        var root = new DockPanel { Background = Background };
        Content = root;
        var header = new Border { Background = DialogTheme.Heading, Padding = new Thickness(26,18,26,18) };
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var headerBar = new DockPanel(); header.Child = headerBar;
        var languageButton = new Button { Content = vietnamese ? "English" : "Tiếng Việt", Padding = new Thickness(16,7,16,7), VerticalAlignment=VerticalAlignment.Center };
        // Flips the language and rebuilds everything. The scroll position is lost because the
        // scroller is created anew.
        languageButton.Click += (_,_) => { vietnamese = !vietnamese; Render(); };
        DockPanel.SetDock(languageButton, Dock.Right); headerBar.Children.Add(languageButton);
        var titles = new StackPanel();
        headerBar.Children.Add(titles);
        titles.Children.Add(Text("BrineRo Help", 23, Brushes.White));
        // The topic element must have a command attribute, since its value is joined into the text
        // and used again in the footer.
        titles.Children.Add(Text((string)document.Topic.Attribute("command")! + T(" / OFFLINE GUIDE", " / Hướng dẫn offline"), 11, Brush("#D7E5F5")));
        // The version line appears only when a version attribute exists. If packagedOn is missing,
        // the cast gives null and the interpolation shows it as empty text.
        if (document.Topic.Attribute("version") is not null)
            titles.Children.Add(Text($"Version {(string)document.Topic.Attribute("version")!} | Packaged {(string)document.Topic.Attribute("packagedOn")!} | Developed by brineropro.example", 11, Brush("#D7E5F5")));

        var footer = new Border { Background = DialogTheme.Surface, BorderBrush = DialogTheme.Divider,
            BorderThickness = new Thickness(0,1,0,0), Padding = new Thickness(24,10,24,10) };
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        var footerBar = new DockPanel(); footer.Child = footerBar;
        var close = DialogTheme.ActionButton(T("Close", "Đóng"), false);
        close.Click += (_,_) => Close();
        DockPanel.SetDock(close, Dock.Right); footerBar.Children.Add(close);
        footerBar.Children.Add(Text((string)document.Topic.Attribute("command")! + " · "
            + HelpDocument.Text(document.Topic, "title", vietnamese) + T(" · Esc to close", " · Esc để đóng"), 12, Muted));

        var navigation = new StackPanel { Margin = new Thickness(20,25,14,20), Width = 165 };
        DockPanel.SetDock(navigation, Dock.Left); root.Children.Add(navigation);
        navigation.Children.Add(Text(T("IN THIS GUIDE", "TRONG HƯỚNG DẪN"), 10, Muted));

        var article = new StackPanel { Margin = new Thickness(8,24,26,30) };
        var scroller = new HelpScrollViewer { Content = article, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                           HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        root.Children.Add(scroller);
        var title = Text(HelpDocument.Text(document.Topic, "title", vietnamese), 29, Ink);
        title.FontWeight = FontWeights.SemiBold;
        article.Children.Add(title);
        var summary = Text(HelpDocument.Text(document.Topic, "summary", vietnamese), 14, Muted);
        summary.Margin = new Thickness(0,8,0,18);
        article.Children.Add(summary);

        // Only the topic whose id is "flatshot" gets the quick-start box and its footnote. No
        // other topic shows them.
        if ((string)document.Topic.Attribute("id")! == "flatshot")
        {
            var quickStart = new Border { Background = DialogTheme.Pressed, CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16), Margin = new Thickness(0,0,0,6) };
            quickStart.Child = Text(T("QUICK START\nSet view → BRAVATEC → Options → Create → Select objects → Pick insertion point*",
                "BẮT ĐẦU NHANH\nChọn góc nhìn → BRAVATEC → Tùy chọn → Create → Chọn đối tượng → Chọn điểm chèn*"),
                13, Accent);
            article.Children.Add(quickStart);
            article.Children.Add(Text(T("*For Insert as new block. Replace and Export use their selected destination.",
                "*Với Insert as new block. Replace và Export dùng đích đã chọn."), 11, Muted));
        }

        foreach (var section in document.Topic.Elements("section"))
        {
            var panel = new Border { Background = DialogTheme.Surface, BorderBrush = DialogTheme.Divider,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(20),
                Margin = new Thickness(0,18,0,0) };
            var box = new StackPanel(); panel.Child = box;
            var heading = Text(HelpDocument.Text(section, "title", vietnamese), 19, Ink);
            heading.FontWeight = FontWeights.SemiBold;
            heading.Margin = new Thickness(0,0,0,8); box.Children.Add(heading);
            // Step numbers restart in each section and only step elements advance them. For the
            // children step, note, step, figure, step the output is "1.", the note, "2.", the
            // figure, "3.".
            int step = 0;
            foreach (var block in section.Elements())
            {
                // Figures are handled separately. Every other element is shown as a line of its
                // text: notes in the accent colour, and steps and any other element names in the
                // muted colour.
                if (block.Name == "figure") { box.Children.Add(Figure(block)); continue; }
                string content = HelpDocument.Text(block, "text", vietnamese);
                if (block.Name == "step") content = $"{++step}. {content}";
                var line = Text(content, 13.5, block.Name == "note" ? Accent : Muted);
                line.Margin = new Thickness(0,5,0,5);
                box.Children.Add(line);
            }
            article.Children.Add(panel);
            var link = new Button
            {
                Content = Text(HelpDocument.Text(section, "title", vietnamese), 12, Ink),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0,10,4,10),
                Margin = new Thickness(0,5,0,0)
            };
            // Links to the panel of this loop pass. Clicking a link calls BringIntoView, which
            // makes the enclosing scroller scroll that section into view.
            link.Click += (_,_) => panel.BringIntoView();
            navigation.Children.Add(link);
        }
    }

    /// <summary>
    /// Builds a figure's card from the image file, its caption text and its callout children. With
    /// the "wide" layout the image spans the full width and callouts go below it; any other layout,
    /// or no layout attribute, puts them in a column to the right.
    /// </summary>
    private FrameworkElement Figure(XElement figure)
    {
        bool wideFigure = (string)figure.Attribute("layout")! == "wide";
        var bitmap = new BitmapImage();
        // OnLoad reads the whole image during EndInit, so the file is not kept open. Freeze makes
        // the bitmap read-only so the same object can also be shown in the viewer. The uri is
        // built as absolute, so ImagePath has to return an absolute path.
        bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.UriSource = new Uri(document.ImagePath(figure), UriKind.Absolute);
        bitmap.EndInit(); bitmap.Freeze();
        string caption = HelpDocument.Text(figure, "text", vietnamese);
        var container = new Border { Background = DialogTheme.Background, CornerRadius = new CornerRadius(5),
            Padding = new Thickness(14), Margin = new Thickness(0,6,0,16) };
        var stack = new StackPanel(); container.Child = stack;
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The two columns split the width in a ratio of 1 to 0.95, so the image gets slightly more
        // than half.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.95, GridUnitType.Star) });
        var image = new System.Windows.Controls.Image { Source = bitmap, Height = 360, Stretch = Stretch.Uniform };
        // A wide figure drops the fixed 360 height and keeps the image's own aspect ratio, capped
        // at 460.
        if (wideFigure) { image.Height = double.NaN; image.MaxHeight = 460; }
        var preview = new Button { Content = image, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = T("Click to enlarge", "Bấm để xem ảnh lớn") };
        var imageTemplate = new FrameworkElementFactory(typeof(ContentPresenter));
        imageTemplate.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        imageTemplate.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The button's template is only a centred ContentPresenter, so it draws no chrome and
        // shows nothing but the image.
        preview.Template = new ControlTemplate(typeof(Button)) { VisualTree = imageTemplate };
        System.Windows.Automation.AutomationProperties.SetName(preview,
            caption + ". " + T("Open larger image", "Mở ảnh lớn"));
        preview.Click += (_,_) => OpenImage(bitmap, caption);
        if (wideFigure) Grid.SetColumnSpan(preview, 2);
        row.Children.Add(preview);
        var callouts = new StackPanel { Margin = new Thickness(16,0,0,0), VerticalAlignment = VerticalAlignment.Center };
        int number = 0;
        // Callout numbers restart at 1 for each figure, in the order the callout elements appear.
        foreach (var callout in figure.Elements("callout"))
        {
            var line = Text($"{++number} · {HelpDocument.Text(callout, "text", vietnamese)}", 12.5, Muted);
            line.Margin = new Thickness(0,0,0,15); callouts.Children.Add(line);
        }
        Grid.SetColumn(callouts, 1);
        // For the side-by-side layout, the callouts column is added even when it is empty.
        if (!wideFigure) row.Children.Add(callouts);
        stack.Children.Add(row);
        if (wideFigure && callouts.Children.Count > 0)
        {
            callouts.Margin = new Thickness(0,14,0,0); stack.Children.Add(callouts);
        }
        var assetCaption = Text(caption, 12, Muted);
        assetCaption.Margin = new Thickness(0,12,0,2); stack.Children.Add(assetCaption);
        stack.Children.Add(Text(T("Click the image to view it larger.", "Bấm vào ảnh để xem lớn hơn."), 11, Accent));
        return container;
    }

    private void OpenImage(BitmapSource bitmap, string caption)
    {
        // Only one viewer exists at a time. While it is open, clicking any figure just brings that
        // viewer to the front and does not show the image that was clicked.
        if (imageViewer is not null) { imageViewer.Activate(); return; }

        var viewer = new Window
        {
            Title = "BrineRo Help — " + caption,
            Owner = this,
            Width = Math.Min(bitmap.PixelWidth + 70, SystemParameters.WorkArea.Width - 60),
            Height = Math.Min(bitmap.PixelHeight + 150, SystemParameters.WorkArea.Height - 60),
            MinWidth = 360, MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = DialogTheme.Background,
            FontFamily = FontFamily
        };
        var root = new DockPanel();
        viewer.Content = root;

        var title = Text(caption, 14, Ink);
        title.Margin = new Thickness(18,14,18,12);
        DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);

        var close = new Button { Content = T("Close", "Đóng"), Padding = new Thickness(20,6,20,6),
                                 Margin = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_,_) => viewer.Close();
        DockPanel.SetDock(close, Dock.Bottom); root.Children.Add(close);
        // Stretch.None shows the image at its natural size, and scrolls when it is larger than the
        // window.
        root.Children.Add(new HelpScrollViewer { Content = new System.Windows.Controls.Image {
            Source = bitmap, Stretch = Stretch.None, Margin = new Thickness(10)
        }, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
           VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        viewer.PreviewKeyDown += (_, args) => { if (args.Key == Key.Escape) { args.Handled = true; viewer.Close(); } };
        // Clearing the field lets the next click create a new viewer.
        viewer.Closed += (_,_) => imageViewer = null;
        imageViewer = viewer;
        viewer.Show();
    }
}
