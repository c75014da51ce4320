/*
 * Represents a named working calendar that decides, date by date, whether a day is marked, and
 * saves itself to XML and loads itself back. Assigning Name registers the calendar in the shared
 * Variables.CalendarIndex under a name that no other entry holds. IsMarked looks at year-month
 * marks, then month marks, then the general list, and falls back to the weekly rest-day pattern
 * only when no mark matches. Save and FromXML use the same element layout, and FixIntegrity
 * normalises the rest-day array.
 */
using Smart.Paneles;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Smart.Objetos
{
	//Class used to represent calendars in PANELS
	public class Calendario
	{
		/// <summary>
		/// Backing field of Name. Assigning it directly leaves Variables.CalendarIndex unchanged,
		/// so the index only follows changes made through the property.
		/// </summary>
		public String name;

		/// <summary>
		/// Assigning null or the current name does nothing. Otherwise the old index entry is
		/// removed, and a counter suffix is added to the requested value until the name is free: if
		/// "Base" and "Base(1)" are taken, the result is "Base(2)". The old key is removed first,
		/// so renaming "Base(1)" to "Base" while another calendar holds "Base" lands back on
		/// "Base(1)".
		/// </summary>
		public String Name
		{
			get { return name; }
			set
			{
				if (value != null && value != this.name)
				{
					int count = 0;
					if (name != null && Variables.CalendarIndex.ContainsKey(name) )
					{
						Variables.CalendarIndex.Remove(name);
					}
					this.name = value;
					while (Variables.CalendarIndex.ContainsKey(this.name))
					{
						this.name = value + "(" + ++count + ")";
					}
					Variables.CalendarIndex.Add(name, this);
				}
			}
		}

		public String Description { get; set; }

		//Array of bool to indicate days not available for works. 0 day is sunday, 6 Day is Saturday
		public bool[] RestDays = new bool[7];

		//YearMonthMarks is a list of calendar marks for this calendar arranged by month number. Pair of values -> YearMonth(YYYYMM)  ex: 190006
		public Dictionary<int, List<CalendarMark>> YearMonthMarks = new Dictionary<int, List<CalendarMark>>();

		//MonthMarks is a list of calendar marks for this calendar arranged by month number
		public Dictionary<int, List<CalendarMark>> MonthMarks = new Dictionary<int, List<CalendarMark>>();

		//Marks is a list of calendar marks for this calendar (not necessarily complete, do not contain marks
		//always set to a future date like christmas -> mark is 25/12/20xx, christmas is always each 25/12
		public List<CalendarMark> Marks = new List<CalendarMark>();

		//Create a calendar without any calendar mark, it only sets restdays, by default all days are rest days
		public Calendario()
		{
			// Every weekday starts as a rest day, so the weekday fallback in IsMarked returns
			// false until RestDays is changed or loaded.
			RestDays[0] = true;
			RestDays[1] = true;
			RestDays[2] = true;
			RestDays[3] = true;
			RestDays[4] = true;
			RestDays[5] = true;
			RestDays[6] = true;
		}

		/// <summary>
		/// Returns true on the first mark whose Day matches. Inside each list only Day is compared,
		/// because the dictionary key already fixes the month or the year and month. For 2024-03-15
		/// the lookup goes through YearMonthMarks[202403], then MonthMarks[3], then Marks.
		/// </summary>
		public bool IsMarked(int Year, int Month, int Day)
		{
			List<CalendarMark> List = YearMonthMarks.ContainsKey((Year * 100) + Month) ? YearMonthMarks[(Year * 100) + Month] : null;

			if (List != null)
			{
				for (int i = 0; i < List.Count; i++)
				{
					if (List[i].Day == Day)
					{
						return true;
					}
				}
			}

			List = MonthMarks.ContainsKey(Month) ? MonthMarks[Month] : null;

			if (List != null)
			{
				for (int i = 0; i < List.Count; i++)
				{
					if (List[i].Day == Day)
					{
						return true;
					}
				}
			}

			// Marks has no month key, so a mark here matches its day number in every month of
			// every year.
			List = Marks;

			if (List != null)
			{
				for (int i = 0; i < List.Count; i++)
				{
					if (List[i].Day == Day)
					{
						return true;
					}
				}
			}

			// Reached only when no mark matched: the date counts as marked when its weekday is not
			// a rest day. An impossible date such as 2023-02-30 throws here, but not when a mark
			// matched first.
			return !RestDays[(int)new DateTime(Year, Month, Day).DayOfWeek];
		}

		public bool IsMarked(DateTime Date)
		{
			return IsMarked(Date.Year, Date.Month, Date.Day);
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Builds a Calendar element with optional Name and Description attributes and four child
		/// sections, and appends it to Parent at the end. The element names match the ones FromXML
		/// looks up, and each mark writes itself through CalendarMark.Save.
		/// </summary>
		public void Save(XmlDocument Document, XmlNode Parent)
		{
			XmlNode Element = Document.CreateElement("Calendar");
			XmlAttribute Attribute;

			if (Name != null)
			{
				Attribute = Document.CreateAttribute("Name");
				Attribute.Value = Name.ToString();
				Element.Attributes.Append(Attribute);
			}

			if (Description != null)
			{
				Attribute = Document.CreateAttribute("Description");
				Attribute.Value = Description.ToString();
				Element.Attributes.Append(Attribute);
			}

			XmlNode YearMonthMarksNode = Document.CreateElement("YearMonthMarks");
			Element.AppendChild(YearMonthMarksNode);

			foreach (KeyValuePair<int, List<CalendarMark>> EntryYearMonthMark in YearMonthMarks)
			{
				XmlNode YearMonthMarkNode = Document.CreateElement("YearMonthMark");
				Attribute = Document.CreateAttribute("Key");
				Attribute.Value = EntryYearMonthMark.Key.ToString();
				YearMonthMarkNode.Attributes.Append(Attribute);

				foreach (CalendarMark Mark in EntryYearMonthMark.Value)
				{
					Mark.Save(Document, YearMonthMarkNode);
				}

				YearMonthMarksNode.AppendChild(YearMonthMarkNode);
			}

			XmlNode MonthMarksNode = Document.CreateElement("MonthMarks");
			Element.AppendChild(MonthMarksNode);

			foreach (KeyValuePair<int, List<CalendarMark>> EntryMonthMark in MonthMarks)
			{
				XmlNode MonthMarkNode = Document.CreateElement("MonthMark");
				Attribute = Document.CreateAttribute("Key");
				Attribute.Value = EntryMonthMark.Key.ToString();
				MonthMarkNode.Attributes.Append(Attribute);

				foreach (CalendarMark Mark in EntryMonthMark.Value)
				{
					Mark.Save(Document, MonthMarkNode);
				}

				MonthMarksNode.AppendChild(MonthMarkNode);
			}

			XmlNode MarksNode = Document.CreateElement("Marks");
			Element.AppendChild(MarksNode);

			foreach (CalendarMark Mark in Marks)
			{
				Mark.Save(Document, MarksNode);
			}

			XmlNode RestDaysNode = Document.CreateElement("RestDays");
			Element.AppendChild(RestDaysNode);

			// Writes one attribute per weekday, D0 to D6, as "True" or "False". FromXML reads
			// these back with Boolean.Parse.
			for (int i = 0; i < RestDays.Length; i++)
			{
				Attribute = Document.CreateAttribute("D" + i);
				Attribute.Value = RestDays[i].ToString();
				RestDaysNode.Attributes.Append(Attribute);
			}

			Parent.AppendChild(Element);
		}

		/// <summary>
		/// Each section keeps only marks of its own type: year-month keeps Regular, month keeps
		/// Anual, and the general list keeps Monthly. Marks of other types are dropped.
		/// </summary>
		public static Calendario FromXML(XmlNode Node)
		{
			Calendario RecoveredCalendar = new Calendario();

			XmlAttribute Attribute = Node.Attributes["Name"];
			if (Attribute != null)
			{
				// This goes through the Name setter, so a name already in Variables.CalendarIndex
				// comes back with a numeric suffix. Loading also registers the calendar in the
				// index.
				RecoveredCalendar.Name = Attribute.Value;
			}

			Attribute = Node.Attributes["Description"];
			if (Attribute != null)
			{
				RecoveredCalendar.Description = Attribute.Value;
			}

			XmlNode YearMonthMarksNode = Node["YearMonthMarks"];
			List<CalendarMark> TempList;

			// The YearMonthMarks, MonthMarks, Marks and RestDays elements must all exist; a
			// missing one throws when its child nodes are read.
			foreach (XmlNode YearMonthMarkNode in YearMonthMarksNode.ChildNodes)
			{
				TempList = new List<CalendarMark>();
				foreach (XmlNode MarkNode in YearMonthMarkNode.ChildNodes)
				{
					CalendarMark ReadMark = CalendarMark.FromXML(MarkNode);
					if (ReadMark.Type == CalendarMark.MarkType.Regular)
						TempList.Add(ReadMark);
				}

				// Keys are parsed with int.Parse, and a key repeated in the XML makes
				// Dictionary.Add throw. A key whose marks were all filtered out is still kept,
				// with an empty list.
				RecoveredCalendar.YearMonthMarks.Add(int.Parse(YearMonthMarkNode.Attributes["Key"].Value), TempList);
			}

			XmlNode MonthMarksNode = Node["MonthMarks"];

			foreach (XmlNode MonthMarkNode in MonthMarksNode.ChildNodes)
			{
				TempList = new List<CalendarMark>();
				foreach (XmlNode MarkNode in MonthMarkNode.ChildNodes)
				{
					CalendarMark ReadMark = CalendarMark.FromXML(MarkNode);
					if (ReadMark.Type == CalendarMark.MarkType.Anual)
						TempList.Add(ReadMark);
				}

				RecoveredCalendar.MonthMarks.Add(int.Parse(MonthMarkNode.Attributes["Key"].Value), TempList);
			}

			XmlNode MarksNode = Node["Marks"];

			foreach (XmlNode MarkNode in MarksNode.ChildNodes)
			{
				CalendarMark ReadMark = CalendarMark.FromXML(MarkNode);

				if (ReadMark.Type == CalendarMark.MarkType.Monthly)
					RecoveredCalendar.Marks.Add(ReadMark);
			}

			XmlNode RestDaysNode = Node["RestDays"];

			// Each attribute from D0 to D6 must be present and parse as a boolean, otherwise the
			// load fails.
			for (int i = 0; i < RecoveredCalendar.RestDays.Length; i++)
			{
				RecoveredCalendar.RestDays[i] = Boolean.Parse(RestDaysNode.Attributes["D" + i].Value);
			}

			return RecoveredCalendar;
		}

		/// <summary>
		/// Changes the array only when no weekday is a rest day; it then resets all seven to rest
		/// days, which is the constructor's state. A null array, or one with at least one rest day,
		/// is left as it is.
		/// </summary>
		public void FixIntegrity()
		{
			if (RestDays != null)
			{
				if (!RestDays[0] && !RestDays[1] && !RestDays[2] && !RestDays[3] && !RestDays[4] && !RestDays[5] && !RestDays[6])
				{
					RestDays[0] = true;
					RestDays[1] = true;
					RestDays[2] = true;
					RestDays[3] = true;
					RestDays[4] = true;
					RestDays[5] = true;
					RestDays[6] = true;
				}
			}
		}
	}
}
