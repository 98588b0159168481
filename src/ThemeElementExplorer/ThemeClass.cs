/*
 * Base for theme classes and loader of the full class list. LoadClasses reads two embedded XML
 * resources into MsClass objects, each paired with an "Explorer::" copy. It then adds each name
 * from a fixed list that the XML did not already supply, as a GuessClass, and sorts the result by
 * name without regard to case. Subclasses provide the part and state candidates through GetStates.
 */
using VallaVio.NanoXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ThemeElementExplorer;

/// <summary>
/// Abstract theme class
/// </summary>
abstract class ThemeClass
{
    // these are the "popular" classes that aren't defined via XML
    static readonly string[] GUESS_CLASSES = ["AeroWizard", "AltTab", "Button", "Clock", "Combobox", "ComboboxEx", "Communications",
        "ControlPanel", "DatePicker", "DragDrop", "DwmPen", "Edit", "ExplorerBar", "Flyout", "Globals", "Header", "InfoBar",
        "Link", "ListBox", "ListView", "Menu", "Menuband", "Navigation", "Page", "Pause", "Progress", "Rebar", "Scrollbar",
        "SearchEditBox", "Spin", "StartPanel", "Status", "Static", "Tab", "TaskBand", "Taskbar", "TaskDialog", "Text", "Toolbar",
        "Tooltip", "Trackbar", "TrayNotify", "TreeView", "Window"];

    /// <summary>
    /// This name is the class string passed to VisualStyleElement.CreateElement.
    /// </summary>
    public string? Name { get; protected set; }

    public override string? ToString()
    {
        return Name;
    }

    /// <summary>
    /// Returns the states for this class
    /// </summary>
    public abstract IEnumerable<StateDescriptor> GetStates();

    /// <summary>
    /// Registers the parsed class together with its "Explorer::" duplicate. Both names are recorded
    /// so that the guess list is not added on top of them.
    /// </summary>
    static void LoadClass(NanoXmlElement el, List<ThemeClass> classes, HashSet<string> classNames)
    {
        MsClass c = new(el);
        classes.Add(c);
        // HashSet.Add ignores a name that is already present. The classes list, however, still
        // gets both entries, so a class defined in both XML files appears twice.
        classNames.Add(c.Name!);

        // we also add Explorer variant
        c = c.Duplicate("Explorer::" + c.Name);
        classes.Add(c);
        classNames.Add(c.Name!);
    }

    public static IEnumerable<ThemeClass> LoadClasses()
    {
        List<ThemeClass> classes = [];
        // Matching ignores case, so "combobox" from the XML would suppress the guessed "Combobox".
        HashSet<string> names = new(StringComparer.InvariantCultureIgnoreCase);

        // vsstyle.xml
        NanoXmlDocument xmlDoc;

        // This is an embedded resource, so the name must match the project's default namespace
        // plus the file name.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ThemeElementExplorer.vsstyle.xml")!)
            xmlDoc = new(s);

        foreach (NanoXmlElement xe in xmlDoc.DocumentElement.GetChildElements("element"))
            LoadClass(xe, classes, names);

        // vssym32.xml
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ThemeElementExplorer.vssym32.xml")!)
            xmlDoc = new(s);

        foreach (NanoXmlElement xe in xmlDoc.DocumentElement.GetChildElements("element"))
            LoadClass(xe, classes, names);

        // adding guess classes
        foreach (string s in GUESS_CLASSES)
            if (!names.Contains(s))
            {
                // Guessed classes fill in only names that the XML did not cover.
                names.Add(s);
                classes.Add(new GuessClass(s));
            }

        // sorting classes by name
        classes.Sort((a, b) => String.Compare(a.Name, b.Name, StringComparison.InvariantCultureIgnoreCase));

        return classes;
    }
}
