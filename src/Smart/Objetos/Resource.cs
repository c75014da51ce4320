/*
 * Models a plannable resource, with cost, availability, daily hours and calendar, plus a Chapter
 * subclass that groups resources. Each instance registers itself in Variables.ResourceIndex under
 * its trimmed ID. Chapters and IDs containing "%" are special cases: several numeric getters
 * return null for them and setters ignore them. UpdateConsumption spreads each final activity's
 * quantity over its working days, keeps per-day totals in DayConsumption, and writes peaks,
 * efficiencies and over-consumption flags back into Activity and ActivityResource objects.
 * SaveResource and FromXml map the backing fields to XML attributes, and Chapter.Save nests its
 * resources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Xml;
using Lanravio;
using Lanravio.Properties;

namespace Smart.Objetos
{
    public class Resource : INotifyPropertyChanged
    {
        /// <summary>
        /// Set only by UpdateConsumption; until then OnPropertyChanged does not mark the project as
        /// needing a save.
        /// </summary>
        private static Proyect project;

        /// <summary>
        /// Activities linked to this resource; SortActivities orders them by TopologicalIndex, and
        /// several setters refresh only the first one.
        /// </summary>
        public List<Activity> Activities = new List<Activity>();
        private string id;
        private string p_group_id;
        public bool IsChapter;
        private string unit;
        private string name;
        private string chapter;
        private Color color;
        private Calendario calendar;
        private double? costByConsuption;
        private double? maximunAvalability;
        private double maxConsumption;
        private double? workByDay;
        private double? workers;
        private bool isSelected;

        public string ID
        {
            get { return id; }
            set
            {
                // Trimming happens before the comparison, so " A1 " and "A1" count as the same ID.
                value = value.Trim();

                if (id == value) return;
                // The old key is dropped first so the index holds at most one entry for this
                // object's previous ID.
                if (id != null && Variables.ResourceIndex.ContainsKey(id))
                    Variables.ResourceIndex.Remove(id);
                // A chapter whose id is already set keeps its id, yet the index entry is still
                // added under the new value.
                if (id == null || !IsChapter) id = value;
                if (id != null && Variables.ResourceIndex.ContainsKey(id))
                    Variables.ResourceIndex.Remove(id);
                Variables.ResourceIndex.Add(value, this);
            }
        }
        public bool IsResopurceInSelection { get; set; }

        public string P_Group_Id
        {
            get { return p_group_id; }
            set
            {
                if (p_group_id == value) return;

                p_group_id = value;
            }
        }

        public string DisplayID
        {
            get
            {
                // Chapters are shown with the localized chapter label, e.g. a label of "Chapter"
                // and id "3" give "Chapter #3".
                if (IsChapter)
                    return Resources.Chapter + " #" + id;
                return id;
            }
            set
            {
                value = value.Trim();

                if (id == value) return;
                // Unlike the ID setter, this rejects empty values and values already in the index
                // before re-keying, then notifies the views.
                if (value == null || value == "") return;
                if (Variables.ResourceIndex.ContainsKey(value)) return;
                if (id != null && Variables.ResourceIndex.ContainsKey(id))
                    Variables.ResourceIndex.Remove(id);
                if (id == null || !IsChapter) id = value;
                if (id != null && Variables.ResourceIndex.ContainsKey(id))
                    Variables.ResourceIndex.Remove(id);
                Variables.ResourceIndex.Add(id, this);
                OnPropertyChanged("ID");
                OnPropertyChanged("CostByConsuption");
                OnPropertyChanged("UnitCost");
                OnPropertyChanged("CompleteBudget");
            }
        }

        public string Unit
        {
            get { return unit; }
            set
            {
                // Chapters have no unit, so assignments to them are ignored.
                if (IsChapter) return;
                unit = value;
                OnPropertyChanged("Unit");
            }
        }

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                OnPropertyChanged("Name");
                if (IsChapter) OnPropertyChanged("DisplayName");
            }
        }

        public string Chapter
        {
            get { return chapter; }
            set
            {
                chapter = value;
            }
        }

        public Color Color
        {
            get { return color; }
            set
            {
                if (color == value) return;
                color = value;
                // The brush is rebuilt on every colour change, so bindings to Brush follow the
                // colour.
                Brush = new SolidColorBrush(color);
                OnPropertyChanged("Color");
            }
        }

        public Brush Brush { get; set; }

        public int? ActivityCount
        {
            get
            {
                // The null count also tells OnPropertyChanged that this is a chapter.
                if (IsChapter)
                    return null;
                return Activities.Count;
            }
        }

        public double Performance { get; set; }

        public Calendario Calendar
        {
            get
            {
                // Reading the calendar also normalises a null unit to an empty string.
                if (unit == null)
                    unit = "";
                if (IsChapter || ID.Contains("%"))
                    return null;
                return calendar;
            }
            set
            {
                if (IsChapter || ID.Contains("%"))
                    return;
                if (calendar == value) return;
                calendar = value;
                // Only index 0 satisfies the condition, so only the first linked activity is asked
                // to refresh.
                for (var a = 0; a < Activities.Count; a++)
                    if (a == 0)
                        Activities[a].RaiseUpdate(false);
            }
        }

        public int Actualizaciones { get; set; }

        public double? CostByConsuption
        {
            get
            {
                if (IsChapter || ID.Contains("%"))
                    return null;
                return costByConsuption;
            }
            set
            {
                // Negative and unchanged values are ignored; a null value on a resource that has a
                // cost becomes 0, e.g. 5 → null stores 0.
                if (value < 0 || value == costByConsuption) return;

                if (IsChapter || ID.Contains("%"))
                {
                    costByConsuption = null;
                    return;
                }

                costByConsuption = value ?? 0;
                // The update counter is reset whenever the cost changes.
                Actualizaciones = 0;
                OnPropertyChanged("CostByConsuption");
            }
        }

        public double? MaximunAvalability
        {
            get
            {
                if (IsChapter || ID.Contains("%"))
                    return null;
                return maximunAvalability;
            }
            set
            {
                if (unit == null)
                    unit = "";
                // Same rules as CostByConsuption: negatives and repeats are ignored and null is
                // stored as 0.
                if (value < 0 || value == maximunAvalability)
                    return;
                if (IsChapter || ID.Contains("%"))
                    return;

                maximunAvalability = value ?? 0;
                // A change triggers recalculation through the first linked activity only.
                if (Activities.Count > 0)
                    Activities[0].UpdateConsumption();
                OnPropertyChanged("MaximunAvalability");
            }
        }

        public double MaxConsumption
        {
            get { return maxConsumption; }
            set
            {
                if (maxConsumption == value) return;
                maxConsumption = value;

                OnPropertyChanged("MaxConsumption");
            }
        }

        public double? WorkByDay
        {
            get
            {
                if (IsChapter || ID.Contains("%"))
                    return null;
                return workByDay;
            }
            set
            {
                // Accepts hours in the range (0, 24]; e.g. 8 is kept, while 0 or 25 are dropped
                // without notice.
                if (value <= 0 || value > 24 || value == workByDay
                || IsChapter || (unit != null && ID.Contains("%"))) return;

                // Only chapters listed in Variables.CapitulosJornadaTipo keep a working day; for
                // any other chapter the value is cleared, so Chapter must be set before this.
                if (Array.IndexOf(Variables.CapitulosJornadaTipo, Chapter) < 0)
                    workByDay = null;
                else
                    workByDay = value;

                if (Activities.Count > 0)
                    Activities[0].UpdateConsumption();

                // Notifies the text form that the grid binds to, not WorkByDay itself.
                OnPropertyChanged("DisplayWorkByDay");
            }
        }

        public double? Workers
        {
            get { return workers; }
            set
            {
                if (workers == value) return;
                workers = value;
            }
        }

        public string DisplayWorkByDay
        {
            get
            {
                if (IsChapter || ID.Contains("%"))
                    return null;
                // "NA" marks a resource whose chapter does not use a working day.
                if (!workByDay.HasValue)
                    return "NA";
                return workByDay.ToString();
            }
            set
            {
                // Unparseable text yields 0, which WorkByDay rejects, so the previous value stays.
                double.TryParse(value, out var result);
                WorkByDay = result;
            }
        }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected == value) return;
                isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public override bool Equals(object obj)
        {
            // Two resources are equal when they have the same runtime type and the same ID,
            // whatever their other fields.
            return obj.GetType() == GetType() && ((Resource)obj).ID == ID;
        }

        public override string ToString()
        {
            // Names longer than 20 characters are cut, e.g. a 25-character name shows its first 20
            // plus "...".
            if (Name == null) return "";
            return ID +
                   " - " + Name.Substring(0, Math.Min(Name.Length, 20)) + (Name.Length > 20 ? "..." : "");
        }

        public bool LessThan(Resource Resource)
        {
            int.TryParse(Chapter, out var chapterNumber);
            int.TryParse(Resource.Chapter, out var destinyChapterNumber);
            // A chapter that is 0 or does not parse ranks as 100, as does any ID containing "%",
            // so these sort after numbered chapters; e.g. chapter "3" is less than "%X".
            if (chapterNumber == 0) chapterNumber = 100;
            if (destinyChapterNumber == 0) destinyChapterNumber = 100;

            if (ID.Contains("%")) chapterNumber = 100;
            if (Resource.ID.Contains("%")) destinyChapterNumber = 100;

            if (chapterNumber < destinyChapterNumber) return true;
            if (chapterNumber > destinyChapterNumber) return false;

            // Within the same chapter rank, order falls back to comparing the raw ids as strings.
            return id.CompareTo(Resource.id) < 0;
        }

        #region Eventos

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string property)
        {
            if (project != null) Variables.IsNeededToSaveProject = true;
            // Chapters, which have no ActivityCount, only raise "Name"; every other notification
            // is suppressed for them.
            if (property != "Name" && !ActivityCount.HasValue) return;
            if (property != null)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        #endregion

        #region OnPropertyChanged

        /// <summary>
        ///     Raises the PropertyChanged event for the property specified
        /// </summary>
        /// <typeparam name="T">Type of the property</typeparam>
        /// <param name="selectorExpression">Expression identifying the property to update.</param>
        protected virtual void OnPropertyChanged<T>(System.Linq.Expressions.Expression<Func<T>> selectorExpression)
        {
            if (selectorExpression == null)
                throw new ArgumentNullException("selectorExpression");
            var body = selectorExpression.Body as System.Linq.Expressions.MemberExpression;
            if (body == null)
                throw new ArgumentException("The body must be a member expression");
            OnPropertyChanged(body.Member.Name);
        }

        #endregion

        #region Actividades

        public void AddActivity(Activity Activity)
        {
            // Adding an activity that is already linked is ignored, so the list holds no
            // duplicates.
            if (Activities.IndexOf(Activity) >= 0) return;
            Activities.Add(Activity);

            // Re-raises the columns whose values depend on the linked activities.
            OnPropertyChanged("ActivityCount");
            OnPropertyChanged("Name");
            OnPropertyChanged("Unit");
            OnPropertyChanged("WorkByDay");
            OnPropertyChanged("MaximunAvalability");
            OnPropertyChanged("MaxConsumption");
        }

        public void RemoveActivity(Activity Activity)
        {
            Activities.Remove(Activity);

            OnPropertyChanged("ActivityCount");
            OnPropertyChanged("Name");
            OnPropertyChanged("Unit");
            OnPropertyChanged("WorkByDay");
            OnPropertyChanged("MaximunAvalability");
            OnPropertyChanged("MaxConsumption");
        }

        #endregion

        #region Persistencia

        public void SaveResource(XmlDocument Document, XmlNode Parent)
        {
            var ResourceNode = Document.CreateElement("Resource");

            if (ID != null)
            {
                var xmlAttribute = Document.CreateAttribute("ID");
                xmlAttribute.Value = ID.ToString();
                ResourceNode.Attributes.Append(xmlAttribute);
            }

            if (Name != null)
            {
                var xmlAttribute = Document.CreateAttribute("Name");
                xmlAttribute.Value = Name.ToString();
                ResourceNode.Attributes.Append(xmlAttribute);
            }

            // Backing fields are written rather than getters, so values hidden for "%" IDs are
            // still persisted.
            if (unit != null)
            {
                var xmlAttribute = Document.CreateAttribute("unit");
                xmlAttribute.Value = unit.ToString();
                ResourceNode.Attributes.Append(xmlAttribute);
            }

            if (calendar != null)
            {
                var xmlAttribute = Document.CreateAttribute("calendar");
                xmlAttribute.Value = calendar.ToString();
                ResourceNode.Attributes.Append(xmlAttribute);
            }

            if (costByConsuption != null)
            {
                var xmlAttribute = Document.CreateAttribute("costByConsuption");
                xmlAttribute.Value = costByConsuption.ToString();
                ResourceNode.Attributes.Append(xmlAttribute);
            }

            if (maximunAvalability != null)
            {
                var xmlAttribute = Document.CreateAttribute("maximunAvalability");
                xmlAttribute.Value = maximunAvalability.ToString();
                ResourceNode.Attributes.Append(xmlAttribute);
            }

            if (workByDay != null)
            {
                var xmlAttribute = Document.CreateAttribute("workByDay");
                xmlAttribute.Value = workByDay.ToString();
                ResourceNode.Attributes.Append(xmlAttribute);
            }

            {
                var xmlAttribute = Document.CreateAttribute("color");
                xmlAttribute.Value = color.ToString();
                ResourceNode.Attributes.Append(xmlAttribute);
            }

            if (P_Group_Id != null && P_Group_Id != null)
            {
                var xmlAttribute = Document.CreateAttribute("Monomial");
                // The group id is stored under the attribute name "Monomial", which FromXml reads
                // back.
                xmlAttribute.Value = P_Group_Id;
                ResourceNode.Attributes.Append(xmlAttribute);
            }

            Parent.AppendChild(ResourceNode);
        }

        public static Resource FromXml(XmlNode Node, List<Calendario> Calendars, string Chapter)
        {
            var Resource = new Resource();
            // Chapter is set first because the WorkByDay setter checks it, and ID comes next
            // because several setters call ID.Contains.
            Resource.Chapter = Chapter;

            var xmlAttribute = Node.Attributes["ID"];
            if (xmlAttribute != null)
                Resource.ID = xmlAttribute.Value;

            xmlAttribute = Node.Attributes["Name"];
            if (xmlAttribute != null)
                Resource.Name = xmlAttribute.Value;

            xmlAttribute = Node.Attributes["unit"];
            // Written to the field directly, bypassing the chapter check in the Unit setter.
            if (xmlAttribute != null)
                Resource.unit = xmlAttribute.Value;

            xmlAttribute = Node.Attributes["calendar"];
            if (xmlAttribute != null)
            {
                var calendarName = xmlAttribute.Value;
                // A calendar name not found in the list falls back to the second calendar when
                // there are several, otherwise the first.
                var calendarIndex = Calendars.IndexOf(Calendars.FirstOrDefault(x => x.name == calendarName));

                if (calendarIndex > -1)
                    Resource.calendar = Calendars[calendarIndex];
                else
                    Resource.calendar = Calendars.Count > 1 ? Calendars[1] : Calendars[0];
            }

            xmlAttribute = Node.Attributes["costByConsuption"];
            if (xmlAttribute != null)
                Resource.costByConsuption = double.Parse(xmlAttribute.Value);

            xmlAttribute = Node.Attributes["maximunAvalability"];
            if (xmlAttribute != null)
                Resource.maximunAvalability = double.Parse(xmlAttribute.Value);

            xmlAttribute = Node.Attributes["workByDay"];
            if (xmlAttribute != null)
                Resource.WorkByDay = double.Parse(xmlAttribute.Value);

            xmlAttribute = Node.Attributes["color"];
            // Goes through the setter so that Brush is created too.
            if (xmlAttribute != null)
                Resource.Color = (Color)ColorConverter.ConvertFromString(xmlAttribute.Value);

            xmlAttribute = Node.Attributes["Monomial"];
            if (xmlAttribute != null)
                Resource.P_Group_Id = xmlAttribute.Value;

            // Resources of chapters "1" and "2" with no or zero working day get
            // Variables.JornadaRecursos.
            if (Resource.chapter == "1" || Resource.chapter == "2")
                if (Resource.WorkByDay == null || Resource.WorkByDay == 0)
                    Resource.WorkByDay = Variables.JornadaRecursos;

            // Any resource whose ID has no "%" ends up with a calendar, the first in the list by
            // default.
            if (Resource.Calendar == null && !Resource.ID.Contains("%"))
                Resource.Calendar = Calendars[0];

            if (Resource.Calendar != null && Resource.ID.Contains("%"))
                Resource.Calendar = null;

            return Resource;
        }

        #endregion

        #region Consumo

        /// <summary>
        /// Total consumption of this resource per calendar date across all activities, rebuilt on
        /// each UpdateConsumption call.
        /// </summary>
        public ConcurrentDictionary<DateTime, double> DayConsumption = new ConcurrentDictionary<DateTime, double>();
        public bool hasOverConsumption;
        private double efficiency;
        /// <summary>
        /// Set per day during UpdateConsumption as the share of that day's consumption above
        /// availability.
        /// </summary>
        public double OverConsumption;
        public double Consumption;
        public double RealConsumption;

        public bool HasOverConsumption
        {
            get
            {
                // Recomputed by UpdateConsumption; the setter raises the event only when the value
                // changes.
                return hasOverConsumption;
            }
            set
            {
                if (hasOverConsumption == value) return;
                hasOverConsumption = value;

                OnPropertyChanged("HasOverConsumption");
            }
        }

        public double Efficiency
        {
            get { return efficiency; }
            set
            {
                if (efficiency == value) return;
                efficiency = value;
                OnPropertyChanged("Efficiency");
            }
        }

        public bool UpdateConsumption()
        {
            project = MainWindow.Proyect;
            // Without an open project nothing is reset and false is returned.
            if (project == null) return false;

            DayConsumption.Clear();
            Resource Resource;
            // Chapters in CapitulosEnteros round each daily amount up; chapters in
            // CapitulosLieneales skip the learning-curve shaping.
            var RedondeoDiario = Array.IndexOf(Variables.CapitulosEnteros, Chapter) >= 0;
            var EfficiencyEnabled = Array.IndexOf(Variables.CapitulosLieneales, Chapter) < 0;
            HasOverConsumption = false;
            // Only final activities with a positive total quantity and at least one resource are
            // considered.
            var Activities = project.AllActivites.FindAll(x => x.IsFinal && x.TotalQuantity > 0 && x.Resources.Count > 0);

            foreach (var Activity in Activities)
            {
                var AlphaPlateau = 1.0;
                double Gamma = 1;
                double B = 1;

                DateTime NewDate;
                var ActivityResource = Activity.GetResource(this);
                if (ActivityResource != null)
                {
                    Resource = ActivityResource.Resource;
                    ActivityResource.RealMaxConsumption = ActivityResource.MaxConsumption = 0;
                    // Activities whose ResourcesNeeds has no entry for this ID are skipped
                    // entirely.
                    if (Activity.ResourcesNeeds.ContainsKey(Resource.ID))
                    {
                        Activity.ResourcesNeeds[Resource.ID] = 0;

                        // Each repeat is computed from either a sub-activity or, when none exists,
                        // from the activity itself; peaks are kept across repeats.
                        for (var Repeat = 0; Repeat < Activity.Repeats; Repeat++)
                        {
                            ActivityResource.ActivityConsumption = ActivityResource.ActivityRealConsumption = 
                                ActivityResource.MaxConsumption = 0;

                            double DayActivityConsumption = 0;
                            double RealDayActivityConsumption = 0;
                            var subactividad = Activity.GetSubActivity(Repeat);
                            double Cantidad;
                            int Duration;
                            int RealDuration;
                            if (subactividad == null)
                            {
                                NewDate = Activity.StartDate;
                                AlphaPlateau = Activity.GetAlphaLearinig();
                                Duration = Activity.Duration;
                                RealDuration = Activity.real_duration;
                                Cantidad = Activity.Quantity;
                                // Learning curve: Gamma = Alpha/Duration and B =
                                // -log10(Gamma)/log10(Duration), so Duration^B = 1/Gamma. E.g.
                                // Alpha 0.5 with Duration 2 gives Gamma 0.25 and B 2. For
                                // sub-activity repeats, Alpha keeps its earlier value, starting at
                                // 1.0.
                                if (AlphaPlateau < 1
                                    && !Activity.IsSubActivity)
                                {
                                    Gamma = AlphaPlateau / Duration;
                                    B = -Math.Log10(Gamma) /
                                        Math.Log10(Duration);
                                }

                                Activity.ResourcesNeeds[Resource.ID] = 0;
                            }
                            else
                            {
                                NewDate = subactividad.StartDate;
                                Duration = subactividad.Duration;
                                RealDuration = subactividad.real_duration;
                                Cantidad = subactividad.Quantity;
                                subactividad.ResourcesNeeds[Resource.ID] = 0;
                            }

                            // Counts only working days; marked days and continuous gaps do not
                            // advance it.
                            var it = 1;
                            for (var day = 0; day < RealDuration; day++, NewDate = NewDate.AddDays(1))
                            {
                                if (Activity.IsMarked(NewDate) || Activity.IsInContiniousGap(NewDate))
                                    continue;
                                // Daily share of the total, e.g. quantity 80, consumption 1 per
                                // unit and duration 5 give 16; a chapter in CapitulosJornadaTipo
                                // with 8 hours per day turns that into 2.
                                var baseConsumption = Cantidad * Activity.GetResourceConsuption(this) / Duration;
                                if (Array.IndexOf(Variables.CapitulosJornadaTipo, Chapter) >= 0)
                                    baseConsumption = baseConsumption / WorkByDay.GetValueOrDefault(1);
                                // The factors Gamma·(it^B − (it−1)^B)·Duration telescope to a sum
                                // of Duration over Duration days, so the total is kept but
                                // reshaped; in the Alpha 0.5 example, day 1 gets ×0.5 and day 2
                                // gets ×1.5.
                                if (EfficiencyEnabled && AlphaPlateau < 1 && Duration > 1)
                                    baseConsumption = baseConsumption * Gamma *
                                                      (Math.Pow(it, B) -
                                                       Math.Pow(it - 1, B)) * Duration;
                                ActivityResource.ActivityRealConsumption += baseConsumption;
                                RealConsumption = baseConsumption;
                                // The unrounded value is recorded before rounding up, e.g. 2.4
                                // becomes 3, so efficiency can later be computed as real over
                                // rounded.
                                if (RedondeoDiario)
                                    baseConsumption = Math.Ceiling(baseConsumption);
                                ActivityResource.ActivityConsumption += baseConsumption;

                                /*
                                 * Sumamos el consumo para el día de esta actividad.
                                 */
                                if (!DayConsumption.TryAdd(NewDate, baseConsumption)) DayConsumption[NewDate] += baseConsumption;

                                /**
                                 * Comprobamos si esta actividad sobrepasa la
                                 * disponibilidad máxima del mismo recurso
                                 * en otra actividad
                                 */
                                OverConsumption =
                                    Math.Min(
                                        Math.Max(
                                            (DayConsumption[NewDate] -
                                            Resource.MaximunAvalability).GetValueOrDefault(), 0), baseConsumption);

                                /**
                                 * Comprobamos si el recurso supera el máximo consumo
                                 * como para marcar el botón superior de consumo elevado
                                 */
                                if (OverConsumption > 0)
                                {
                                    HasOverConsumption = true;
                                    // Walks backwards from this activity and flags every earlier
                                    // final activity that uses the same resource on this date, as
                                    // well as this activity.
                                    for (var x = project.AllActivites.IndexOf(Activity); x >= 0; x--)
                                    {
                                        if (!project.AllActivites[x].IsFinal) continue;
                                        var ContainsResource = false;
                                        foreach (var ResourceActivity in project.AllActivites[x].Resources)
                                            if (ResourceActivity.Resource == ActivityResource.Resource)
                                                ContainsResource = true;
                                        if (project.AllActivites[x].ContainsDate(NewDate) && ContainsResource)
                                        {
                                            project.AllActivites[x].OverConsumptionByProject = true;
                                            Activity.OverConsumptionByProject = true;
                                        }
                                    }
                                }

                                DayActivityConsumption = Math.Max(DayActivityConsumption, baseConsumption);
                                ActivityResource.MaxConsumption = Math.Max(ActivityResource.MaxConsumption,
                                    baseConsumption);
                                RealDayActivityConsumption =
                                    Math.Max(RealDayActivityConsumption, RealConsumption);
                                ActivityResource.RealMaxConsumption = Math.Max(ActivityResource.RealMaxConsumption,
                                    RealConsumption);
                                it++;
                            }

                            // The activity keeps the highest daily peak over all its repeats,
                            // while a sub-activity receives only its own peak.
                            Activity.ResourcesNeeds[Resource.ID] = Math.Max(
                                Activity.ResourcesNeeds[Resource.ID], ActivityResource.MaxConsumption);

                            if (subactividad != null)
                            {
                                subactividad.ResourcesNeeds[Resource.ID] = DayActivityConsumption;
                                subactividad.RealMaxConsumption[Resource.ID] = RealDayActivityConsumption;
                                subactividad.ResourcesEfficiency[Resource.ID] = ActivityResource.ActivityConsumption == 0 ? 0 : ActivityResource.ActivityRealConsumption /
                                    ActivityResource.ActivityConsumption;
                            }

                            Math.Max(Activity.RealMaxConsumption[Resource.ID], ActivityResource.RealMaxConsumption);
                            Activity.RealMaxConsumption[Resource.ID] = Math.Max(Activity.RealMaxConsumption[Resource.ID], ActivityResource.RealMaxConsumption);
                            // Efficiency is 0 when nothing was consumed, avoiding a division by
                            // zero.
                            Activity.ResourcesEfficiency[Resource.ID] = ActivityResource.ActivityConsumption == 0 ? 0 : ActivityResource.ActivityRealConsumption /
                                ActivityResource.ActivityConsumption;
                            // The comparison with a null availability is false, so chapters and
                            // "%" resources never set this flag.
                            if (Activity.ResourcesNeeds[Resource.ID] >
                                MaximunAvalability)
                                Activity.OverConsumptionByActivity = true;
                        }
                    }
                }
            }

            return HasOverConsumption;
        }

        /// <summary>
        /// In-place insertion sort by TopologicalIndex; equal indexes keep their relative order.
        /// </summary>
        public void SortActivities()
        {
            for (var i = 0; i < Activities.Count; i++)
            {
                var temp = Activities[i];
                var j = i - 1;
                while (j >= 0 && Activities[j].TopologicalIndex > temp.TopologicalIndex)
                {
                    Activities[j + 1] = Activities[j];
                    j--;
                }

                Activities[j + 1] = temp;
            }
        }

        #endregion
    }

    /// <summary>
    /// A grouping node: its ID is set before IsChapter becomes true, so that first assignment goes
    /// through the normal resource path.
    /// </summary>
    public class Chapter : Resource
    {
        public Chapter(string ID, string Name)
        {
            this.ID = ID;
            this.Name = Name;
            Resources = new System.Collections.ObjectModel.ObservableCollection<Resource>();
            IsChapter = true;
        }

        public string Description { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<Resource> Resources { get; set; }

        public int TotalResources => Resources.Count;

        /// <summary>
        /// Uses Resource.ToString, giving "ID - Name" with the name truncated to 20 characters.
        /// </summary>
        public string DisplayName => base.ToString();

        public bool AddResource(Resource Resource)
        {
            // Contains uses the ID-based Equals, so a different object with an existing ID is
            // rejected and false is returned.
            if (Resources.Contains(Resource)) return false;
            var i = 0;
            while (i < Resources.Count && Resources[i].ID.CompareTo(Resource.ID) < 0) i++;
            Resources.Insert(i, Resource);
            return true;
        }

        public void RemoveResource(Resource Resource)
        {
            if (Resources.Contains(Resource))
                Resources.Remove(Resource);
        }

        /// <summary>
        /// Linear search by exact ID; returns null when no resource matches.
        /// </summary>
        public Resource FindResource(string ResourceId)
        {
            Resource result = null;
            for (var i = 0; i < Resources.Count; i++)
                if (Resources[i].ID == ResourceId)
                {
                    result = Resources[i];
                    break;
                }

            return result;
        }

        public void Save(XmlDocument Document, XmlNode Parent)
        {
            var Node = Document.CreateElement("Chapter");

            if (Description != null)
            {
                var xmlAttribute = Document.CreateAttribute("Description");
                xmlAttribute.Value = Description.ToString();
                Node.Attributes.Append(xmlAttribute);
            }

            if (ID != null)
            {
                var xmlAttribute = Document.CreateAttribute("ID");
                xmlAttribute.Value = ID.ToString();
                Node.Attributes.Append(xmlAttribute);
            }

            if (Name != null)
            {
                var xmlAttribute = Document.CreateAttribute("Name");
                xmlAttribute.Value = Name.ToString();
                Node.Attributes.Append(xmlAttribute);
            }

            var xmlNode1 = Document.CreateElement("Resources");
            // Each member resource is written under a single nested Resources element, in list
            // order.
            foreach (var Resource2 in Resources) Resource2.SaveResource(Document, xmlNode1);
            Node.AppendChild(xmlNode1);

            Parent.AppendChild(Node);
        }
    }
}
