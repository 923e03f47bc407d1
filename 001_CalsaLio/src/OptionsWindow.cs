/*
 * Builds an options window entirely in code. Depending on constructor arguments it hands itself to
 * the about or activation view, or builds a tabbed page for language, licence summary and ribbon
 * layout. Render rebuilds the whole Content, so changing the language calls it again to redraw
 * every text in the new language. Texts come in English and Vietnamese pairs chosen through
 * UiLanguage.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalsaLio;

internal sealed class OptionsWindow : Window
{
    /// <summary>
    /// showAbout takes precedence over selectedTab; a selectedTab of 1 opens the activation view;
    /// showFavorites opens on the third tab.
    /// </summary>
    public OptionsWindow(bool showAbout = false, bool showFavorites = false, int selectedTab = -1)
    {
        Width = 800; Height = 720; MinWidth = 720; MinHeight = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = DialogTheme.Background; Foreground = DialogTheme.Ink;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 13;
        Render(showAbout, showFavorites, selectedTab);
    }

    /// <summary>
    /// Passes both wordings to UiLanguage.Text, which returns the one for the current display
    /// language.
    /// </summary>
    private static string T(string english, string vietnamese) => UiLanguage.Text(english, vietnamese);
    /// <summary>
    /// Replaces the window's Content on every call, so it can safely run again after a language
    /// change.
    /// </summary>
    private void Render(bool showAbout, bool showFavorites = false, int selectedTab = -1)
    {
        if (showAbout) { AboutView.Render(this); return; }
        bool activationTab = selectedTab == 1;
        if (activationTab && !showAbout) { ActivationView.Render(this); return; }
        Title = showAbout ? T("About BrineRo", "Giới thiệu BrineRo") : activationTab ? T("BrineRo Activation", "Kích hoạt BrineRo") : T("BrineRo Options", "Tùy chọn BrineRo");
        // The title is docked top and the action bar bottom before the tabs are added, so the
        // tabs, as the last child, take all the remaining space.
        var root = new DockPanel { Margin = new Thickness(22) }; Content = root;
        var title = new TextBlock { Text = Title, FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,18) };
        DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
        var actions = new DockPanel { Margin = new Thickness(0,18,0,0) };
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        var close = DialogTheme.ActionButton(T("Close", "Đóng"), false);
        // IsCancel lets the Escape key trigger this button and close the window.
        close.IsCancel = true; close.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        close.Click += delegate { Close(); };
        DockPanel.SetDock(close, Dock.Right); actions.Children.Add(close);
        actions.Children.Add(new TextBlock { Text = "CalsaLio", Foreground = DialogTheme.Muted, VerticalAlignment = VerticalAlignment.Center });
        if (activationTab) { AddActivation(Standalone(root)); return; }
        var tabs = new TabControl { Background = DialogTheme.Surface, BorderBrush = DialogTheme.Divider };
        root.Children.Add(tabs);
        var language = Page(tabs, T("Language", "Ngôn ngữ"));
        Heading(language, T("Display language", "Ngôn ngữ hiển thị"));
        Note(language, T("Choose the language used by BrineRo.", "Chọn ngôn ngữ hiển thị của BrineRo."));
        var chooser = new ComboBox { Width = 230, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0,12,0,8) };
        // The index order must match the check in the handler below: 0 is English, 1 is
        // Vietnamese.
        chooser.Items.Add("English"); chooser.Items.Add("Tiếng Việt"); chooser.SelectedIndex = UiLanguage.Vietnamese ? 1 : 0;
        language.Children.Add(chooser);
        chooser.SelectionChanged += delegate {
            // Saves the choice, refreshes the ribbon texts, then redraws this window; the redraw
            // passes no tab, so the Language tab is no longer kept selected. Any failure is
            // reported in a message box owned by this window.
            try { UiLanguage.Set(chooser.SelectedIndex == 1); Plugin.RefreshLanguage(); Render(false); }
            catch (System.Exception exception) { System.Windows.MessageBox.Show(this, exception.Message, "BrineRo"); }
        };
        Note(language, T("Changes apply immediately to Options and the Ribbon and are saved for your next session.", "Thay đổi được áp dụng ngay cho Tùy chọn và Ribbon, đồng thời lưu cho lần sử dụng sau."));
        Note(language, T("Individual tools may have their own language settings.", "Các công cụ riêng có thể sử dụng thiết lập ngôn ngữ riêng."));
        var activation = Page(tabs, T("Subscription Plan", "Gói sử dụng"));
        BrineRo.Licensing.Grant grant; string summary;
        // Only the summary text is displayed; it is shown as received.
        BrineRo.Licensing.LicenseCore.Current(out grant, out summary);
        Heading(activation, T("Your license", "License của bạn")); Note(activation, summary);
        var manage = DialogTheme.ActionButton(T("Activation / renewal", "Kích hoạt / Gia hạn"), true);
        manage.Width = 200; manage.Height = 36; manage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        manage.Margin = new Thickness(0,16,0,8);
        // Takes the same path as opening with selectedTab 1.
        manage.Click += delegate { ActivationView.Render(this); };
        activation.Children.Add(manage);
        var layouts = Page(tabs, T("Ribbon & Favorites", "Ribbon & Yêu thích")); layouts.Children.Add(new LayoutEditor());
        // Index 2 is the ribbon and favorites page, the third one added above.
        if (showFavorites) tabs.SelectedIndex = 2;
    }
    /// <summary>
    /// Wraps a padded stack in a vertical scroll viewer inside the given panel and returns the
    /// stack for content to be added.
    /// </summary>
    private static StackPanel Standalone(System.Windows.Controls.Panel layout)
    {
        var content = new StackPanel { Margin = new Thickness(20) };
        layout.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return content;
    }
    private void AddActivation(System.Windows.Controls.Panel activation)
    {
        Heading(activation, T("Product activation", "Kích hoạt sản phẩm")); Note(activation, T("Activation service is not connected in this version.", "Dịch vụ kích hoạt chưa được kết nối trong phiên bản này."));
        Note(activation, T("License status is unavailable. Existing activation in the desktop app is managed separately.", "Chưa có thông tin bản quyền. Kích hoạt trong ứng dụng máy tính được quản lý riêng."));
        // The button is created disabled, so it cannot be clicked.
        activation.Children.Add(new Button { Content = T("Activate license", "Kích hoạt bản quyền"), IsEnabled = false, Width = 180, Height = 32, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0,16,0,8) });
        Note(activation, T("License activation and device management are planned for a future update.", "Kích hoạt bản quyền và quản lý thiết bị sẽ được bổ sung sau."));
    }
    /// <summary>
    /// Adds a tab whose body scrolls vertically and returns its inner stack, so callers add
    /// headings and notes in display order.
    /// </summary>
    private static StackPanel Page(TabControl tabs, string title)
    {
        var content = new StackPanel { Margin = new Thickness(20) };
        tabs.Items.Add(new TabItem { Header = title, Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        return content;
    }
    private static void Heading(Panel panel, string text) => panel.Children.Add(new TextBlock { Text = text, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,8) });
    private static void Note(Panel panel, string text) => panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = DialogTheme.Muted, Margin = new Thickness(0,0,0,8) });
}
