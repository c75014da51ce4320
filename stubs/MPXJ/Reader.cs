// Stand-in for MPXJ's readers (net.sf.mpxj.reader). UniversalProjectReader reads the two XML
// formats the program writes itself: MS Project XML (FileImporter.Export_XML_MSProject) and
// Primavera P6 XML (FileImporter.XML_Primavera_P6). Any other file (.mpp, .mpx, .xer, other XML)
// is refused with a NotSupportedException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace net.sf.mpxj.reader
{
    public interface ProjectReader
    {
        ProjectFile read(string fileName);
    }

    public class UniversalProjectReader : ProjectReader
    {
        public ProjectFile read(string fileName)
        {
            XDocument doc;
            try { doc = XDocument.Load(fileName); }
            catch (XmlException ex) { throw new NotSupportedException(Refused(fileName), ex); }

            switch (doc.Root.Name.LocalName)
            {
                case "Project": return ReadMspdi(doc.Root);
                case "APIBusinessObjects": return ReadP6(doc.Root);
                // An unknown root element or malformed XML throws NotSupportedException in this
                // stub, unlike MPXJ's UniversalProjectReader, which returns null for a format it
                // does not recognise and reports read errors as MPXJException.
                default: throw new NotSupportedException(Refused(fileName));
            }
        }

        private static string Refused(string fileName) =>
            "Only MS Project XML and Primavera P6 XML files are read here, not " + System.IO.Path.GetFileName(fileName) + ".";

        // Both formats put their elements in a default namespace, so elements are found by local name.
        private static IEnumerable<XElement> Kids(XElement e, string name) =>
            e == null ? Enumerable.Empty<XElement>() : e.Elements().Where(x => x.Name.LocalName == name);

        private static XElement Kid(XElement e, string name) => Kids(e, name).FirstOrDefault();

        private static string Text(XElement e, string name)
        {
            string v = Kid(e, name)?.Value;
            return string.IsNullOrEmpty(v) ? null : v;
        }

        private static double? Number(XElement e, string name)
        {
            string v = Text(e, name);
            return v == null ? (double?)null : double.Parse(v, CultureInfo.InvariantCulture);
        }

        private static DateTime? Date(XElement e, string name)
        {
            string v = Text(e, name);
            return v == null ? (DateTime?)null : DateTime.Parse(v, CultureInfo.InvariantCulture);
        }

        /// <summary>MS Project XML: durations and lags are turned into the unit of their format code.</summary>
        private static ProjectFile ReadMspdi(XElement root)
        {
            var file = new ProjectFile();
            double minutesPerDay = Number(root, "MinutesPerDay") ?? 480;
            double minutesPerWeek = Number(root, "MinutesPerWeek") ?? 5 * minutesPerDay;
            double daysPerMonth = Number(root, "DaysPerMonth") ?? 20;

            // Format codes 3..12 are minutes, hours, days, weeks and months (plain and estimated);
            // any other code keeps the value in its stored unit.
            Duration InFormat(double minutes, string format, TimeUnit stored, double minutesPerStored)
            {
                switch (format)
                {
                    case "3": case "4": return new Duration(minutes, TimeUnit.MINUTES);
                    case "5": case "6": return new Duration(minutes / 60, TimeUnit.HOURS);
                    case "7": case "8": return new Duration(minutes / minutesPerDay, TimeUnit.DAYS);
                    case "9": case "10": return new Duration(minutes / minutesPerWeek, TimeUnit.WEEKS);
                    case "11": case "12": return new Duration(minutes / (minutesPerDay * daysPerMonth), TimeUnit.MONTHS);
                    default: return new Duration(minutes / minutesPerStored, stored);
                }
            }

            foreach (XElement a in Kids(Kid(root, "ExtendedAttributes"), "ExtendedAttribute"))
            {
                string fieldName = Text(a, "FieldName") ?? "";
                DataType type = fieldName.StartsWith("Number") ? DataType.NUMERIC
                    : fieldName.StartsWith("Date") || fieldName.StartsWith("Start") || fieldName.StartsWith("Finish") ? DataType.DATE
                    : fieldName.StartsWith("Flag") ? DataType.BOOLEAN
                    : fieldName.StartsWith("Cost") ? DataType.CURRENCY
                    : fieldName.StartsWith("Duration") ? DataType.DURATION
                    : DataType.STRING;
                file.CustomFields.Add(new CustomField { FieldId = Text(a, "FieldID"), Alias = Text(a, "Alias"), Type = new FieldType(type) });
            }

            var calendars = new Dictionary<string, ProjectCalendar>();
            foreach (XElement c in Kids(Kid(root, "Calendars"), "Calendar"))
            {
                var cal = new ProjectCalendar { Name = Text(c, "Name"), MinutesPerDay = (int)minutesPerDay };
                foreach (XElement d in Kids(Kid(c, "WeekDays"), "WeekDay"))
                {
                    int day = (int)(Number(d, "DayType") ?? 0);
                    if (day >= 1 && day <= 7) { cal.Days[day - 1] = Text(d, "DayWorking") == "1" ? DayType.WORKING : DayType.NON_WORKING; }
                }
                foreach (XElement x in Kids(Kid(c, "Exceptions"), "Exception"))
                {
                    DateTime? from = Date(Kid(x, "TimePeriod"), "FromDate");
                    if (from != null) { cal.Exceptions.Add(new ProjectCalendarException { FromDate = from.Value }); }
                }
                file.Calendars.Add(cal);
                if (Text(c, "UID") != null) { calendars[Text(c, "UID")] = cal; }
            }

            var tasks = new List<Task>();
            var byUid = new Dictionary<string, Task>();
            var path = new List<KeyValuePair<int, Task>>();
            foreach (XElement t in Kids(Kid(root, "Tasks"), "Task"))
            {
                var task = new Task { File = file, UniqueID = (int)(Number(t, "UID") ?? 0), Name = Text(t, "Name"), Start = Date(t, "Start") };
                string iso = Text(t, "Duration");
                if (iso != null) { task.Duration = InFormat(XmlConvert.ToTimeSpan(iso).TotalMinutes, Text(t, "DurationFormat"), TimeUnit.HOURS, 60); }
                string calUid = Text(t, "CalendarUID");
                if (calUid != null && calendars.ContainsKey(calUid)) { task.Calendar = calendars[calUid]; }
                foreach (XElement f in Kids(t, "ExtendedAttribute"))
                {
                    if (Text(f, "FieldID") != null) { task.Fields[Text(f, "FieldID")] = Text(f, "Value"); }
                }

                // The parent is the nearest task above with a lower outline level.
                int level = (int)(Number(t, "OutlineLevel") ?? 1);
                while (path.Count > 0 && path[path.Count - 1].Key >= level) { path.RemoveAt(path.Count - 1); }
                task.Parent = path.Count > 0 ? path[path.Count - 1].Value : null;
                path.Add(new KeyValuePair<int, Task>(level, task));

                tasks.Add(task);
                byUid[Text(t, "UID") ?? ""] = task;
            }

            var relations = new List<Relation>();
            foreach (XElement t in Kids(Kid(root, "Tasks"), "Task"))
            {
                foreach (XElement l in Kids(t, "PredecessorLink"))
                {
                    string pred = Text(l, "PredecessorUID");
                    if (pred == null || !byUid.ContainsKey(pred)) { continue; }
                    RelationType type;
                    switch (Text(l, "Type"))
                    {
                        case "0": type = RelationType.FINISH_FINISH; break;
                        case "2": type = RelationType.START_FINISH; break;
                        case "3": type = RelationType.START_START; break;
                        default: type = RelationType.FINISH_START; break;
                    }
                    // LinkLag is in tenths of a minute.
                    Duration lag = InFormat((Number(l, "LinkLag") ?? 0) / 10, Text(l, "LagFormat"), TimeUnit.MINUTES, 1);
                    relations.Add(new Relation { Source = byUid[pred], Target = byUid[Text(t, "UID") ?? ""], Type = type, Lag = lag });
                }
            }

            Finish(file, tasks, relations);
            return file;
        }

        /// <summary>Primavera P6 XML: WBS nodes become summary tasks; durations and lags are in hours.</summary>
        private static ProjectFile ReadP6(XElement root)
        {
            var file = new ProjectFile();
            XElement project = Kid(root, "Project");

            var calendars = new Dictionary<string, ProjectCalendar>();
            string[] dayNames = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
            foreach (XElement c in Kids(root, "Calendar").Concat(Kids(project, "Calendar")))
            {
                var cal = new ProjectCalendar { Name = Text(c, "Name"), MinutesPerDay = (int)((Number(c, "HoursPerDay") ?? 8) * 60) };
                foreach (XElement h in Kids(Kid(c, "StandardWorkWeek"), "StandardWorkHours"))
                {
                    int day = Array.IndexOf(dayNames, Text(h, "DayOfWeek"));
                    if (day >= 0) { cal.Days[day] = Kid(Kid(h, "WorkTime"), "Start") != null ? DayType.WORKING : DayType.NON_WORKING; }
                }
                foreach (XElement x in Kids(Kid(c, "HolidayOrExceptions"), "HolidayOrException"))
                {
                    DateTime? date = Date(x, "Date");
                    if (date != null) { cal.Exceptions.Add(new ProjectCalendarException { FromDate = date.Value }); }
                }
                file.Calendars.Add(cal);
                if (Text(c, "ObjectId") != null) { calendars[Text(c, "ObjectId")] = cal; }
            }

            var tasks = new List<Task>();
            var byId = new Dictionary<string, Task>();
            var parentIds = new Dictionary<Task, string>();
            Task Add(XElement e, string parentElement)
            {
                var task = new Task { File = file, UniqueID = (int)(Number(e, "ObjectId") ?? 0), Name = Text(e, "Name") };
                tasks.Add(task);
                byId[Text(e, "ObjectId") ?? ""] = task;
                parentIds[task] = Text(e, parentElement);
                return task;
            }
            foreach (XElement w in Kids(project, "WBS")) { Add(w, "ParentObjectId"); }
            foreach (XElement a in Kids(project, "Activity"))
            {
                Task task = Add(a, "WBSObjectId");
                task.Start = Date(a, "StartDate") ?? Date(a, "PlannedStartDate");
                double? hours = Number(a, "PlannedDuration");
                if (hours != null) { task.Duration = new Duration(hours.Value, TimeUnit.HOURS); }
                string calId = Text(a, "CalendarObjectId");
                if (calId != null && calendars.ContainsKey(calId)) { task.Calendar = calendars[calId]; }
            }
            foreach (Task task in tasks)
            {
                string parent = parentIds[task];
                task.Parent = parent != null && byId.ContainsKey(parent) ? byId[parent] : null;
            }

            var relations = new List<Relation>();
            foreach (XElement r in Kids(project, "Relationship").Concat(Kids(root, "Relationship")))
            {
                string pred = Text(r, "PredecessorActivityObjectId"), succ = Text(r, "SuccessorActivityObjectId");
                if (pred == null || succ == null || !byId.ContainsKey(pred) || !byId.ContainsKey(succ)) { continue; }
                RelationType type;
                switch (Text(r, "Type"))
                {
                    case "Finish to Finish": type = RelationType.FINISH_FINISH; break;
                    case "Start to Finish": type = RelationType.START_FINISH; break;
                    case "Start to Start": type = RelationType.START_START; break;
                    default: type = RelationType.FINISH_START; break;
                }
                relations.Add(new Relation { Source = byId[pred], Target = byId[succ], Type = type, Lag = new Duration(Number(r, "Lag") ?? 0, TimeUnit.HOURS) });
            }

            Finish(file, tasks, relations);
            return file;
        }

        /// <summary>Hangs each task under its parent in file order, lists all tasks parents first, and files each link under its predecessor.</summary>
        private static void Finish(ProjectFile file, List<Task> tasks, List<Relation> relations)
        {
            foreach (Task task in tasks) { (task.Parent == null ? file.ChildTasks : task.Parent.Children).Add(task); }
            void Walk(MpxjList<Task> list) { foreach (Task t in list) { file.Tasks.Add(t); Walk(t.Children); } }
            Walk(file.ChildTasks);
            foreach (Relation r in relations) { r.Source.Successors.Add(r); }
        }
    }
}
