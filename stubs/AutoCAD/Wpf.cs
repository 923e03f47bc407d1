/*
 * Stand-in for the WPF side of AutoCAD's API, built for net8.0-windows only: the ribbon
 * (Autodesk.Windows), palette sets, AutoCAD's main window and the calls that show WPF windows over
 * it. It keeps the ribbon's tabs, panels and buttons as plain objects; nothing is drawn.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new RibbonControl();
        /// <summary>
        /// Nothing in this stub raises ToolTipOpened or ToolTipClosed, which AutoCAD raises as
        /// ribbon tooltips open and close.
        /// </summary>
        public static event EventHandler ToolTipOpened;
        public static event EventHandler ToolTipClosed;
    }

    public sealed class RibbonItemToolTipEventArgs : EventArgs
    {
        internal RibbonItemToolTipEventArgs(RibbonItem item) { Item = item; }
        public RibbonItem Item { get; }
    }

    public sealed class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
    }

    public sealed class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public bool IsActive { get; set; }
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public sealed class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public sealed class RibbonPanelSource
    {
        public string Title { get; set; }
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public enum RibbonItemSize { Standard, Large }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public Orientation Orientation { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
    }

    public sealed class RibbonRowPanel : RibbonItem
    {
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public sealed class RibbonRowBreak : RibbonItem { }

    public sealed class RibbonToolTip
    {
        public string Title { get; set; }
        public string Command { get; set; }
        public object Content { get; set; }
        public bool IsHelpEnabled { get; set; }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8 }

    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

    public sealed class PaletteSet
    {
        /// <summary>
        /// The constructor ignores its name and Guid and AddVisual drops the control, so no palette
        /// appears, while AutoCAD shows the control in a palette tab.
        /// </summary>
        public PaletteSet(string name, Guid toolId) { }
        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; }
        public bool Visible { get; set; }
        public void AddVisual(string name, Visual control) { }
    }

    /// <summary>AutoCAD's main window, by its native handle.</summary>
    public sealed class Window
    {
        internal Window() { }
        /// <summary>
        /// This stub always gives zero, where AutoCAD gives its main window's handle.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void PreTranslateMessageEventHandler(object sender, PreTranslateMessageEventArgs e);

    public sealed class PreTranslateMessageEventArgs : EventArgs
    {
        internal PreTranslateMessageEventArgs(MSG message) { Message = message; }
        public MSG Message { get; }
        public bool Handled { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public partial class Application
    {
        public static event PreTranslateMessageEventHandler PreTranslateMessage;
        public static Autodesk.AutoCAD.Windows.Window MainWindow { get; } = new Autodesk.AutoCAD.Windows.Window();

        public static bool? ShowModalWindow(System.Windows.Window formToShow) => formToShow.ShowDialog();

        /// <summary>
        /// persistSizeAndPosition is ignored in this stub.
        /// </summary>
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition)
        {
            new WindowInteropHelper(formToShow).Owner = owner;
            return formToShow.ShowDialog();
        }

        public static void ShowModelessWindow(System.Windows.Window formToShow) { formToShow.Show(); }
    }
}
