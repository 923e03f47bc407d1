/*
 * Shows the BrineRo options window, which Render fills in one of three forms: the About view, the
 * activation view when selectedTab is 1, or tabs for language, subscription plan and ribbon
 * layout. Each Render call assigns new Content, so rebuilding after a language change redraws
 * every label in the new language. The language tab saves the choice and refreshes the ribbon
 * before it re-renders, and the layout tab hosts LayoutEditor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalsaLio
{
    internal sealed class OptionsWindow : Window
    {
        public OptionsWindow(bool showAbout = false, bool showFavorites = false,
                             int selectedTab = -1)
        {
            Width = 800; Height = 720; MinWidth = 720; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(245, 247, 250));
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            Render(showAbout, showFavorites, selectedTab);
        }

        /// <summary>
        /// Reads UiLanguage.Text at the moment Render runs, so a re-render picks up a newly chosen
        /// language.
        /// </summary>
        private static string T(string english, string vietnamese)
        {
            return UiLanguage.Text(english, vietnamese);
        }

        /// <summary>
        /// Builds the whole window body from scratch. showAbout wins over every other flag, and
        /// selectedTab 1 hands the window to ActivationView instead of building tabs.
        /// </summary>
        private void Render(bool showAbout, bool showFavorites = false,
                            int selectedTab = -1)
        {
            if (showAbout) { AboutView.Render(this); return; }
            bool showActivation = selectedTab == 1;
            if (showActivation && !showAbout)
            {
                ActivationView.Render(this);
                return;
            }

            Title = showAbout ? T("About BrineRo", "Giới thiệu BrineRo") :
                    showActivation ? T("BrineRo Activation", "Kích hoạt BrineRo") :
                    T("BrineRo Options", "Tùy chọn BrineRo");
            // Assigning a new root replaces anything an earlier Render built.
            var root = new DockPanel { Margin = new Thickness(22) };
            Content = root;
            var heading = new TextBlock
            {
                Text = Title, FontSize = 23, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 18)
            };
            DockPanel.SetDock(heading, Dock.Top);
            root.Children.Add(heading);

            // The heading and footer are docked and added before the tabs. A DockPanel lets its
            // last child fill the remaining space, so the tab control must come last to take the
            // middle.
            var footer = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            // IsCancel lets the Esc key trigger this button, which closes the window.
            var close = new Button
            {
                Content = T("Close", "Đóng"), Width = 85, Height = 30, IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            close.Click += (s, e) => Close();
            DockPanel.SetDock(close, Dock.Right);
            footer.Children.Add(close);
            // Added after the right-docked close button, this label fills the rest of the footer
            // to its left.
            footer.Children.Add(new TextBlock
            {
                Text = "CalsaLio", Foreground = Brushes.DimGray,
                VerticalAlignment = VerticalAlignment.Center
            });

            if (showActivation)
            {
                AddActivation(Standalone(root));
                return;
            }

            var tabs = new TabControl();
            root.Children.Add(tabs);

            var language = Page(tabs, T("Language", "Ngôn ngữ"));
            Heading(language, T("Display language", "Ngôn ngữ hiển thị"));
            Note(language, T("Choose the language used by BrineRo.",
                              "Chọn ngôn ngữ hiển thị của BrineRo."));
            var combo = new ComboBox
            {
                Width = 230, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 12, 0, 8)
            };
            // Item order matters: index 1 means Vietnamese for both the SelectedIndex below and
            // the change handler.
            combo.Items.Add("English");
            combo.Items.Add("Tiếng Việt");
            // The selection is set before SelectionChanged is attached, so building the page does
            // not itself save a language or re-render.
            combo.SelectedIndex = UiLanguage.Vietnamese ? 1 : 0;
            language.Children.Add(combo);
            combo.SelectionChanged += delegate
            {
                try
                {
                    // Saves the choice, rebuilds the ribbon, then redraws this window.
                    // Render(false) uses the default arguments, so the window returns on its first
                    // tab, Language. Any failure appears in a message box owned by this window.
                    UiLanguage.Set(combo.SelectedIndex == 1);
                    Plugin.RefreshLanguage();
                    Render(false);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "BrineRo"); }
            };
            Note(language, T("Changes apply immediately to Options and the Ribbon and are saved for your next session.",
                              "Thay đổi được áp dụng ngay cho Tùy chọn và Ribbon, đồng thời lưu cho lần sử dụng sau."));
            Note(language, T("Individual tools may have their own language settings.",
                              "Các công cụ riêng có thể sử dụng thiết lập ngôn ngữ riêng."));

            var plan = Page(tabs, T("Subscription Plan", "Gói sử dụng"));
            BrineRo.Licensing.Grant activeGrant;
            string planStatus;
            // LicenseCore.Current fills in a grant and a status text; the status is shown as
            // given.
            BrineRo.Licensing.LicenseCore.Current(out activeGrant, out planStatus);
            Heading(plan, T("Your license", "License của bạn"));
            Note(plan, planStatus);
            var openActivation = new Button
            {
                Content = T("Activation / renewal", "Kích hoạt / Gia hạn"), Width = 200, Height = 36,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 16, 0, 8)
            };
            openActivation.Click += (s, e) =>
                ActivationView.Render(this);
            plan.Children.Add(openActivation);

            var layoutPage = Page(tabs, T("Ribbon & Favorites", "Ribbon & Yêu thích"));
            layoutPage.Children.Add(new LayoutEditor());
            // Tabs are added as Language, Subscription Plan, then Ribbon & Favorites, so index 2
            // opens the layout editor directly.
            if (showFavorites) tabs.SelectedIndex = 2;
        }

        /// <summary>
        /// Works like Page but without a tab: it puts a padded StackPanel, wrapped in an
        /// auto-scrolling ScrollViewer, into layout. It returns the StackPanel for the caller to
        /// fill.
        /// </summary>
        private static StackPanel Standalone(Panel layout)
        {
            var page = new StackPanel { Margin = new Thickness(20) };
            layout.Children.Add(new ScrollViewer { Content = page,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            return page;
        }


        /// <summary>
        /// Fills activation with a heading, fixed notes and a disabled Activate button.
        /// </summary>
        private void AddActivation(Panel activation)
        {
            Heading(activation, T("Product activation", "Kích hoạt sản phẩm"));
            Note(activation, T("Activation service is not connected in this version.",
                               "Dịch vụ kích hoạt chưa được kết nối trong phiên bản này."));
            Note(activation, T("License status is unavailable. Existing activation in the desktop app is managed separately.",
                               "Chưa có thông tin bản quyền. Kích hoạt trong ứng dụng máy tính được quản lý riêng."));
            activation.Children.Add(new Button
            {
                Content = T("Activate license", "Kích hoạt bản quyền"), IsEnabled = false,
                Width = 180, Height = 32, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 16, 0, 8)
            });
            Note(activation, T("License activation and device management are planned for a future update.",
                               "Kích hoạt bản quyền và quản lý thiết bị sẽ được bổ sung sau."));
        }

        /// <summary>
        /// Adds a tab whose content scrolls vertically when needed and returns its inner
        /// StackPanel, so callers add controls without touching the TabItem.
        /// </summary>
        private static StackPanel Page(TabControl tabs, string title)
        {
            var page = new StackPanel { Margin = new Thickness(20) };
            tabs.Items.Add(new TabItem
            {
                Header = title,
                Content = new ScrollViewer { Content = page,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            });
            return page;
        }
        /// <summary>
        /// Heading and Note give every page the same title style and the same grey, wrapped text
        /// style.
        /// </summary>
        private static void Heading(Panel panel, string text)
        {
            panel.Children.Add(new TextBlock
            {
                Text = text, FontSize = 17, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        private static void Note(Panel panel, string text)
        {
            panel.Children.Add(new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 8)
            });
        }
    }
}
