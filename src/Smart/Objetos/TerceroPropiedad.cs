/*
 * Defines departments, responsible people and phases. Each keeps its ID through a Variables
 * generator and stores its non-null fields as attributes of one XML element. Departments and
 * responsible people refer to each other, but only the other object's ID is written, so loading
 * leaves those links empty. Every constructor and ID setter passes through the matching Variables
 * method, so the stored id is whatever that method returns.
 */
using System;
using System.Xml;
using Smart.Objetos;

namespace Smart.Objetos
{
	public sealed class Department
	{
		string id;
		public String ID
		{
			get { return id; }
			// The stored id is the generator's result for value, which may differ from value.
			set { id = Variables.GenerateDeparmentId(value); }
		}

		/// <summary>
		/// The generator is called with null, so a new Department has an id before any field is
		/// loaded.
		/// </summary>
		public Department()
		{
			id = Variables.GenerateDeparmentId(null);
		}

		public String Name { get; set; }
		public String Organization { get; set; }
		public Responsible Responsible { get; set; }
		public String Description { get; set; }

		override
		public String ToString()
		{
			// Returns the literal text "null" when Name is unset.
			return Name != null ? Name : "null";
		}

		public void Save(XmlDocument Document, XmlNode Parent)
		{
			// The element is appended to Parent before its attributes are added. Null fields are
			// omitted, and FromXml leaves fields with missing attributes unset.
			XmlNode Node = Document.CreateElement("Department");
			Parent.AppendChild(Node);

			XmlAttribute Attribute;
			if (ID != null)
			{
				Attribute = Document.CreateAttribute("ID");
				Attribute.Value = ID.ToString();
				Node.Attributes.Append(Attribute);
			}

			if (Name != null)
			{
				Attribute = Document.CreateAttribute("Name");
				Attribute.Value = Name.ToString();
				Node.Attributes.Append(Attribute);
			}

			if (Organization != null)
			{
				Attribute = Document.CreateAttribute("Organization");
				Attribute.Value = Organization.ToString();
				Node.Attributes.Append(Attribute);
			}

			// Only the responsible's ID is written; the Responsible object itself is not nested.
			if (Responsible != null)
			{
				Attribute = Document.CreateAttribute("Responsible");
				Attribute.Value = Responsible.ID.ToString();
				Node.Attributes.Append(Attribute);
			}

			if (Description != null)
			{
				Attribute = Document.CreateAttribute("Description");
				Attribute.Value = Description.ToString();
				Node.Attributes.Append(Attribute);
			}
		}

		public static Department FromXml(XmlNode Node)
		{
			Department RecoveredDepartment = new Department();
			// The ID is reassigned only when the saved value differs from the id the constructor
			// just generated. Even then it passes through Variables.GenerateDeparmentId.
			if (Node.Attributes["ID"] != null && RecoveredDepartment.ID != Node.Attributes["ID"].Value)
			{
				RecoveredDepartment.ID = Node.Attributes["ID"].Value;
			}
			// The Responsible, saved by its ID, is resolved by Proyect.LoadFromXml.
			if (Node.Attributes["Name"] != null) RecoveredDepartment.Name = Node.Attributes["Name"].Value;
			if (Node.Attributes["Organization"] != null) RecoveredDepartment.Organization = Node.Attributes["Organization"].Value;
			if (Node.Attributes["Description"] != null) RecoveredDepartment.Description = Node.Attributes["Description"].Value;
			return RecoveredDepartment;
		}
	}

	public sealed class Responsible
	{
		string id;
		public String ID
		{
			get { return id; }
			set { id = Variables.GenerateResponsibleId(value); }
		}

		/// <summary>
		/// Uses the same id scheme as Department, through Variables.GenerateResponsibleId.
		/// </summary>
		public Responsible()
		{
			id = Variables.GenerateResponsibleId(null);
		}

		string name;
		public String Name
		{
			get { return name; }
			set { name = value; }
		}

		public String Company { get; set; }
		public Department Department { get; set; }
		public String Position { get; set; }
		public String Phone { get; set; }
		public String CellPhone { get; set; }
		public String Email { get; set; }
		public String Description { get; set; }

		override
		public String ToString()
		{
			return Name != null ? Name : "null";
		}

