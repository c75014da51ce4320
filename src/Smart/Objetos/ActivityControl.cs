/*
 * Records one activity's progress and cost figures at a control point, either captured from a live
 * Activity or read back from XML. Save writes every field as an attribute of a BaseLineActivity
 * element using culture-default ToString, and FromXml reads them back with the matching
 * culture-default Parse, so a file reads back correctly only under the same culture settings.
 * FromXml leaves Billingprice and the dates at their defaults when those attributes are missing,
 * but the id, progress, cost and Repeats attributes must be present.
 */
using System;
using System.Linq;
using System.Xml;

namespace Smart.Objetos
{
    public sealed class ActivityControl
    {
        public int ActivityId;
        public double TPCExecuted;
        public double Quantity;
        public double ActualCost;
        public double UnitCost;
        public int Repeats;
        public DateTime? ControlStart;
        public DateTime? ControlFinish;
        public double Billingprice;

        /// <summary>
        /// Parameterless so FromXml can create the instance and then set each field from the
        /// attributes.
        /// </summary>
        private ActivityControl()
        {
        }
        /// <summary>
        /// With complete false, only the id and Repeats are copied. The progress and cost fields
        /// are zeroed, and the dates and Billingprice keep their defaults (null and 0).
        /// </summary>
        public ActivityControl(Activity Activity, bool complete = true)
        {
            this.ActivityId = Activity.GlobalId;
            if (complete)
            {
                this.TPCExecuted = Activity.Tpcexecuted;
                this.ActualCost = Activity.Actualcost;
                this.Quantity = Activity.Quantity;
                this.UnitCost = Activity.UnitCost;
                this.ControlStart = Activity.StartDate;
                this.ControlFinish = Activity.FinishDate;
                this.Billingprice = Activity.Billingprice;
            }
            else
            {
                this.TPCExecuted = this.ActualCost = this.Quantity = this.UnitCost = 0;
            }
            this.Repeats = Activity.Repeats;
        }
        public void Save(XmlDocument Document, XmlNode Parent)
        {
            // Uses the same element name as BaseLineActivity.Save, so the two are told apart only
            // by the file and root element they sit under.
            XmlNode Node = Document.CreateElement("BaseLineActivity");

            XmlAttribute Atributo = Document.CreateAttribute("ActivityId");
            Atributo.Value = this.ActivityId.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("TPCExecuted");
            Atributo.Value = this.TPCExecuted.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("Quantity");
            Atributo.Value = this.Quantity.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("ActualCost");
            Atributo.Value = this.ActualCost.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("UnitCost");
            Atributo.Value = this.UnitCost.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("Repeats");
            Atributo.Value = this.Repeats.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("Billingprice");
            Atributo.Value = this.Billingprice.ToString();
            Node.Attributes.Append(Atributo);

            // A null ControlStart turns into an empty string here, which FromXml reads back as
            // null.
            Atributo = Document.CreateAttribute("StartAtControl");
            Atributo.Value = this.ControlStart.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("FinishAtControl");
            Atributo.Value = this.ControlFinish.ToString();
            Node.Attributes.Append(Atributo);

            Parent.AppendChild(Node);
        }

        public static ActivityControl FromXml(XmlNode Node)
        {
            ActivityControl B = new ActivityControl();
            XmlAttribute Att = Node.Attributes["ActivityId"];
            B.ActivityId = Int32.Parse(Att.Value);
            Att = Node.Attributes["TPCExecuted"];
            B.TPCExecuted = Double.Parse(Att.Value);
            Att = Node.Attributes["Quantity"];
            B.Quantity = Double.Parse(Att.Value);
            Att = Node.Attributes["ActualCost"];
            B.ActualCost = Double.Parse(Att.Value);
            Att = Node.Attributes["UnitCost"];
            B.UnitCost = Double.Parse(Att.Value);
            Att = Node.Attributes["Repeats"];
            // An empty Repeats value is read as 1.
            if (Att.Value != "")
                B.Repeats = Int32.Parse(Att.Value);
            else
                B.Repeats = 1;

            Att = Node.Attributes["UseModelQuantity"];
            if (Att != null)
            {
                Console.WriteLine("Convertir en linea");
            }

            // Without a Billingprice attribute the value stays 0.
            Att = Node.Attributes["Billingprice"];
            if (Att != null)
            {
                B.Billingprice = Double.Parse(Att.Value);
            }

            // A missing or empty attribute leaves the date null, which matches the empty string
            // Save writes for a null date.
            Att = Node.Attributes["StartAtControl"];
            if (Att != null && Att.Value != "")
            {
                B.ControlStart = DateTime.Parse(Att.Value);
            }

            Att = Node.Attributes["FinishAtControl"];
            if (Att != null && Att.Value != "")
            {
                B.ControlFinish = DateTime.Parse(Att.Value);
            }
            
            return B;
        }

    }
}
