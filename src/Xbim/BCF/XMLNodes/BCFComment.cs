using System;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Xbim.BCF.XMLNodes
{
	/// <summary>
	/// A Comment element of a markup. ReplyToComment is null for a top-level comment and names the
	/// commented one for a reply.
	/// </summary>
	public class BCFComment
	{
		[XmlAttribute("Guid")]
		public Guid Guid { get; set; }

		public string VerbalStatus { get; set; }

		public string Status { get; set; }

		public DateTime Date { get; set; }

		public string Author { get; set; }

		public string Comment { get; set; }

		public AttrIDNode Topic { get; set; }

		public AttrIDNode Viewpoint { get; set; }

		public AttrIDNode ReplyToComment { get; set; }

		public DateTime? ModifiedDate { get; set; }

		public string ModifiedAuthor { get; set; }

		public bool ShouldSerializeModifiedDate()
		{
			return ModifiedDate != null;
		}

		private BCFComment() { }

		public BCFComment(Guid id, Guid topicGuid, string status, DateTime date, string author, string comment)
		{
			Guid = id;
			Topic = new AttrIDNode(topicGuid);
			Status = status;
			Date = date;
			Author = author;
			Comment = comment;
		}

		/// <summary>
		/// The Guid attribute and the Date are mandatory (a missing one throws ArgumentNullException).
		/// Missing text reads as "" except ModifiedAuthor, which stays null; missing Topic, Viewpoint
		/// and ReplyToComment stay null.
		/// </summary>
		public BCFComment(XElement node)
		{
			Guid = (Guid)node.Attribute("Guid");
			VerbalStatus = (string)node.Element("VerbalStatus") ?? "";
			Status = (string)node.Element("Status") ?? "";
			Date = (DateTime)node.Element("Date");
			Author = (string)node.Element("Author") ?? "";
			Comment = (string)node.Element("Comment") ?? "";
			if (node.Element("Topic") != null)
				Topic = new AttrIDNode(node.Element("Topic"));
			if (node.Element("Viewpoint") != null)
				Viewpoint = new AttrIDNode(node.Element("Viewpoint"));
			if (node.Element("ReplyToComment") != null)
				ReplyToComment = new AttrIDNode(node.Element("ReplyToComment"));
			ModifiedDate = (DateTime?)node.Element("ModifiedDate");
			ModifiedAuthor = (string)node.Element("ModifiedAuthor");
		}
	}
}
