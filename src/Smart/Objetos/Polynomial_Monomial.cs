/*
 * Holds an id, name, integer initial, decimal coefficient and amount, and writes them as a
 * Polynomial_Formula XML element. Save writes Id and Name only when they are non-null, but always
 * writes Initial and Coeficient. FromXml reads those same four attributes back, so the attribute
 * names, including the spelling "Coeficient", must match on both sides.
 */
using System.Linq;
using Xbim.Presentation.IfcMetaDataControl;

namespace Smart.Objetos
{
	public sealed class Polynomial_Monomial
	{
		private string id;
		private string name;
		private int initial;
		private decimal coef;
		private decimal amount;

		public string Id { get => id; set => id = value; }
		public string Name { get => name; set => name = value; }
		public int Initial { get => initial; set => initial = value; }
		public decimal Coef { get => coef; set => coef = value; }
		public decimal Amount { get => amount; set => amount = value; }

		public void Save(System.Xml.XmlDocument Document, System.Xml.XmlNode Parent)
		{
			System.Xml.XmlNode node = Document.CreateElement("Polynomial_Formula");
			Parent.AppendChild(node);

			System.Xml.XmlAttribute attr;
			if (Id != null)
			{
				attr = Document.CreateAttribute("Id");
				attr.Value = Id.ToString();
				node.Attributes.Append(attr);
			}
			if (Name != null)
			{
				attr = Document.CreateAttribute("Name");
				attr.Value = Name.ToString();
				node.Attributes.Append(attr);
			}

			attr = Document.CreateAttribute("Initial");
			attr.Value = Initial.ToString();
			node.Attributes.Append(attr);

			// Decimal ToString uses the current culture, which decimal.Parse in FromXml must
			// match.
			attr = Document.CreateAttribute("Coeficient");
			attr.Value = Coef.ToString();
			node.Attributes.Append(attr);			
		}
		public static Polynomial_Monomial FromXml(System.Xml.XmlNode Node)
		{
			Polynomial_Monomial retVal = new Polynomial_Monomial();

			System.Xml.XmlAttribute childAttr = Node.Attributes["Id"];
			if (childAttr != null)
			{
				// A fresh instance has a null Id, so any Id attribute present is copied.
				if (retVal.Id != childAttr.Value)
				{
					retVal.Id = childAttr.Value;
				}
			}
			childAttr = Node.Attributes["Name"];
			if (childAttr != null)
			{
				retVal.Name = childAttr.Value;
			}
			childAttr = Node.Attributes["Initial"];
			if (childAttr != null)
			{
				// int.Parse and decimal.Parse throw on malformed text instead of leaving the
				// defaults.
				retVal.Initial = int.Parse(childAttr.Value);
			}
			childAttr = Node.Attributes["Coeficient"];
			if (childAttr != null)
			{
				retVal.Coef = decimal.Parse(childAttr.Value);
			}			

			return retVal;
		}
	}
}
