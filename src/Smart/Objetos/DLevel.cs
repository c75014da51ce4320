/*
 * Represents a level with a generated ID, a name and a numeric position, and writes and reads
 * itself as a Level XML element. Name and Position raise LevelPropertyChanged only when the value
 * actually changes, and they pass the property name as text. Next and Previuos let levels be
 * chained both ways, and IndexLevel holds a stored index. Nothing in this class sets those links.
 */
namespace Smart.Objetos
{
	public sealed class DLevel
    {
		private string id;
		/// <summary>
		/// Stores what Variables.GenerateLevelId returns for the value. The constructor calls it
		/// with null.
		/// </summary>
		public string ID
		{
			get { return id; }
			set 
			{
				id = Variables.GenerateLevelId(value);
			}
        }

		/// <summary>
		/// Keeps the ID attribute exactly as read, while ID holds the generator's result.
		/// </summary>
		public string OriginalID;

		public DLevel()
		{
			id = Variables.GenerateLevelId(null);
		}

		private string name;
		public string Name
        {
			get { return name; }
			set
			{
				if (name == value) return;
				name = value;
				LevelPropertyChanged?.Invoke(this, "Name");
			}
        }

		private double position;
		public double Position
        {
			get { return position; }
			set
            {
				if (position == value) return;
				position = value;
				LevelPropertyChanged?.Invoke(this, "Position");
			}
        }		

		public string Description { get; set; }
		

		/// <summary>
		/// Example: Position 3.5 and Name null give the ID followed by " (3.50) No Name". N2
		/// follows the current culture, so 1234.5 can appear as "1,234.50".
		/// </summary>
		public override string ToString()
        {
			return ID + " (" + position.ToString("N2") + ") " + (Name ?? "No Name");
        }
		public void Save(System.Xml.XmlDocument Document, System.Xml.XmlNode Parent)
		{
			System.Xml.XmlNode node = Document.CreateElement("Level");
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

			// Position is always written, even when it is 0.
			attr = Document.CreateAttribute("Position");
			attr.Value = Position.ToString();
			node.Attributes.Append(attr);

			if (Description != null)
			{
				attr = Document.CreateAttribute("Description");
				attr.Value = Description.ToString();
				node.Attributes.Append(attr);
			}
		}
		public static DLevel FromXml(System.Xml.XmlNode Node)
		{
			// The new instance has no subscribers yet, so the Name and Position assignments below
			// raise no LevelPropertyChanged calls.
			DLevel retVal = new DLevel();

			System.Xml.XmlAttribute childAttr = Node.Attributes["ID"];
			if (childAttr != null)
			{
				if (retVal.ID != childAttr.Value)
				{
					retVal.ID = childAttr.Value;
				}
			}
			childAttr = Node.Attributes["ID"];
			if (childAttr != null)
			{
				retVal.OriginalID = childAttr.Value;
			}
			childAttr = Node.Attributes["Name"];
			if (childAttr != null)
			{
				retVal.Name = childAttr.Value;
			}
			childAttr = Node.Attributes["Position"];
			if (childAttr != null)
			{
				// Parsed with the current culture, and throws on malformed text. A parsed 0 equals
				// the default and leaves position unchanged.
				retVal.Position = double.Parse(childAttr.Value);
			}
			childAttr = Node.Attributes["Description"];
			if (childAttr != null)
			{
				retVal.Description = childAttr.Value;
			}

			return retVal;
		}



		public delegate void LevelPropertyChangedHandler(DLevel Level, string Property);
		public event LevelPropertyChangedHandler LevelPropertyChanged;

		public int IndexLevel { get; set; }
		public DLevel Next;
		public DLevel Previuos;
	}
}
