using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Xbim.BCF.XMLNodes
{
	/// <summary>
	/// The Topic element of a markup. DocumentReferences is never null and is written as repeated
	/// DocumentReference elements.
	/// </summary>
	public class BCFTopic
	{
		[XmlAttribute("Guid")]
		public Guid Guid { get; set; }

		[XmlAttribute]
		public string TopicType { get; set; }

		[XmlAttribute]
		public string TopicStatus { get; set; }

		public string ReferenceLink { get; set; }

		public string Title { get; set; }

		public string Priority { get; set; }

		public DateTime? CreationDate { get; set; }

		public string CreationAuthor { get; set; }

		public DateTime? ModifiedDate { get; set; }

		public string ModifiedAuthor { get; set; }

		public string AssignedTo { get; set; }

		public string Description { get; set; }

		public BCFBimSnippet BimSnippet { get; set; }

		[XmlElement("DocumentReference")]
		public List<BCFDocumentReference> DocumentReferences { get; set; }

		public bool ShouldSerializeCreationDate()
		{
			return CreationDate != null;
		}

		public bool ShouldSerializeModifiedDate()
		{
			return ModifiedDate != null;
		}

		private BCFTopic()
		{
			DocumentReferences = new List<BCFDocumentReference>();
		}

		/// <summary>
		/// A new topic with only its identifier and title; the other values are set by the caller.
		/// </summary>
		public BCFTopic(Guid guid, string title)
		{
			Guid = guid;
			Title = title;
			DocumentReferences = new List<BCFDocumentReference>();
		}

		/// <summary>
		/// The Guid attribute is mandatory (a missing one throws ArgumentNullException). Missing text
		/// reads as "", missing dates and BimSnippet as null.
		/// </summary>
		public BCFTopic(XElement node)
		{
			Guid = (Guid)node.Attribute("Guid");
			TopicType = (string)node.Attribute("TopicType") ?? "";
			TopicStatus = (string)node.Attribute("TopicStatus") ?? "";
			ReferenceLink = (string)node.Element("ReferenceLink") ?? "";
			Title = (string)node.Element("Title") ?? "";
			Priority = (string)node.Element("Priority") ?? "";
			CreationDate = (DateTime?)node.Element("CreationDate");
			CreationAuthor = (string)node.Element("CreationAuthor") ?? "";
			ModifiedDate = (DateTime?)node.Element("ModifiedDate");
			ModifiedAuthor = (string)node.Element("ModifiedAuthor") ?? "";
			AssignedTo = (string)node.Element("AssignedTo") ?? "";
			Description = (string)node.Element("Description") ?? "";
			if (node.Element("BimSnippet") != null)
				BimSnippet = new BCFBimSnippet(node.Element("BimSnippet"));
			DocumentReferences = node.Elements("DocumentReference").Select(d => new BCFDocumentReference(d)).ToList();
		}
	}
}
