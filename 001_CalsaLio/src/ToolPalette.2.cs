/*
 * Creates one AutoCAD palette set hosting a ToolPaletteView on first use and keeps both in static
 * fields. Show builds them if needed, reloads the view and makes the palette visible; Refresh
 * reloads only when the view already exists.
 */
using System;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CalsaLio {
    internal static class ToolPalette {
        static readonly Guid PaletteId = new Guid("5E99F78E-15E7-46A1-A845-D810038E2627");
        private static PaletteSet palette;
        private static ToolPaletteView view;
        internal static void Show() { Ensure(); view.Reload(); palette.Visible = true; }
        internal static void Refresh() { if (view != null) view.Reload(); }
        private static void Ensure() {
            // The early return stops repeat calls from creating a second palette set.
            if (palette != null) return;
            palette = new PaletteSet("BrineRo Tools", PaletteId) { Style = PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowPropertiesMenu, DockEnabled = DockSides.Left | DockSides.Right };
            view = new ToolPaletteView(); palette.AddVisual("Tools", view);
        }
    }
}
