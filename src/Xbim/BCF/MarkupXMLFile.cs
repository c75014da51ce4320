/*
 * Represents the markup document of a BCF topic: a header, a topic, comments and viewpoints. It is
 * filled either by XmlSerializer through the default constructor or from an already-loaded
 * XDocument. Both paths start with empty lists, so Comments and Viewpoints are never null after
 * construction, while Header and Topic stay null when their elements are absent.
 */
using System.Collections.Generic;
using Xbim.BCF.XMLNodes;
using System.Xml.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Xml;
using System.IO.Compression;

namespace Xbim.BCF
{
	[XmlType("Markup")]
	public class MarkupXMLFile
	{
		#region Properties

		/// <summary>
		/// The Order values make XmlSerializer write Header, Topic, Comment and Viewpoints elements
		/// in this sequence.
		/// </summary>
		[XmlElement(Order=1)]
		public BCFHeader Header { get; set; }

		[XmlElement(Order=2)]
		public BCFTopic Topic { get; set; }

		[XmlElement(ElementName="Comment",Order=3)]
		public List<BCFComment> Comments;

		[XmlElement(Order=4)]
		public List<BCFViewpoint>Viewpoints;

		#endregion

		/// <summary>
		/// A new instance of the MarkupXMLFile class.
		/// </summary>
		public MarkupXMLFile()
		{
			this.Comments = new List<BCFComment>();
			this.Viewpoints = new List<BCFViewpoint>();
		}

        public MarkupXMLFile(XDocument xdoc)
        {
            Comments = new List<BCFComment>();
            Viewpoints = new List<BCFViewpoint>();

            if (xdoc.Root.Element("Header") != null)
            {
                Header = new BCFHeader(xdoc.Root.Element("Header"));
            }
            if (xdoc.Root.Element("Topic") != null)
            {
                Topic = new BCFTopic(xdoc.Root.Element("Topic"));
            }

            if (xdoc.Root.Element("Comment") != null)
            {
                // Every Comment element directly under the root becomes one BCFComment; Viewpoints
                // elements below follow the same pattern.
                foreach (var c in xdoc.Root.Elements("Comment"))
                {
                    Comments.Add(new BCFComment(c));
                }
            }

            if (xdoc.Root.Element("Viewpoints") != null)
            {
                foreach (var v in xdoc.Root.Elements("Viewpoints"))
                {
                    Viewpoints.Add(new BCFViewpoint(v));
                }
            }
        }
    }
}
