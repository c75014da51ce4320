// Stand-in for MPXJ's project model (net.sf.mpxj, IKVM build): the tasks, outline, durations,
// dates, links, calendars and custom fields that FileImporter.cs and
// import_msproject_primavera.xaml.cs read. Filled by net.sf.mpxj.reader.UniversalProjectReader.
using System;
using System.Collections;
using System.Collections.Generic;

namespace net.sf.mpxj
{
    /// <summary>The lists MPXJ returns; the program calls both size()/get(i) and Size()/Get(i).</summary>
    public sealed class MpxjList<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        internal void Add(T item) => items.Add(item);
        public int size() => items.Count;
        public int Size() => items.Count;
        public T get(int index) => items[index];
        public T Get(int index) => items[index];
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum RelationType { FINISH_FINISH, FINISH_START, START_FINISH, START_START }

    public enum DayType { NON_WORKING, WORKING, DEFAULT }

    public enum DataType { STRING, NUMERIC, DATE, BOOLEAN, CURRENCY, DURATION }

    public sealed class TimeUnit
    {
        internal static readonly TimeUnit MINUTES = new TimeUnit("m"), HOURS = new TimeUnit("h"),
            DAYS = new TimeUnit("d"), WEEKS = new TimeUnit("w"), MONTHS = new TimeUnit("mo");
        private readonly string name;
        private TimeUnit(string name) { this.name = name; }
        public string getName() => name;
    }

    public sealed class Duration
    {
        private readonly double duration;
        private readonly TimeUnit units;
        internal Duration(double duration, TimeUnit units) { this.duration = duration; this.units = units; }
        public double getDuration() => duration;
        public TimeUnit getUnits() => units;
    }

    public sealed class FieldType
    {
        private readonly DataType dataType;
        internal FieldType(DataType dataType) { this.dataType = dataType; }
        public DataType getDataType() => dataType;
    }

    public sealed class CustomField
    {
        internal string FieldId;
        internal string Alias;
        internal FieldType Type;
        public string getAlias() => Alias;
        public FieldType getFieldType() => Type;
    }

    public sealed class ProjectCalendarException
    {
        internal DateTime FromDate;
        public DateTime getFromDate() => FromDate;
    }

    public sealed class ProjectCalendar
    {
        internal string Name;
        internal int MinutesPerDay;
        internal readonly DayType[] Days = { DayType.DEFAULT, DayType.DEFAULT, DayType.DEFAULT, DayType.DEFAULT, DayType.DEFAULT, DayType.DEFAULT, DayType.DEFAULT };
        internal readonly MpxjList<ProjectCalendarException> Exceptions = new MpxjList<ProjectCalendarException>();
        public string getName() => Name;
        /// <summary>Sunday first.</summary>
        public DayType[] getDays() => Days;
        public MpxjList<ProjectCalendarException> getCalendarExceptions() => Exceptions;
        public int getMinutesPerDay() => MinutesPerDay;
    }

    public sealed class Relation
    {
        internal Task Source, Target;
        internal RelationType Type;
        internal Duration Lag;
        /// <summary>The predecessor.</summary>
        public Task getSourceTask() => Source;
        /// <summary>The successor.</summary>
        public Task getTargetTask() => Target;
        public RelationType getType() => Type;
        public Duration getLag() => Lag;
    }

    public sealed class Task
    {
        internal ProjectFile File;
        internal int UniqueID;
        internal string Name;
        internal DateTime? Start;
        internal Duration Duration;
        internal ProjectCalendar Calendar;
        internal Task Parent;
        internal readonly MpxjList<Task> Children = new MpxjList<Task>();
        internal readonly MpxjList<Relation> Successors = new MpxjList<Relation>();
        internal readonly Dictionary<string, string> Fields = new Dictionary<string, string>();

        public int getUniqueID() => UniqueID;
        public string getName() => Name;
        public DateTime? getStart() => Start;
        public Duration getDuration() => Duration;
        public ProjectCalendar getCalendar() => Calendar;
        public Task getParentTask() => Parent;
        public MpxjList<Task> getChildTasks() => Children;
        public MpxjList<Relation> getSuccessors() => Successors;

        /// <summary>The task's value of the custom field with that alias, or null.</summary>
        public object GetFieldByAlias(string alias)
        {
            foreach (CustomField field in File.CustomFields)
            {
                // This stub returns the stored text whatever the field's data type, unlike MPXJ,
                // whose getFieldByAlias gives the value in the field's own type, such as a number
                // or a date.
                if (field.Alias == alias && Fields.TryGetValue(field.FieldId, out string value)) { return value; }
            }
            return null;
        }
    }

    public sealed class ProjectFile
    {
        internal readonly MpxjList<Task> Tasks = new MpxjList<Task>();
        internal readonly MpxjList<Task> ChildTasks = new MpxjList<Task>();
        internal readonly MpxjList<ProjectCalendar> Calendars = new MpxjList<ProjectCalendar>();
        internal readonly MpxjList<CustomField> CustomFields = new MpxjList<CustomField>();

        /// <summary>Every task, parents before their children.</summary>
        public MpxjList<Task> getTasks() => Tasks;
        /// <summary>The top-level tasks.</summary>
        public MpxjList<Task> getChildTasks() => ChildTasks;
        public MpxjList<ProjectCalendar> getCalendars() => Calendars;
        public MpxjList<CustomField> getCustomFields() => CustomFields;
    }
}

namespace java.util
{
    /// <summary>Stand-in for java.util.GregorianCalendar: the fields YEAR (1), MONTH (2, zero-based) and DAY_OF_MONTH (5).</summary>
    public class GregorianCalendar
    {
        private DateTime time = DateTime.Now;

        public void setTime(DateTime? date) { time = date.Value; }

        public int get(int field)
        {
            switch (field)
            {
                case 1: return time.Year;
                case 2: return time.Month - 1;
                case 5: return time.Day;
                // Any other field number throws here, unlike java.util.GregorianCalendar, which
                // answers for all of its calendar fields, such as HOUR_OF_DAY (11) or DAY_OF_WEEK
                // (7).
                default: throw new NotSupportedException("Calendar field " + field + " is not kept by this stand-in.");
            }
        }
    }
}
