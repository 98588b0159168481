/*
 * Theme class built from an XML element that lists named parts, each with named states. It yields
 * a default state 0 for every part, followed by that part's declared states. Duplicate creates a
 * renamed copy that shares the same parsed parts.
 */
using System.Collections.Generic;
using VallaVio.NanoXml;

namespace ThemeElementExplorer;

/// <summary>
/// Theme class from Microsoft XML files
/// </summary>
class MsClass: ThemeClass
{
    /// <summary>
    /// One parsed part: its name, numeric id, and a map from state names to state ids.
    /// </summary>
    class Part
    {
        public string? name;
        public int value;
        public Dictionary<string, int> states = new();

        public Part(NanoXmlElement el)
        {
            name = el.GetAttribute("name");
            // int.Parse throws if the value attribute is missing or not numeric. State names must
            // also be unique within a part, because Dictionary.Add throws on a duplicate.
            value = int.Parse(el.GetAttribute("value")!);

            foreach (NanoXmlElement xmlState in el.GetChildElements("state"))
                states.Add(xmlState.GetAttribute("name")!, int.Parse(xmlState.GetAttribute("value")!));
        }
    }

    List<Part> parts = new();

    public MsClass(NanoXmlElement el)
    {
        Name = el.GetAttribute("class");

        foreach (NanoXmlElement xmlPart in el.GetChildElements("part"))
            parts.Add(new(xmlPart));
    }

    /// <summary>
    /// The copy holds the same Part objects, not clones of them.
    /// </summary>
    MsClass(string name, IEnumerable<Part> parts)
    {
        Name = name;
        this.parts.AddRange(parts);
    }

    /// <summary>
    /// Returns part states
    /// </summary>
    public override IEnumerable<StateDescriptor> GetStates()
    {
        foreach (Part part in parts)
        {
            // State 0 is always offered as a guess, because the XML does not list it. ScanClass
            // keeps it only if the theme defines it.
            yield return new()
            {
                PartId = part.value,
                PartName = $"{part.name} ({part.value})",

                StateName = "<default> (0)",
                StateId = 0,
                Guess = true
            };

            foreach (KeyValuePair<string, int> kvp in part.states)
                yield return new()
                {
                    PartId = part.value,
                    PartName = $"{part.name} ({part.value})",

                    StateId = kvp.Value,
                    StateName = $"{kvp.Key} ({kvp.Value})"
                };
        }
    }

    /// <summary>
    /// Creates duplicate with different name
    /// </summary>
    public MsClass Duplicate(string name)
    {
        // Used by ThemeClass.LoadClass to add the "Explorer::" variant of each class.
        return new(name, parts);
    }
}
