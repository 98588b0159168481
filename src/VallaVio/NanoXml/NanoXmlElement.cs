using System.Collections.Generic;
using System.Xml.Linq;

namespace VallaVio.NanoXml
{
  internal class NanoXmlElement
  {
    private readonly XElement element;

    internal NanoXmlElement(XElement element)
    {
      this.element=element;
    }

    /// <summary>
    /// The attribute's value, or null when the element has no such attribute
    /// </summary>
    public string GetAttribute(string name)
    {
      return element.Attribute(name)?.Value;
    }

    /// <summary>
    /// The direct child elements of that name, in document order
    /// </summary>
    public IEnumerable<NanoXmlElement> GetChildElements(string name)
    {
      foreach (XElement child in element.Elements(name))
        yield return new NanoXmlElement(child);
    }
  }
}
