using System.IO;
using System.Xml.Linq;

namespace VallaVio.NanoXml
{
  /// <summary>
  /// A small read-only XML document
  /// </summary>
  internal class NanoXmlDocument
  {
    public NanoXmlDocument(Stream stream)
    {
      DocumentElement=new NanoXmlElement(XDocument.Load(stream).Root);
    }

    public NanoXmlElement DocumentElement { get; }
  }
}