		public void Save(XmlDocument Document, XmlNode Parent)
		{
			XmlNode Node = Document.CreateElement("Responsible");
			Parent.AppendChild(Node);

			XmlAttribute Attribute;
			if (ID != null)
			{
				Attribute = Document.CreateAttribute("ID");
				Attribute.Value = ID.ToString();
				Node.Attributes.Append(Attribute);
			}

			if (Name != null)
			{
				Attribute = Document.CreateAttribute("Name");
				Attribute.Value = Name.ToString();
				Node.Attributes.Append(Attribute);
			}

			if (Company != null)
			{
				Attribute = Document.CreateAttribute("Company");
				Attribute.Value = Company.ToString();
				Node.Attributes.Append(Attribute);
			}

			// Written as the department's ID only.
			if (Department != null)
			{
				Attribute = Document.CreateAttribute("Department");
				Attribute.Value = Department.ID.ToString();
				Node.Attributes.Append(Attribute);
			}

			if (Position != null)
			{
				Attribute = Document.CreateAttribute("Position");
				Attribute.Value = Position.ToString();
				Node.Attributes.Append(Attribute);
			}

			if (Phone != null)
			{
				Attribute = Document.CreateAttribute("Phone");
				Attribute.Value = Phone.ToString();
				Node.Attributes.Append(Attribute);
			}

			if (CellPhone != null)
			{
				Attribute = Document.CreateAttribute("CellPhone");
				Attribute.Value = CellPhone.ToString();
				Node.Attributes.Append(Attribute);
			}

			if (Email != null)
			{
				Attribute = Document.CreateAttribute("Email");
				Attribute.Value = Email.ToString();
				Node.Attributes.Append(Attribute);
			}

			if (Description != null)
			{
				Attribute = Document.CreateAttribute("Description");
				Attribute.Value = Description.ToString();
				Node.Attributes.Append(Attribute);
			}
		}

		public static Responsible FromXml(XmlNode Node)
		{
			// The Department, saved by its ID, is resolved by Proyect.LoadFromXml.
			Responsible RecoveredResponsible = new Responsible();
			// Handles the ID the same way as Department.FromXml; every other attribute is optional
			// and copied as text.
			XmlAttribute Attribute = Node.Attributes["ID"];
			if (Attribute != null && RecoveredResponsible.ID != Attribute.Value)
			{
				RecoveredResponsible.ID = Attribute.Value;
			}
			Attribute = Node.Attributes["Name"];
			if (Attribute != null) RecoveredResponsible.Name = Attribute.Value;
			Attribute = Node.Attributes["Company"];
			if (Attribute != null) RecoveredResponsible.Company = Attribute.Value;
			Attribute = Node.Attributes["Position"];
			if (Attribute != null) RecoveredResponsible.Position = Attribute.Value;
			Attribute = Node.Attributes["Phone"];
			if (Attribute != null) RecoveredResponsible.Phone = Attribute.Value;
			Attribute = Node.Attributes["CellPhone"];
			if (Attribute != null) RecoveredResponsible.CellPhone = Attribute.Value;
			Attribute = Node.Attributes["Email"];
			if (Attribute != null) RecoveredResponsible.Email = Attribute.Value;
			Attribute = Node.Attributes["Description"];
			if (Attribute != null) RecoveredResponsible.Description = Attribute.Value;
			return RecoveredResponsible;
		}
	}

	public sealed class Phase
	{
		string id;
		public String ID
		{
			get { return id; }
			set { id = Variables.GeneratePhaseId(value); }
		}

		public Phase()
		{
			// Uses the same id scheme through Variables.GeneratePhaseId.
			id = Variables.GeneratePhaseId(null);
		}

		public String Name { get; set; }
		public double? Qtty { get; set; }
		public String Description { get; set; }
		public String Color { get; set; }

		override
		public String ToString()
		{
			return Name != null ? Name : "null";
		}

		public void Save(XmlDocument Document, XmlNode Parent)
		{
			XmlNode Node = Document.CreateElement("Phase");
			Parent.AppendChild(Node);


			XmlAttribute Attribute;
			if (ID != null)
			{
				Attribute = Document.CreateAttribute("ID");
				Attribute.Value = ID.ToString();
				Node.Attributes.Append(Attribute);
			}

			if (Name != null)
			{
				Attribute = Document.CreateAttribute("Name");
				Attribute.Value = Name.ToString();
				Node.Attributes.Append(Attribute);
			}

			// Qtty is written in the current culture's number format. Under a comma-decimal
			// culture, 2.5 is saved as "2,5", and it reads back correctly only under a culture
			// with the same separator.
			if (Qtty != null)
			{
				Attribute = Document.CreateAttribute("Qtty");
				Attribute.Value = Qtty.ToString();
				Node.Attributes.Append(Attribute);
			}

			if (Description != null)
			{
				Attribute = Document.CreateAttribute("Description");
				Attribute.Value = Description.ToString();
				Node.Attributes.Append(Attribute);
			}
		}

		public static Phase FromXml(XmlNode Node)
		{
			Phase RecoveredPhase = new Phase();
			XmlAttribute Attribute = Node.Attributes["ID"];
			if (Attribute != null && RecoveredPhase.ID != Attribute.Value)
			{
				RecoveredPhase.ID = Attribute.Value;
			}
			Attribute = Node.Attributes["Name"];
			if (Attribute != null) RecoveredPhase.Name = Attribute.Value;
			Attribute = Node.Attributes["Qtty"];
			// A Qtty that is not a valid number in the current culture makes double.Parse throw,
			// and the load fails.
			if (Attribute != null) RecoveredPhase.Qtty = double.Parse(Attribute.Value);
			Attribute = Node.Attributes["Description"];
			if (Attribute != null) RecoveredPhase.Description = Attribute.Value;
			return RecoveredPhase;
		}
	}

}
