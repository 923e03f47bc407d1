/*
 * Holds the display language and the ribbon layout the user chose: English or Vietnamese, whether
 * the Favorites group shows, the favorite tools and the order of the groups. The choice is saved
 * for the next session in one small XML file under ApplicationData\BrineRo; with no file the
 * language is English, Favorites are shown and both lists are empty.
 */
using System.Xml.Linq;

namespace CalsaLio;

internal static class UiLanguage
{
    private static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrineRo", "CalsaLio.settings.xml");

    internal static bool Vietnamese { get; private set; }
    internal static bool ShowFavorites { get; private set; } = true;
    internal static List<string> Favorites { get; private set; } = new();
    internal static List<string> Order { get; private set; } = new();

    /// <summary>
    /// A file that cannot be read leaves the defaults, so a damaged settings file never stops the
    /// ribbon from loading.
    /// </summary>
    static UiLanguage()
    {
        try
        {
            if (!File.Exists(SettingsFile)) return;
            var root = XDocument.Load(SettingsFile).Root!;
            Vietnamese = (string?)root.Attribute("language") == "vi";
            ShowFavorites = (string?)root.Attribute("showFavorites") != "false";
            Order = root.Elements("group").Select(g => (string)g.Attribute("id")!).ToList();
            Favorites = root.Elements("favorite").Select(f => (string)f.Attribute("command")!).ToList();
        }
        catch (Exception) { }
    }

    internal static string Text(string english, string vietnamese) => Vietnamese ? vietnamese : english;

    /// <summary>
    /// The name + "Vi" attribute when the language is Vietnamese and it is present, else the name
    /// attribute, else null.
    /// </summary>
    internal static string? Attribute(XElement element, string name) =>
        (Vietnamese ? (string?)element.Attribute(name + "Vi") : null) ?? (string?)element.Attribute(name);

    internal static void Set(bool vietnamese)
    {
        Vietnamese = vietnamese;
        Save();
    }

    internal static void SetLayout(bool showFavorites, IEnumerable<string> order, IEnumerable<string> favorites)
    {
        ShowFavorites = showFavorites;
        Order = order.ToList();
        Favorites = favorites.ToList();
        Save();
    }

    private static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        new XElement("settings", new XAttribute("language", Vietnamese ? "vi" : "en"), new XAttribute("showFavorites", ShowFavorites ? "true" : "false"),
            Order.Select(id => new XElement("group", new XAttribute("id", id))),
            Favorites.Select(command => new XElement("favorite", new XAttribute("command", command)))).Save(SettingsFile);
    }
}
