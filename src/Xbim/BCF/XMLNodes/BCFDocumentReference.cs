using System.Xml.Linq;
using System.Xml.Serialization;

namespace Xbim.BCF.XMLNodes
{
	/// <summary>
	/// A document or link of a topic. ReferencedDocument is a path, a URL or an entry of the zip.
	/// </summary>
	public class BCFDocumentReference
	{
		[XmlAttribute("Guid")]
		public string ID { get; set; }

		[XmlAttribute("isExternal")]
		public bool IsExternal { get; set; }

		public string ReferencedDocument { get; set; }

		public string Description { get; set; }

		public BCFDocumentReference() { }

		/// <summary>
		/// Missing text reads as ""; a missing isExternal as false.
		/// </summary>
		public BCFDocumentReference(XElement node)
		{
			ID = (string)node.Attribute("Guid") ?? "";
			IsExternal = (bool?)node.Attribute("isExternal") ?? false;
			ReferencedDocument = (string)node.Element("ReferencedDocument") ?? "";
			Description = (string)node.Element("Description") ?? "";
		}
	}
}
