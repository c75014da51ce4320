using System.Xml.Linq;
using System.Xml.Serialization;

namespace Xbim.BCF.XMLNodes
{
	public class BCFProject
	{
		[XmlAttribute]
		public string ProjectId { get; set; }

		public string Name { get; set; }

		public BCFProject() { }

		/// <summary>
		/// Missing values read as "" (an empty Name makes the manager show the file name instead).
		/// </summary>
		public BCFProject(XElement node)
		{
			ProjectId = (string)node.Attribute("ProjectId") ?? "";
			Name = (string)node.Element("Name") ?? "";
		}
	}
}
