/*
 * Wraps a CPropertyItem for use as a quantity row. IsUnity and IsZero replace the value, name and
 * units with fixed ones. Otherwise DoubleValue is computed from the item's repeats and three
 * dimensions. Most properties forward straight to the wrapped item, so assignments that share one
 * CPropertyItem see each other's edits. CPropertyItem extends the Xbim PropertyItem and keeps
 * numeric fields beside the base string Value, and each numeric setter writes its own number into
 * that Value. Save writes one Quantity element whose attributes mirror the item's fields and the
 * assignment's flags and links.
 */
using System;
using Xbim.Presentation.IfcMetaDataControl;

namespace Smart.Objetos
{
	public sealed class PropertyItemAssignment
    {
		/// <summary>
		/// IsUnity is checked before IsZero in DoubleValue, Units and Name, so when both are set
		/// the "Unit" results win.
		/// </summary>
		public bool IsUnity = false;
		
		public bool IsZero = false;

		public bool IsImportedQuantity = false;
		
		public bool Selected = false;

		public PropertyItemAssignment(CPropertyItem propertyItem)
		{
			PropertyItem = propertyItem;
		}

		public PropertyItemAssignment()
		{
			PropertyItem = new CPropertyItem();
		}

		public CPropertyItem PropertyItem { get; set; }

		public string Sign { get; set; } = "1";
		public bool Visible { get; set; } = true;
		public double DoubleValue
		{
			get
			{
				if (IsUnity)
				{
					return 1.0;
				}

				if (IsZero)
				{
					return 0.0;
				}

				// A disabled item reports its stored DoubleValue unchanged. An enabled item takes
				// the computed product below.
				if (!PropertyItem.IsEnabled) return PropertyItem.DoubleValue;

				// Zero dimensions count as 1, but ItemRepeats does not. Example: ItemRepeats 3,
				// Length 2.5, Width 0, Wide 4 gives 3 × 2.5 × 1 × 4 = 30. ItemRepeats 0 gives 0.
				return ItemRepeats *
					   (Length != 0.0 ? Length : 1.0) *
					   (Width != 0.0 ? Width : 1.0) *
					   (Wide != 0.0 ? Wide : 1.0);
			}
			set
			{
				// Writes the item's DoubleValue, which the getter reads back only when the item is
				// disabled.
				PropertyItem.DoubleValue = value;
			}
		}
		
