using System;
using System.Xml.Linq;

namespace Xbim.BCF.XMLNodes
{
	public class BCFFile
	{
		public string Filename { get; set; }

		public DateTime? Date { get; set; }

		public bool ShouldSerializeDate()
		{
			return Date != null;
		}

		public BCFFile() { }

		/// <summary>
		/// A missing Filename reads as "", a missing Date as null.
		/// </summary>
		public BCFFile(XElement node)
		{
			Filename = (string)node.Element("Filename") ?? "";
			Date = (DateTime?)node.Element("Date");
		}
	}
}
