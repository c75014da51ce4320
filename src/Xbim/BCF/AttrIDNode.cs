using System;
using System.Xml.Linq;
using System.Xml.Serialization;


namespace Xbim.BCF
{
	/// <summary>
	/// Generic class which represents an node with an Guid Attribut which is needed in many places in the BCF structure.
	/// </summary>
	public class AttrIDNode
	{
		private Guid _id;

		/// <summary>
		/// the unique identifier for a topic, or comment, or any other component. Mandatory
		/// </summary>
		[XmlAttribute("Guid")]
		public Guid ID
		{
			get { return _id; }
			set
			{
				// Rejecting Guid.Empty ensures every instance carries a real identifier.
				if (value == Guid.Empty)
				{
					throw new ArgumentException(GetType().Name + " - identifier is mandatory and must contain a valid Guid value");
				}
				_id = value;
			}
		}


		private AttrIDNode()
		{
		}

		/// <summary>
		/// Create a new Instance of the AttrIDNode class.
		/// </summary>
		/// <param name="id">The guid used in the attribute.</param>
		public AttrIDNode(Guid id)
		{
			this.ID = id;
		}

		/// <summary>
		/// Create a new instance of the AttrIDNode instance from the provided XML element.
		/// </summary>
		/// <param name="node">The XML element containing the Guid attribute.</param>
		public AttrIDNode(XElement node)
		{
			// A missing attribute becomes Guid.Empty so the setter throws ArgumentException. A
			// malformed value throws FormatException from the cast.
			this.ID = (Guid?)node.Attribute("Guid") ?? Guid.Empty;
		}
	}
}
