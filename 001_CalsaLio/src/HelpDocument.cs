/*
 * One topic of the offline help: help.xml in the Help folder holds a topic element per id, with
 * its title, summary, sections and figures. Texts come in English, with a Vietnamese twin in the
 * attribute of the same name plus "Vi" where it has been written.
 */
using System.Xml.Linq;

namespace CalsaLio;

internal sealed class HelpDocument
{
    private readonly string root;

    private HelpDocument(string root, XElement topic) { this.root = root; Topic = topic; }

    internal XElement Topic { get; }

    /// <summary>An unknown topic throws, and BrineroHelp reports the message.</summary>
    internal static HelpDocument Load(string root, string topic)
    {
        var help = XDocument.Load(Path.Combine(root, "help.xml")).Root!;
        var element = help.Elements("topic").FirstOrDefault(t => (string?)t.Attribute("id") == topic)
            ?? throw new InvalidDataException("No help topic: " + topic);
        return new HelpDocument(root, element);
    }

    internal static string Text(XElement element, string name, bool vietnamese) =>
        (vietnamese ? (string?)element.Attribute(name + "Vi") : null) ?? (string?)element.Attribute(name) ?? "";

    /// <summary>The figure's image attribute as a full path under the Help folder.</summary>
    internal string ImagePath(XElement figure) => Path.GetFullPath(Path.Combine(root, (string)figure.Attribute("image")!));
}
