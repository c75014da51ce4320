using System;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Xbim.BCF.XMLNodes
{
	/// <summary>
	/// A Viewpoints element of the markup: the viewpoint and snapshot file names in the topic folder.
	/// </summary>
	public class BCFViewpoint
	{
		[XmlAttribute("Guid")]
		public Guid Guid { get; set; }

		public string Viewpoint { get; set; }

		public string Snapshot { get; set; }

		private BCFViewpoint() { }

		public BCFViewpoint(Guid guid)
		{
			Guid = guid;
		}

		/// <summary>
		/// The Guid attribute is mandatory (a missing one throws ArgumentNullException); missing file
		/// names read as "".
		/// </summary>
		public BCFViewpoint(XElement node)
		{
			Guid = (Guid)node.Attribute("Guid");
			Viewpoint = (string)node.Element("Viewpoint") ?? "";
			Snapshot = (string)node.Element("Snapshot") ?? "";
		}
	}
}
