using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Xbim.BCF.XMLNodes
{
	/// <summary>
	/// The model files a topic refers to, written as repeated File elements. Files is never null.
	/// </summary>
	public class BCFHeader
	{
		[XmlElement("File")]
		public List<BCFFile> Files { get; set; }

		public BCFHeader()
		{
			Files = new List<BCFFile>();
		}

		public BCFHeader(XElement node)
		{
			Files = node.Elements("File").Select(f => new BCFFile(f)).ToList();
		}
	}
}