		public bool IsTitle
		{
			get
			{
				// The getter writes "" into the wrapped item's name when it is null, so the Trim
				// below cannot throw on null.
				if (Name == null)
				{
					Name = "";
				}

				if (Variables.IsEditing_DG_act_qtties)
				{
					return false;
				}

				// A title row is an enabled item with a non-blank name and exactly zero repeats,
				// shown while Variables.IsEditing_DG_act_qtties is false.
				if (!Variables.IsEditing_DG_act_qtties && Name.Trim() != "" && ItemRepeats == 0.0 && PropertyItem.IsEnabled)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		/// <summary>
		/// These dimension properties read and write the wrapped CPropertyItem directly, and each
		/// setter also rewrites the item's text Value.
		/// </summary>
		public double ItemRepeats
		{
			get { return PropertyItem.ItemRepeats; }
			set
			{
				PropertyItem.ItemRepeats = value;
			}
		}

		public double Length
		{
			get { return PropertyItem.Length; }
			set
			{
				PropertyItem.Length = value;
			}
		}

		public double Width
		{
			get { return PropertyItem.Width; }
			set
			{
				PropertyItem.Width = value;
			}
		}
		public double Wide
		{
			get { return PropertyItem.Wide; }
			set
			{
				PropertyItem.Wide = value;
			}
		}

		public string FromModel
		{
			get { return PropertyItem.FromModel; }
			set
			{
				PropertyItem.FromModel = value;
			}
		}

		public string Units
		{
			get
			{
				if (IsUnity)
				{
					return "Unit";
				}

				if (IsZero)
				{
					return "Zero Unit";
				}

				return PropertyItem.Units;
			}
			// The setter still writes the item, but the getter hides that value while IsUnity or
			// IsZero is set.
			set
			{
				PropertyItem.Units = value;
			}
		}

		public string Name
		{
			get
			{
				if (IsUnity)
				{
					return "Unit"; 
				}

				if (IsZero)
				{
					return "Zero Unit";
				}
				
				// Leading spaces are trimmed only on read. Save writes the stored name untrimmed.
				return PropertyItem.Name?.TrimStart();
			}
			set { PropertyItem.Name = value; }
		}



		public bool IsBroken { get; set; }
		public bool IsLost { get; set; }

        public bool IsChanged { get; set; }

        public double TpcExecuted { get; set; }

        public string GlobalId { get; set; }

        public Activity DisplayActivity { get; set; }

        public Activity LinkedSubActivity { get; set; }

        public string LinkedSubActivityName
        {
            get
            {
                if(LinkedSubActivity != null)
                {
                    return LinkedSubActivity.Id;
                }
                else
                {
                    return "All Sub-Activities";
                }
            }
            // Null leaves the current link untouched. Any other value clears the link, then looks
            // it up by Id among DisplayActivity's sub-activities, but only when DisplayActivity is
            // a process. With no match, for example "All Sub-Activities", the link stays null.
            set
            {
                if (value == null) return;

                LinkedSubActivity = null;
                if (DisplayActivity != null && DisplayActivity.IsProcess)
                {
                    foreach(var subActivity in DisplayActivity.SubActivities)
                    {
                        if(subActivity.Id == value)
                        {
                            LinkedSubActivity = subActivity;
                            break;
                        }
                    }
                }
            }
        }

        public void Save(System.Xml.XmlDocument Document, System.Xml.XmlNode Parent)
        {
            System.Xml.XmlNode node = Document.CreateElement("Quantity");
            Parent.AppendChild(node);

            System.Xml.XmlAttribute attr;

            // When the text Value is null or empty, the numeric DoubleValue is written in its
            // place.
            if ((PropertyItem.Value ?? "") == "")
            {
				attr = Document.CreateAttribute("Value");
				attr.Value = PropertyItem.DoubleValue.ToString();
				node.Attributes.Append(attr);
			}
			else
			{
				attr = Document.CreateAttribute("Value");
				attr.Value = PropertyItem.Value;
				node.Attributes.Append(attr);
			}

			attr = Document.CreateAttribute("ItemRepeats");
			attr.Value = PropertyItem.ItemRepeats.ToString();
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("Length");
			attr.Value = PropertyItem.Length.ToString();
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("Width");
			attr.Value = PropertyItem.Width.ToString();
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("Wide");
			attr.Value = PropertyItem.Wide.ToString();
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("IsEnabled");
			attr.Value = PropertyItem.IsEnabled.ToString();
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("Units");
			// ?? binds looser than member access, so "".ToString() is evaluated only when Units is
			// null.
			attr.Value = PropertyItem.Units ?? "".ToString();
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("IfcLabel");
			attr.Value = PropertyItem.IfcLabel.ToString();
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("Name");
			attr.Value = PropertyItem.Name ?? "";
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("EntityName");
			attr.Value = PropertyItem.EntityName ?? "";
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("Sign");
			attr.Value = Sign;
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("IsUnity");
			attr.Value = IsUnity.ToString();
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("IsZero");
			attr.Value = IsZero.ToString();
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("IsQuantity");
			attr.Value = IsImportedQuantity.ToString();
			node.Attributes.Append(attr);

			// The live entity's label comes first. A stored label is used only when no entity is
			// attached, and when neither exists the attribute is left out.
			if (PropertyItem.Entity != null)
			{
				attr = Document.CreateAttribute("EntityLabel");
				attr.Value = PropertyItem.Entity.EntityLabel.ToString();
				node.Attributes.Append(attr);
			}
			else if (PropertyItem?.EntityLabel != null)
			{
				attr = Document.CreateAttribute("EntityLabel");
				attr.Value = PropertyItem.EntityLabel.ToString();
				node.Attributes.Append(attr);
			}

			if (PropertyItem != null && PropertyItem.ModelId != null)
			{
				attr = Document.CreateAttribute("ModelId");
				attr.Value = PropertyItem.ModelId;
				node.Attributes.Append(attr);
			}

			// GlobalId comes from the attached entity when it is an IIfcObject. Otherwise the
			// assignment's own GlobalId is used, and when neither exists the attribute is left
			// out.
			var entityGlobalId = ((Xbim.Ifc4.Interfaces.IIfcRoot)(PropertyItem.Entity as Xbim.Ifc4.Interfaces.IIfcObject))?.GlobalId;
			string bimObjectGlobalId = entityGlobalId.HasValue ? (string)entityGlobalId.Value : null;
			if (bimObjectGlobalId != null)
			{
				attr = Document.CreateAttribute("GlobalId");
				attr.Value = bimObjectGlobalId;
				node.Attributes.Append(attr);
			}
			else if (GlobalId != null)
            {
				attr = Document.CreateAttribute("GlobalId");
				attr.Value = GlobalId;
				node.Attributes.Append(attr);
			}

			string Frommodel = PropertyItem?.FromModel;
			attr = Document.CreateAttribute("FromModel");
			attr.Value = Frommodel;
			node.Attributes.Append(attr);

			attr = Document.CreateAttribute("TpcExecuted");
			attr.Value = TpcExecuted.ToString();
			node.Attributes.Append(attr);

			// Only a linked sub-activity is saved. "All Sub-Activities" writes no attribute.
			if(LinkedSubActivity != null)
            {
                attr = Document.CreateAttribute("LinkedSubActivityId");
                attr.Value = LinkedSubActivity.Id.ToString();
                node.Attributes.Append(attr);
            }
		}
	}

	/// <summary>
	/// Extends the Xbim PropertyItem with numeric fields that mirror themselves into the base text
	/// Value.
	/// </summary>
	public class CPropertyItem : PropertyItem
	{
		public double DoubleValue
		{
			get { return doubleValue; }
			set
			{
				doubleValue = value;
				// Keeps the text Value in step with the number.
				base.Value = value.ToString();
			}
		}

		private double doubleValue = 0;

		/// <summary>
		/// Hides the base Value with new, so code holding the base PropertyItem type bypasses the
		/// parsing below. When TryParse fails, doubleValue is reset to 0.
		/// </summary>
		public new string Value
		{
			get
			{
				return base.Value;
			}
			set
			{
				base.Value = value;
				double.TryParse(value, out doubleValue);
			}
		}

		public string TipoValor { get; set; }

		private double itemrepeats = 0;
		public double ItemRepeats
		{
			get { return itemrepeats; }
			set
			{
				itemrepeats = value;
				// Each dimension setter overwrites base.Value with its own number and leaves
				// doubleValue alone. After DoubleValue = 5 and then Length = 2, Value is "2" while
				// DoubleValue stays 5, and Save then writes "2".
				base.Value = value.ToString();
			}
		}

		private double length = 0;
		public double Length
		{
			get { return length; }
			set
			{
				length = value;
				base.Value = value.ToString();
			}
		}

		private double width = 0;
		public double Width
		{
			get { return width; }
			set
			{
				width = value;
				base.Value = value.ToString();
			}
		}

		private double wide = 0;
		public double Wide
		{
			get { return wide; }
			set
			{
				wide = value;
				base.Value = value.ToString();
			}
		}

		private int? entityLabel = null;
		public int? EntityLabel
		{
			get
			{
				// An attached Entity takes precedence. The stored label is returned only while
				// Entity is null, and the setter still stores a value for when Entity is cleared.
				if (Entity != null)
				{
					return Entity.EntityLabel;
				}
				else
				{
					return entityLabel;
				}
			}
			set
			{
				entityLabel = value;
			}
		}

		private string frommodel = null;
		public string FromModel
		{
			get { return frommodel; }
			set { frommodel = value; }
		}

		public string ModelId;
		public string AssemblyCode { get; set; }
		public string EntityName { get; set; }
		public Xbim.Common.IPersistEntity Entity { get; set; }
		/// <summary>
		/// Starts true. Disabling it switches DoubleValue to the stored number and stops the row
		/// from being a title.
		/// </summary>
		public bool IsEnabled { get; set; } = true;
	}
}
