/*
 * Represents a named zone with an optional quantity, a responsible party and a description, and
 * writes it as a Zone XML element. ID always passes through Variables.GenerateZoneId, with null in
 * the constructor and with the assigned value in the setter. Save writes only the members that are
 * set, and stores Responsible by its ID. FromXml rebuilds an instance from the ID, Name, Qtty and
 * Description attributes.
 */
using Xbim.Presentation.IfcMetaDataControl;

namespace Smart.Objetos
{
	public sealed class Zone
	{
		public string Name { get; set; }

		private string id;
		/// <summary>
		/// The getter returns what Variables.GenerateZoneId produced for the assigned value, not
		/// the raw input.
		/// </summary>
		public string ID
		{
			get { return id; }
			set
			{
				id = Variables.GenerateZoneId(value);
			}
		}

		public double? Qtty { get; set; }

		public Responsible Responsible { get; set; }

		public string Description { get; set; }

		public Zone()
		{
			id = Variables.GenerateZoneId(null);
		}

		public override string ToString()
		{
			return Name ?? "null";
		}
		public void Save(System.Xml.XmlDocument Document, System.Xml.XmlNode Parent)
		{
			System.Xml.XmlNode node = Document.CreateElement("Zone");
			Parent.AppendChild(node);

			System.Xml.XmlAttribute attr;
			if (ID != null)
			{
				attr = Document.CreateAttribute("ID");
				attr.Value = ID.ToString();
				node.Attributes.Append(attr);
			}
			if (Name != null)
			{
				attr = Document.CreateAttribute("Name");
				attr.Value = Name.ToString();
				node.Attributes.Append(attr);
			}
			if (Qtty.HasValue)
			{
				attr = Document.CreateAttribute("Qtty");
				attr.Value = Qtty.ToString();
				node.Attributes.Append(attr);
			}
			if (Responsible != null)
			{
				attr = Document.CreateAttribute("Responsible");
				attr.Value = Responsible.ID.ToString();
				node.Attributes.Append(attr);
			}
			if (Description != null)
			{
				attr = Document.CreateAttribute("Description");
				attr.Value = Description.ToString();
				node.Attributes.Append(attr);
			}
		}
		public static Zone FromXml(System.Xml.XmlNode Node)
		{
			Zone retVal = new Zone();

			System.Xml.XmlAttribute childAttr = Node.Attributes["ID"];
			if (childAttr != null)
			{
				// A fresh Zone already has a generated ID, so the generator runs again only when
				// the attribute differs from it.
				if (retVal.ID != childAttr.Value)
				{
					retVal.ID = childAttr.Value;
				}
			}
			childAttr = Node.Attributes["Name"];
			if (childAttr != null)
			{
				retVal.Name = childAttr.Value;
			}
			childAttr = Node.Attributes["Qtty"];
			if (childAttr != null)
			{
				// double.Parse uses the current culture, as Qtty.ToString does in Save, and throws
				// on malformed text.
				retVal.Qtty = double.Parse(childAttr.Value);
			}
			childAttr = Node.Attributes["Description"];
			if (childAttr != null)
			{
				retVal.Description = childAttr.Value;
			}

			return retVal;
		}
	}
}
