/*
 * Lazily loads the XML file's root element on first Get and reuses it until Invalidate forces the
 * next Get to reload.
 */
using System.Xml.Linq;

namespace CalsaLio {
    internal sealed class ToolCatalogCache {
        private readonly string path;
        private XElement catalog;
        internal ToolCatalogCache(string path) { this.path = path; }
        internal XElement Get() {
            if (catalog == null) catalog = XDocument.Load(path).Root;
            return catalog;
        }
        internal void Invalidate() { catalog = null; }
    }
}
