using System.Xml.Linq;
using System.Xml.Serialization;

namespace Xbim.BCF.XMLNodes
{
	public class BCFBimSnippet
	{
		[XmlAttribute]
		public string SnippetType { get; set; }

		public string Reference { get; set; }

		public string ReferenceSchema { get; set; }

		public BCFBimSnippet() { }

		/// <summary>
		/// Reference and ReferenceSchema stay null when absent (the manager shows them only when set).
		/// </summary>
		public BCFBimSnippet(XElement node)
		{
			SnippetType = (string)node.Attribute("SnippetType") ?? "";
			Reference = (string)node.Element("Reference");
			ReferenceSchema = (string)node.Element("ReferenceSchema");
		}
	}
}
