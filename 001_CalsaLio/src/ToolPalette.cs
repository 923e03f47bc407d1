/*
 * Lazily loads the root of a tool catalog XML file and caches it until invalidated. Also hosts one
 * dockable palette set whose view is created once and reloaded each time it is shown.
 */
using System;
using System.Xml.Linq;
using Autodesk.AutoCAD.Windows;

namespace CalsaLio;

internal sealed class ToolCatalogCache
{
    private readonly string path; private XElement? catalog;
    internal ToolCatalogCache(string path) { this.path = path; }
    internal XElement Get() => catalog ??= XDocument.Load(path).Root!;
    internal void Invalidate() => catalog = null;
}

internal static class ToolPalette
{
    private static readonly System.Guid PaletteId = new("5E99F78E-15E7-46A1-A845-D810038E2627");
    private static PaletteSet palette;
    private static ToolPaletteView view;

    internal static void Show()
    {
        Ensure(); view.Reload(); palette.Visible = true;
    }
    internal static void Refresh() { if (view != null) view.Reload(); }
    private static void Ensure()
    {
        // Creating the palette set only once makes later Show calls reuse the same docked panel
        // and view.
        if (palette != null) return;
        palette = new PaletteSet("BrineRo Tools", PaletteId)
        {
            Style = PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowPropertiesMenu,
            DockEnabled = DockSides.Left | DockSides.Right
        };
        view = new ToolPaletteView();
        palette.AddVisual("Tools", view);
    }
}
