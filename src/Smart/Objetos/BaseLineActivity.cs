/*
 * Captures a baseline snapshot of one activity: its plan fields plus a per-day spread of remaining
 * budgeted cost and billing, keyed by calendar date. The constructor copies the fields. For a
 * process it spreads each subactivity's remaining work instead of the process's own.
 * AddToDayBudget does the spreading, using the activity's calendar helpers and the resources of
 * the activity itself or, for a subactivity, of its parent process. Save writes the fields and one
 * Day child per date, and FromXml reads them back, using defaults for most missing attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Smart.Objetos
{
    public sealed class BaseLineActivity
    {
        public int ActivityId;
        public DateTime StartDate;
        public DateTime FinishDate;
        /// <summary>
        /// Remaining budgeted cost per day. Every key here is also in DayBilling, because both
        /// dictionaries are always filled together.
        /// </summary>
        public Dictionary<DateTime, double> DayBudget;
        /// <summary>
        /// Remaining billed amount per day, kept in step with DayBudget.
        /// </summary>
        public Dictionary<DateTime, double> DayBilling;
        public double Quantity;
        public double UnitCost;
        public bool IsSubActivity;
        public int Duration;
        public int Repeats;
        public int ProcessDuration;
        public double Billingprice;
        public BaseLineActivity(Activity Activity)
        {
            this.ActivityId = Activity.GlobalId;
            this.StartDate = Activity.StartDate;
            this.FinishDate = Activity.FinishDate;
            this.DayBudget = new Dictionary<DateTime, double>();
            this.DayBilling = new Dictionary<DateTime, double>();
            this.Quantity = Activity.Quantity;
            this.UnitCost = Activity.UnitCost;
            this.IsSubActivity = Activity.IsSubActivity;
            this.Duration = Activity.Duration;
            this.Repeats = Activity.Repeats;
            // UpdateProcessDuration runs first so that the copied ProcessDuration is current.
            Activity.UpdateProcessDuration();
            this.ProcessDuration = Activity.ProcessDuration;
            this.Billingprice = Activity.Billingprice;
            // A process gets no spread of its own. Its subactivities' spreads are summed into the
            // same dictionaries, and days they share are added together.
            if (!Activity.IsProcess)
            {
                this.AddToDayBudget(Activity);
            }
            else
            {
                foreach (Activity subactividad in Activity.SubActivities)
                    this.AddToDayBudget(subactividad);
            }
        }

        /// <summary>
        /// Spreads the unexecuted share of the activity's quantity evenly over its remaining
        /// working days. For each such day it adds the day's resource cost and billing into
        /// DayBudget and DayBilling.
        /// </summary>
        private void AddToDayBudget(Activity Activity)
        {
            Activity ActividadValorizar = Activity;
            // A subactivity is priced with its parent process's resources and billing price, while
            // its own schedule and quantity decide the days and the per-day share.
            if (Activity.IsSubActivity)
                ActividadValorizar = Activity.ParentProcess;
            // Jornada is the count of remaining working days: the unexecuted span rounded up,
            // minus the gaps inside it. For example, real_duration 10, RealExecutedDays 3.5 and
            // one gap between day 3 and day 10 give ceil(6.5) − 1 = 6.
            int Jornada = (int)Math.Ceiling(Activity.real_duration - Activity.RealExecutedDays);
            Jornada -= Activity.CountGapsBetween((int)Math.Floor(Activity.RealExecutedDays), Activity.real_duration);
            // The unexecuted share of Quantity: with Tpcexecuted 40 and Quantity 50 it is 0.6 × 50
            // = 30.
            double DiasARepartir = (100 - Activity.Tpcexecuted) / 100 * Activity.Quantity;
            // Quantity assigned to each remaining working day, e.g. 30 over 6 days gives 5. If
            // Jornada is 0, 1d/0 is infinity, so AplicarPor becomes infinite, or NaN when nothing
            // remains.
            double AplicarPor = (1d / Jornada) * DiasARepartir;

            // PreviewStartDate computes the first day to fill from StartDate and the Duration −
            // Jornada days already used. The loop index then starts at that date's offset from
            // StartDate.
            DateTime Dia = Activity.PreviewStartDate(Activity.StartDate, Activity.Duration - Jornada, false, 0, false);
            TimeSpan span = Dia - Activity.StartDate;
            // Dia advances one calendar day per pass, including skipped days, so i and Dia stay in
            // step up to real_duration.
            for (int i = (int)span.TotalDays; i < Activity.real_duration; i++)
            {
                double coste_dia = 0;
                // Marked days and days inside a continuous gap get no entry at all, not a zero
                // entry.
                if (!Activity.IsMarked(Dia) && !Activity.IsInContiniousGap(Dia))
                {
                    // Holds the indexes of resources whose ID contains '%'. These are priced as a
                    // percentage of other resources, so the plain resources are summed first.
                    List<int> CPorConsumos = null;
                    for (int j = 0; j < ActividadValorizar.Resources.Count; j++)
                    {
                        if (ActividadValorizar.Resources[j].Resource.ID.Contains("%"))
                        {
                            if (CPorConsumos == null)
                                CPorConsumos = new List<int>();
                            CPorConsumos.Add(j);
                        }
                        else
                        {
                            // A plain resource costs its UnitCost times the day's quantity share.
                            coste_dia += (ActividadValorizar.Resources[j].UnitCost * AplicarPor);
                        }
                    }
                    if (CPorConsumos != null)
                    {
                        for (int j = 0; j < CPorConsumos.Count; j++)
                        {
                            // The part of the ID before '%' picks the base resources: every
                            // non-percent resource whose ID starts with it. For example, the ID
                            // "AB%" matches "AB1" and "AB2".
                            string criteria = ActividadValorizar.Resources[CPorConsumos[j]].Resource.ID.Substring(0, ActividadValorizar.Resources[CPorConsumos[j]].Resource.ID.IndexOf("%"));
                            double costeC = 0;
                            foreach (ActivityResource x in ActividadValorizar.Resources.Where(x => x.Resource.ID.StartsWith(criteria) && !x.Resource.ID.Contains("%")))
                            {
                                // Each matching resource adds its cost per consumption times its
                                // consumption times the day's share.
                                costeC += (double)x.Resource.CostByConsuption.Value * (double)x.Consuption * AplicarPor;
                            }
                            // The percentage resource's Consuption scales the summed base: a
                            // Consuption of 0.05 on a base of 200 adds 10.
                            coste_dia += ActividadValorizar.Resources[CPorConsumos[j]].Consuption * costeC;
                        }
                    }

                    // Daily billing is the billing price times the day's quantity share,
                    // independent of the resources.
                    double coste_dia_facturado = ActividadValorizar.Billingprice * AplicarPor;

                    // Subactivities of one process can fall on the same date, so an existing entry
                    // is added to instead of replaced.
                    if (DayBudget.ContainsKey(Dia))
                    {
                        DayBudget[Dia] += coste_dia;
                        DayBilling[Dia] += coste_dia_facturado;
                    }
                    else
                    {
                        DayBudget.Add(Dia, coste_dia);
                        DayBilling.Add(Dia, coste_dia_facturado);
                    }
                }

                Dia = Dia.AddDays(1);
            }
        }

        /// <summary>
        /// FromXml fills the fields itself and creates DayBudget and DayBilling there.
        /// </summary>
        private BaseLineActivity()
        {
        }

        public void Save(XmlDocument Document, XmlNode Parent)
        {
            XmlNode Node = Document.CreateElement("BaseLineActivity");

            XmlAttribute Atributo = Document.CreateAttribute("ActivityId");
            Atributo.Value = this.ActivityId.ToString();
            Node.Attributes.Append(Atributo);

            // Dates and numbers use the current culture's format, and FromXml parses them with the
            // same culture default.
            Atributo = Document.CreateAttribute("StartDate");
            Atributo.Value = this.StartDate.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("FinishDate");
            Atributo.Value = this.FinishDate.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("Quantity");
            Atributo.Value = this.Quantity.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("UnitCost");
            Atributo.Value = this.UnitCost.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("IsSubActivity");
            Atributo.Value = this.IsSubActivity.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("Duration");
            Atributo.Value = this.Duration.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("Repeats");
            Atributo.Value = this.Repeats.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("ProcessDuration");
            Atributo.Value = this.ProcessDuration.ToString();
            Node.Attributes.Append(Atributo);

            Atributo = Document.CreateAttribute("Billingprice");
            Atributo.Value = this.Billingprice.ToString();
            Node.Attributes.Append(Atributo);

            // Writes one Day child per DayBudget key and reads DayBilling with the same key, which
            // relies on both dictionaries holding the same dates.
            foreach (var Dia in this.DayBudget)
            {
                XmlNode NodeI = Document.CreateElement("Day");

                Atributo = Document.CreateAttribute("Date");
                Atributo.Value = Dia.Key.ToString();
                NodeI.Attributes.Append(Atributo);

                Atributo = Document.CreateAttribute("Value");
                Atributo.Value = Dia.Value.ToString();
                NodeI.Attributes.Append(Atributo);

                Atributo = Document.CreateAttribute("Billing");
                Atributo.Value = this.DayBilling[Dia.Key].ToString();
                NodeI.Attributes.Append(Atributo);

                Node.AppendChild(NodeI);
            }

            Parent.AppendChild(Node);
        }

        public static BaseLineActivity FromXml(XmlNode Node)
        {
            BaseLineActivity B = new BaseLineActivity();
            XmlAttribute Att = Node.Attributes["ActivityId"];
            B.ActivityId = Int32.Parse(Att.Value);
            Att = Node.Attributes["StartDate"];
            // StartDate and FinishDate must be present; the numeric attributes that follow fall
            // back to defaults when missing.
            B.StartDate = DateTime.Parse(Att.Value);
            Att = Node.Attributes["FinishDate"];
            B.FinishDate = DateTime.Parse(Att.Value);

            Att = Node.Attributes["Quantity"];
            if (Att != null)
                B.Quantity = Double.Parse(Att.Value);
            else
                B.Quantity = 0;

            Att = Node.Attributes["UnitCost"];
            if (Att != null)
                B.UnitCost = Double.Parse(Att.Value);
            else
                B.UnitCost = 0;

            Att = Node.Attributes["IsSubActivity"];
            if (Att != null)
                B.IsSubActivity = Boolean.Parse(Att.Value);
            else
                B.IsSubActivity = false;

            Att = Node.Attributes["Duration"];
            if (Att != null)
                B.Duration = Int32.Parse(Att.Value);
            else
                B.Duration = 0;

            // A missing Repeats becomes 0 here, while ActivityControl.FromXml maps an empty value
            // to 1.
            Att = Node.Attributes["Repeats"];
            if (Att != null)
                B.Repeats = Int32.Parse(Att.Value);
            else
                B.Repeats = 0;

            Att = Node.Attributes["ProcessDuration"];
            // An empty ProcessDuration is treated like a missing one.
            if (Att != null && Att.Value != "")
                B.ProcessDuration = Int32.Parse(Att.Value);
            else
                B.ProcessDuration = 0;

            Att = Node.Attributes["Billingprice"];
            if (Att != null)
                B.Billingprice = Double.Parse(Att.Value);

            B.DayBudget = new Dictionary<DateTime, double>();
            B.DayBilling = new Dictionary<DateTime, double>();

            // Each child is read as a Day element. A Date repeated in the file makes Add throw,
            // and a missing Billing attribute gives 0 for that day.
            for (int i = 0; i < Node.ChildNodes.Count; i++)
            {
                B.DayBudget.Add(DateTime.Parse(Node.ChildNodes[i].Attributes["Date"].Value), Double.Parse(Node.ChildNodes[i].Attributes["Value"].Value));

                if (Node.ChildNodes[i].Attributes["Billing"] != null)
                    B.DayBilling.Add(DateTime.Parse(Node.ChildNodes[i].Attributes["Date"].Value), Double.Parse(Node.ChildNodes[i].Attributes["Billing"].Value));
                else
                    B.DayBilling.Add(DateTime.Parse(Node.ChildNodes[i].Attributes["Date"].Value), 0);
            }

            return B;
        }

    }
}
