using System.Xml.Linq;
using System.Xml.Serialization;

namespace Xbim.BCF
{
	[XmlType("Version")]
	public class VersionXMLFile
	{
		[XmlAttribute]
		public string VersionId { get; set; }

		public VersionXMLFile() { }

		/// <summary>
		/// The BCF version the file follows, e.g. "2.0".
		/// </summary>
		public VersionXMLFile(string versionId)
		{
			VersionId = versionId;
		}

		public VersionXMLFile(XDocument xdoc)
		{
			VersionId = (string)xdoc.Root.Attribute("VersionId") ?? "";
		}
	}
}
