/*
 * Holds a BCF project extension document: the project node and an optional extension schema
 * string, loaded through XmlSerializer or from an XDocument.
 */
using System;
using Xbim.BCF.XMLNodes;
using System.Xml.Serialization;
using System.Xml.Linq;

namespace Xbim.BCF
{
	[XmlType("ProjectExtension")]
	public class ProjectXMLFile
	{     
		#region Properties

		public BCFProject Project { get; set; }

		public string ExtensionSchema { get; set; }

		/// <summary>
		/// XmlSerializer finds this method by naming convention and omits ExtensionSchema when it
		/// is null or empty.
		/// </summary>
		public bool ShouldSerializeExtensionSchema()
		{
			return !String.IsNullOrEmpty(ExtensionSchema);
		}

		#endregion


        public ProjectXMLFile() { }

        public ProjectXMLFile(XDocument xdoc)
        {
            Project = new BCFProject(xdoc.Root.Element("Project"));
            // A missing element becomes an empty string.
            ExtensionSchema = (string)xdoc.Root.Element("ExtensionSchema") ?? "";
		}
	}
}
