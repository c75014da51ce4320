/*
 * Holds one scheduling activity: its dates, durations, calendar gaps, costs, quantities, resources
 * and links to other activities, and raises change notifications so a WPF view stays in step. An
 * activity with more than one repeat becomes a process whose SubActivities are themselves Activity
 * objects chained by finish-to-start relations. Many setters forward values to the first or last
 * sub-activity, or notify through the parent. Calendar marks feed UpdateGaps, which sets Gaps,
 * real_duration and the finish date. Quantity items drive TotalQuantity, cost and the executed
 * percentage. The Id setter keeps the shared Variables.ActivityIndex unique, and Save and FromXml
 * write and read the activity as XML attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Media3D;
using Xbim.Presentation;
using System.IO;
using System.Windows.Media.Effects;
using Xbim.Ifc4.Interfaces;
using Lanravio;
using System.Linq.Expressions;
using System.Windows.Threading;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.ProductExtension;
using Xbim.Common;
using Xbim.Ifc4.UtilityResource;
using Xbim.ModelGeometry.Scene;
using Xbim.IO;
using Xbim.Ifc4.ExternalReferenceResource;
using Xceed.Wpf.Toolkit;
using Xbim.Ifc;
using Lanravio.Properties;
using Xbim.Ifc4.MaterialResource;
using Xbim.Ifc4.PropertyResource;
using ClosedXML.Excel;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Xbim.Ifc4.MeasureResource;
using Relation = Smart.Objetos.Relation;
using Resource = Smart.Objetos.Resource;
using Activity = Smart.Objetos.Activity;
using ActivityResource = Smart.Objetos.ActivityResource;
using Area = Smart.Objetos.Area;
using Zone = Smart.Objetos.Zone;
using Phase = Smart.Objetos.Phase;
using Department = Smart.Objetos.Department;
using xbim = Xbim.Presentation;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;
using Path = System.IO.Path;

namespace Smart.Objetos
{
    /// <summary>
    /// Implements INotifyPropertyChanged through two OnPropertyChanged overloads. Most setters
    /// raise the names of the derived properties whose values depend on them, so that bound grids
    /// and charts recompute them; sub-activities usually raise on their ParentProcess instead.
    /// </summary>
    public class Activity: INotifyPropertyChanged
    {
        #region Variables

        public WpfMeshGeometry3D wpfmesh;
        /// <summary>
        /// Set from Variables.NextGlobalId() in the constructor and overwritten by FromXml when the
        /// file holds a GlobalId attribute, so a loaded activity keeps its saved number.
        /// </summary>
        public int GlobalId;

        #region Internal
        private string identificador;
        private string name;
        private string description;
        private string unit;
        private int duration;
        /// <summary>
        /// Calendar span in days, including non-working days: duration * repeats + Gaps.Count +
        /// ContinuousGap. For example, duration 4, repeats 3, 2 gaps and a continuous gap of 1 give
        /// 15, and finish_date becomes start_date plus 15 days.
        /// </summary>
        public int real_duration;
        private double? rendimiento;
        /// <summary>
        /// Holds a copy of the duration taken when Conditionedduration is switched on; switching it
        /// off writes this value back into duration.
        /// </summary>
        public int DurationConditioned;
        private bool conditionedduration = false;
        private int repeats;
        private bool continuous;
        private DateTime start_date;
        private DateTime finish_date;
        private int startingFloat;
        private int finishingFloat;
        private int internalFloat;
        public DateTime? CriticStart;
        public DateTime? CriticEnd;
        private string schedule;
        private string learning;
        private Department department;
        /// <summary>
        /// Index 0 is the default schedule set by the constructor; Save writes the chosen string
        /// unchanged into the schedule attribute.
        /// </summary>
        public static string[] ScheduleTypes = { "ASAP (As soon as posible)", "ALP (As late as posible)", "WFF (Without free float)" };
        /// <summary>
        /// These are localized resource strings, so code compares against the Resources values and
        /// not literals; Save maps them to fixed English tokens and FromXml maps those tokens back.
        /// </summary>
        public static string[] LevelIncreaseTypes = { Lanravio.Properties.Resources.Ascending, Lanravio.Properties.Resources.Descending, Lanravio.Properties.Resources.In_Level };
        /// <summary>
        /// The order matches the factors returned by GetAlphaLearinig: 1, 0.9, 0.75, 0.5, 0.25 and
        /// 0.1.
        /// </summary>
        public static string[] LearningTypes = { Lanravio.Properties.Resources.Lineal__none_, Lanravio.Properties.Resources.Soft, Lanravio.Properties.Resources.Medium, Lanravio.Properties.Resources.High, Lanravio.Properties.Resources.Very_High, Lanravio.Properties.Resources.Extreme };
        public static string[] BehaviorTypes = { Lanravio.Properties.Resources.Attach, Lanravio.Properties.Resources.Remove, Lanravio.Properties.Resources.Temporal };
        private Responsible responsible;
        private Phase phase;
        private Zone zone;
        private Area area;
        private DLevel fromlevel;
        private string levelIncreaseType;
        private string behaviorType;

        /// <summary>
        /// Locked chart coordinates, saved and loaded by Save and FromXml; on load a positive
        /// coordinate forces GraphPositionLocked to true even when the flag itself was saved as
        /// false.
        /// </summary>
        public int GraphPositionXLocked;
        public int GraphPositionYLocked;
        /// <summary>
        /// The GraphPositionLocked property is auto-implemented and does not use this field; only
        /// FromXml writes it, for sub-activities.
        /// </summary>
        private bool graphPositionLocked;

        private int graphPositionXLinear;
        private int graphPositionYLinear;

        public int GraphPositionXLockedLinear;
        public int GraphPositionYLockedLinear;
        private bool graphPositionLockedLinear;

        /// <summary>
        /// For a sub-activity outside Takt mode, ModePositionX and ModePositionY read and write the
        /// parent's fields rather than these.
        /// </summary>
        private int modePositionX;
        private int modePositionY;

        public int ModePositionXLocked;
        public int ModePositionYLocked;
        private bool modePositionLocked;

        /// <summary>
        /// Manual quantity stored by the Quantity setter and read by DisplayQuickQuantity, Save and
        /// UpdateProcessQuantities; the Quantity getter computes its result without reading this
        /// field.
        /// </summary>
        private double quantity;
        private double totalCost;
        double? tpcExpected;
        /// <summary>
        /// Executed percentage, clamped to 0..100 by the Tpcexecuted setter.
        /// </summary>
        double tpcexecuted;
        private double billingprice;
        private double totalBilling;
        private double totalBalance;
        private double actualcost;

        private Color color;

        /// <summary>
        /// All four dictionaries are keyed by Resource.ID. AddResource and RemoveResource keep them
        /// in step on this activity; sub-activities receive entries only in ResourcesNeeds,
        /// RealMaxConsumption and ResourcesEfficiency.
        /// </summary>
        public Dictionary<string, double> ResourcesConsuption;
        public Dictionary<string, double> ResourcesNeeds;
        public Dictionary<string, double> RealMaxConsumption;
        public Dictionary<string, double> ResourcesEfficiency;

        /// <summary>
        /// The list references are readonly but their contents change. AddPredeccessor keeps
        /// Predeccessors ordered by Relation.Type, and UpdateProcess moves entries between a
        /// process and its first sub-activity.
        /// </summary>
        public readonly List<Relation> Successors;
        public readonly List<Relation> Predeccessors;
        /// <summary>
        /// The Index getter returns the parent's index for sub-activities, so every sub-activity
        /// shows the row number of its process.
        /// </summary>
        private int index;
        /// <summary>
        /// A non-final (summary) activity takes its duration from its start and finish dates,
        /// returns null for quantity-related values, and ignores writes to Unit, Duration,
        /// Rendimiento and TpcExpected.
        /// </summary>
        private bool isFinal;
        private Calendario calendar;
        public int Mark;
        private bool visible;
        public bool Expanded;
        /// <summary>
        /// Length in days of the break allowed when the activity is not continuous; the break
        /// starts ContinuousGapStartingIndex days after start_date.
        /// </summary>
        private int continuousGap;
        public int ContinuousGapStartingIndex;
        /// <summary>
        /// In UpdateGaps, once the remaining working-day count equals Beta, initDate is set to the
        /// current day; the backward fill of the continuous gap starts from there. ClearGaps resets
        /// it to 0.
        /// </summary>
        public int Beta;

        /// <summary>
        /// Quantity items linked under this label are split evenly over all repeats rather than
        /// assigned to one sub-activity; GetSubActivityList offers it as the first choice.
        /// </summary>
        public const string DefaultSubActivityLabel = "All Sub-Activities";

        #endregion

        #region Process

        public List<Activity> Dependientes = new List<Activity>();
        public List<Activity> QuantityLink = new List<Activity>();

        /// <summary>
        /// List order is execution order: AddSubActivity appends and links each new sub-activity to
        /// the previous last one, and FirstSubActivity and LastSubActivity read the two ends.
        /// </summary>
        public LinkedList<Activity> SubActivities = new LinkedList<Activity>();
        /// <summary>
        /// Stored zero-based, although the ProcessActivityIndex setter receives a one-based number.
        /// </summary>
        private int processActivityIndex;
        public DateTime TempDate;
        /// <summary>
        /// forcedStart is a lower bound that the StartDate setter enforces; scheduledStart is
        /// copied into StartDate when set.
        /// </summary>
        public DateTime? forcedStart, scheduledStart;
        public bool IsProcess;
        public Activity ParentProcess;
        /// <summary>
        /// Zero-based position used by SubActivityName, which shows it plus one.
        /// </summary>
        private int subActivityNumber;
        /// <summary>
        /// Sum of the sub-activity durations, or the own Duration when not a process, as filled by
        /// UpdateProcessDuration.
        /// </summary>
        public int ProcessDuration;

        public double RealExecutedDays;

        public int TopologicalIndex;

        #endregion

        #endregion

        #region Public

        public string Id
        {
            get
            {
                return identificador;
            }
            set
            {
                // Reject unchanged, null and the reserved dummy id before trimming, so that a
                // value made only of spaces is still caught by the empty check after the trim.
                if (identificador == value || value == null || value == "LOB_dummy")
                    return;

                value = value.Trim();
                if (value == "") return;

                // Sub-activities do not register in the shared index and their identificador is
                // not changed here; their ids are built from the parent id by the
                // ProcessActivityIndex setter, so for them this setter only raises notifications.
                if (!IsSubActivity)
                {
                    int count = 0;
                    // The old key is removed first so that the index never keeps a stale entry
                    // pointing at this activity.
                    if(identificador != null && Variables.ActivityIndex.ContainsKey(identificador))
                        Variables.ActivityIndex.Remove(identificador);
                    identificador = value;
                    // Duplicate ids get an "@(n)" suffix, retried until free. If "A" is taken, the
                    // first try is "A@(1)"; if that is taken too, the text before the last "@(" is
                    // kept and the counter rises, giving "A@(2)". A typed "B@(1)" that is taken
                    // becomes "B@(1)" again on the first pass and then "B@(2)".
                    while(Variables.ActivityIndex.ContainsKey(identificador))
                    {
                        if (identificador.Contains("@(") && identificador.EndsWith(")"))
                            identificador = identificador.Substring(0, identificador.LastIndexOf("@(")) + "@(" + (++count).ToString() + ")";
                        else
                            identificador = identificador + "@(" + (++count).ToString() + ")";
                    }
                    Variables.ActivityIndex.Add(identificador, this);
                    // Renumbers the sub-activities so that their ids pick up the new parent id.
                    UpdateProcessIndex();
                }
                // Raised for both the field name and the property name, because the expression
                // overload sends only the member name.
                OnPropertyChanged(() => identificador);
                OnPropertyChanged(() => Id);
            }
        }

        public bool IsDataBaseSelected { get; set; }

        public string TempId { get; set; }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
                this.OnPropertyChanged(() => Name);
            }
        }

        public string ParentName
        {
            get
            {
                // Requires ParentProcess to be set whenever IsSubActivity is true.
                return IsSubActivity?ParentProcess.Name:Name;
            }
        }

        public string Description
        {
            get
            {
                // The placeholder is returned only by the getter; Save writes the raw field, so
                // the placeholder is not stored.
                if(description == null || description == "")
                    return "No description.";
                return description;
            }
            set
            {
                this.description = value;
                this.OnPropertyChanged(() => Description);
            }
        }

        public string ParentDescription
        {
            get
            {
                return IsSubActivity ? ParentProcess.Description : Description;
            }
        }

        public string Unit
        {
            get
            {
                return unit;
            }
            set
            {
                //if are the same thats all
                if (unit == value) return;

                //If is not final the activity his unit must bee enpty
                if (!isFinal) return;

                string oldVAlue = unit;

                unit = value;
                // The TotalQuantity notification below is raised when the unit changes to or from
                // one of the duration-based units (@D or @d), because TotalQuantity is then
                // computed from durations instead of quantity items.
                this.OnPropertyChanged(() => Unit);
                if (value == "@D" || value == "@d" && (oldVAlue != "@D" || oldVAlue != "@d") || (oldVAlue == "@D" || oldVAlue == "@d" && (value != "@D" || value != "@d")))
                {
                    OnPropertyChanged(() => TotalQuantity);
                }
            }
        }

        public string Link { get; set; }

        public string Status4D { get; set; }

        public int Duration
        {
            get
            {
                return this.duration;
            }
            set
            {
                // GetMinimunDuration is at least 1, so zero and negative values are always
                // rejected here; larger values can also be rejected when a relation needs more
                // working days from this activity.
                if (duration == value || !IsFinal || value < GetMinimunDuration())
                    return;

                duration = value > 0 ? value : 1;
                // Durations are capped at 3000 days.
                if (duration > 3000)
                    duration = 3000;

                real_duration = duration * repeats + Gaps.Count + ContinuousGap;
                
                finish_date = start_date.AddDays(real_duration);

                // A process pushes the new duration to every sub-activity and shifts their dates.
                if (IsProcess)
                {
                    UpdateProcessDurations();
                }
                
                // The lambda supplies only a member name, so raising it on ParentProcess announces
                // the parent's FinishDate and Duration, which is what the bound rows display.
                if (IsSubActivity)
                {
                    ParentProcess.OnPropertyChanged(() => FinishDate);
                    ParentProcess.OnPropertyChanged(() => Duration);
                }
                else
                {
                    OnPropertyChanged(() => FinishDate);
                    OnPropertyChanged(() => Duration);
                }

                // With a duration-based unit the quantity and cost follow the duration, so those
                // values are refreshed too.
                if (Unit == "@d" || Unit == "@D")
                {
                    OnPropertyChanged(() => Quantity);
                    OnPropertyChanged(() => TotalQuantity);
                    OnPropertyChanged("QttyPending");
                    OnPropertyChanged(() => TotalCost);
                }
            }

        }

        public double? Rendimiento
        {
            get
            {
                return this.rendimiento;
            }
            set
            {
                // Ignored on summary activities; a change raises UnitCost, which is the value
                // bound in the view.
                if (this.rendimiento == value || !IsFinal)
                    return;

                rendimiento = value;

                OnPropertyChanged(() => UnitCost);
            }
        }
        public bool Conditionedduration
        {
            get
            {
                return this.conditionedduration;
            }
            set
            {

                if (conditionedduration == value) return;
                conditionedduration = value;

                // Switching on saves the current duration; switching off writes it back straight
                // into the field, so the Duration setter's checks and date recomputation are not
                // run here.
                if (conditionedduration)
                {
                    DurationConditioned = duration;
                }
                else
                {
                    duration = DurationConditioned;
                }

                OnPropertyChanged(() => FinishDate);
                OnPropertyChanged(() => Duration);
            }
        }

        public int Repeats
        {
            get
            {
                return this.repeats;
            }
            set
            {
                // A summary activity cannot repeat: any write resets repeats to 1 and drops its
                // sub-activities, whatever the value.
                if (!isFinal && repeats > 1)
                {
                    repeats = 1;
                    SubActivities.Clear();
                }
                else if (isFinal && repeats != value)
                {
                    repeats = value > 0 ? value : 1;
                    // UpdateProcess creates or removes sub-activities to match the new count and
                    // moves relations between the process and its first sub-activity.
                    UpdateProcess();

                    // Gaps are left out here; UpdateGaps recomputes them later. For example,
                    // duration 3 and repeats 4 give a real_duration of 12.
                    real_duration = duration * repeats;

                    finish_date = start_date.AddDays(real_duration);

                    OnPropertyChanged(() => Repeats);
                    OnPropertyChanged(() => Duration);
                    OnPropertyChanged("TotalQuantity");
                    OnPropertyChanged("TotalCost");
                }
            }
        }

        public bool Continuous
        {
            get
            {
                return this.continuous;
            }
            set
            {
                if (continuous == value) return;

                continuous = value;

                // A continuous activity has no break, so the gap is cleared.
                if (continuous)
                    ContinuousGap = 0;

                OnPropertyChanged(() => Continuous);
                OnPropertyChanged(() => FinishDate);

                // When the shared LoopByContinuity flag is on, enabling continuity is undone at
                // once after a warning, and the flag is cleared so that the next try is allowed.
                if (continuous && Variables.LoopByContinuity)
                {
                    System.Windows.MessageBox.Show("It seems like Lanravio can´t solve an infinite loop." +
                        "\nLanravio will remove the [continuity condition].", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    continuous = false;
                    Variables.LoopByContinuity = false;
                    OnPropertyChanged(() => Continuous);
                    OnPropertyChanged(() => FinishDate);
                }

                OnPropertyChanged(() => Quantity);
                OnPropertyChanged(() => TotalCost);
            }
        }

        public DateTime StartDate
        {
            get
            {
                return start_date;
            }
            set
            {
                // Start dates earlier than ForcedStart are raised to ForcedStart.
                if (ForcedStart != null && value < ForcedStart)
                    value = ForcedStart.Value;

                start_date = value;
                // For a summary activity the dates define the duration: a 10-day span sets both
                // duration and real_duration to 10.
                if (!isFinal)
                    real_duration = duration = (int)finish_date.Subtract(start_date).TotalDays;
                else
                {
                    if (IsProcess)
                    {
                        // The first sub-activity's field is written directly, without its setter
                        // or notifications; the finish keeps the current real_duration.
                        FirstSubActivity.start_date = start_date;
                        finish_date = start_date.AddDays(real_duration);
                    }
                    else
                    {
                        finish_date = start_date.AddDays(real_duration);
                    }
                }

                OnPropertyChanged(() => FinishDate);
                OnPropertyChanged(() => StartDate);
            }
        }

        public DateTime DispFinishDate
        {
            get
            {
                // finish_date is exclusive (the day after the last day); the displayed value is
                // the last day itself. For example, a start on day 0 with real_duration 5 has
                // finish_date on day 5 and displays day 4.
                return finish_date.AddDays(-1);
            }
        }

        public DateTime FinishDate
        {
            get
            {
                return finish_date;
            }
            set
            {
                finish_date = value;
                if (!isFinal)
                    real_duration = duration = (int)finish_date.Subtract(start_date).TotalDays;

                // Both branches set real_duration to the span; for a non-process activity
                // start_date is then derived again as finish minus that span.
                if (IsProcess)
                {
                    real_duration = (int)finish_date.Subtract(start_date).TotalDays;
                }
                else
                {
                    real_duration = (int)finish_date.Subtract(start_date).TotalDays;
                    start_date = finish_date.AddDays(-1 * real_duration);
                }

                OnPropertyChanged(() => FinishDate);
                OnPropertyChanged(() => StartDate);
            }
        }

        public int TimeLapse
        {
            get
            {
                // Calendar days between start and exclusive finish; the setter does nothing.
                return (int)finish_date.Subtract(start_date).TotalDays;
            }
            set
            {
            }
        }

        public DateTime LateStartDate { get; set; }

        public DateTime LateFinishDate { get; set; }

        public DateTime? DispLateStartDate
        {
            get
            {
                // Summary activities have no late dates; a process reports its first
                // sub-activity's late start.
                if (!IsFinal)
                    return null;

                if(IsProcess)
                {
                    return FirstSubActivity.LateStartDate;
                }
                else
                {
                    return LateStartDate;
                }
            }
        }

        public DateTime? DispLateFinishDate
        {
            get
            {
                // DateTime.MinValue marks a late finish that is not computed yet and shows as
                // empty; otherwise one day is subtracted to display an inclusive date.
                if (IsProcess && LastSubActivity.LateFinishDate == DateTime.MinValue)
                    return null;

                if (IsProcess)
                {
                    return LastSubActivity.LateFinishDate.AddDays(-1);
                }
                else
                {
                    if (!IsFinal || LateFinishDate == DateTime.MinValue)
                        return null;
                    return LateFinishDate.AddDays(-1);
                }
            }
        }

        public int? StartingFloat
        {
            get
            {
                // A process reports the starting float of its first sub-activity and the finishing
                // float of its last.
                if (!IsFinal)
                    return null;
                if(!IsProcess)
                    return startingFloat;
                else
                {
                    return SubActivities.First.Value.startingFloat;
                }
            }
            set
            {
                startingFloat = value.GetValueOrDefault();
            }
        }

        public int? FinishingFloat
        {
            get
            {
                if (!IsFinal)
                    return null;
                if (!IsProcess)
                    return finishingFloat;
                else
                    return SubActivities.Last.Value.finishingFloat;
            }
            set
            {
                finishingFloat = value.GetValueOrDefault();
            }
        }

        public int? InternalFloat
        {
            get
            {
                if (!IsFinal)
                    return null;
                if (!IsProcess)
                    return internalFloat;
                else
                {
                    // For a process, the internal float is the smallest finishing float among the
                    // middle sub-activities, excluding the first and last. With floats 5, 3, 1 and
                    // 4, the result is 1; with only two sub-activities no value is found and the
                    // int.MaxValue marker becomes 0.
                    if (SubActivities.Count == 1) return 0;
                    internalFloat = int.MaxValue;
                    LinkedListNode<Activity> it = SubActivities.First.Next;
                    while (it != null && it != SubActivities.Last)
                    {
                        internalFloat = Math.Min(internalFloat, it.Value.finishingFloat);
                        it = it.Next;
                    }
                    return internalFloat == int.MaxValue ? 0 : internalFloat;
                }
            }
            set
            {
                internalFloat = value.GetValueOrDefault();
            }
        }

        public string Schedule
        {
            get
            {
                return this.schedule;
            }
            set
            {
                this.schedule = value;
                // Raises the notification under the field name schedule.
                this.OnPropertyChanged(() => schedule);
            }
        }

        public string Learning
        {
            get
            {
                return this.learning;
            }
            set
            {
                if (learning == value) return;

                this.learning = value;
                // Learning changes the learning-curve factor, which changes the finish date and
                // ProposedDuration.
                this.OnPropertyChanged(() => FinishDate);
                this.OnPropertyChanged(() => Learning);

                OnPropertyChanged("ProposedDuration");
            }
        }

        public Department Department
        {
            get
            {
                return department;
            }
            set
            {
                department = value;
                this.OnPropertyChanged(() => this.Department);
            }
        }

        public Responsible Responsible
        {
            get
            {
                return responsible;
            }
            set
            {
                responsible = value;
                this.OnPropertyChanged(() => this.Responsible);
            }
        }

        public Phase Phase
        {
            get
            {
                return phase;
            }
            set
            {
                phase = value;
                this.OnPropertyChanged(() => this.Phase);
            }
        }

        public Zone Zone
        {
            get
            {
                return zone;
            }
            set
            {
                zone = value;
                this.OnPropertyChanged(() => zone);
            }
        }

        public Area Area
        {
            get
            {
                return area;
            }
            set
            {
                area = value;
                this.OnPropertyChanged(() => area);
            }
        }

        public DLevel Fromlevel
        {
            get { return fromlevel; }
            set
            {
                if (this.fromlevel == value)
                    return;
                fromlevel = value;

                // A process regenerates the levels of all its sub-activities from the new starting
                // level.
                if (IsProcess)
                {
                    UpdateProcessLevels();
                }

                if (IsSubActivity)
                {
                    ParentProcess.OnPropertyChanged("Fromlevel");
                }
                else
                {
                    OnPropertyChanged("Fromlevel");
                }
            }
        }

        public string LevelIncreaseType
        {
            get
            {
                return levelIncreaseType;
            }
            set
            {
                // In_Level needs a starting level; without one the value is refused, but a
                // notification is still raised so the bound control shows the kept value again.
                if (Fromlevel == null && value == Lanravio.Properties.Resources.In_Level)
                {
                    OnPropertyChanged("LevelIncreaseType");
                    return;
                }
                levelIncreaseType = value;

                if (IsProcess)
                {
                    UpdateProcessLevels();
                }
                OnPropertyChanged("LevelIncreaseType");
            }
        }

        public string BehaviorType
        {
            get
            {
                return behaviorType;
            }
            set
            {
                // Ignored during 4D playback, so the behaviour cannot change while the model is
                // being animated.
                if (Variables.IFC_Play4D)
                    return;

                behaviorType = value;

                OnPropertyChanged("Quantity");
            }
        }

        public int GraphPositionX
        {
            get;
            set;
        }

        public int GraphPositionY
        {
            get;
            set;
        }

        public bool GraphPositionLocked//Locked
        {
            get;
            set;
        }

        public int GraphPositionXLinear
        {
            get;
            set;
        }

        public int GraphPositionYLinear
        {
            get;
            set;
        }

        public bool GraphPositionLockedLinear//Locked
        {
            get;
            set;
        }

        public int ModePositionX
        {
            get
            {
                // In Takt mode each sub-activity keeps its own chart position; in the other modes
                // all sub-activities share the parent's position.
                if (IsSubActivity)
                {
                    if (Variables.GraphMode == Variables.GraphModes.Takt)
                    {
                        return this.modePositionX;
                    }
                    else
                    {
                        return ParentProcess.modePositionX;
                    }
                }
                return this.modePositionX;
            }
            set
            {
                if (IsSubActivity)
                {
                    if (Variables.GraphMode == Variables.GraphModes.Takt)
                    {
                        this.modePositionX = value;
                    }
                    else
                    {
                        ParentProcess.modePositionX = value;
                    }
                    return;
                }
                this.modePositionX = value;
            }
        }

        public int ModePositionY
        {
            get
            {
                if (IsSubActivity)
                {
                    if (Variables.GraphMode == Variables.GraphModes.Takt)
                    {
                        return this.modePositionY;
                    }
                    else
                    {
                        return ParentProcess.modePositionY;
                    }
                }
                return this.modePositionY;
            }
            set
            {
                if (IsSubActivity)
                {
                    if (Variables.GraphMode == Variables.GraphModes.Takt)
                    {
                        this.modePositionY = value;
                    }
                    else
                    {
                        ParentProcess.modePositionY = value;
                    }
                    return;
                }
                this.modePositionY = value;
            }
        }

        public bool ModePositionLocked//Locked
        {
            get
            {
                return modePositionLocked;
            }
            set
            {
                // A sub-activity outside Takt mode sets the parent's GraphPositionLocked instead
                // of any mode lock.
                if (IsSubActivity && Variables.GraphMode != Variables.GraphModes.Takt)
                {
                    ParentProcess.GraphPositionLocked = value;
                    return;
                }
                else if (IsProcess)
                {
                    // Locking a process stores its current position as the locked coordinates for
                    // itself and every sub-activity; unlocking sets them to 0.
                    modePositionLocked = value;
                    ModePositionXLocked = modePositionLocked ? modePositionX : 0;
                    ModePositionYLocked = modePositionLocked ? modePositionY : 0;

                    foreach (var s in SubActivities)
                    {
                        s.modePositionLocked = value;
                        s.ModePositionXLocked = modePositionLocked ? modePositionX : 0;
                        s.ModePositionYLocked = modePositionLocked ? modePositionY : 0;
                    }
                }
                else
                {
                    modePositionLocked = value;
                    ModePositionXLocked = modePositionLocked ? modePositionX : 0;
                    ModePositionYLocked = modePositionLocked ? modePositionY : 0;
                }
            }
        }

        public double Quantity
        {
            get
            {
                // A sub-activity returns its share of the parent's quantity items; other
                // activities return TotalQuantity, or 0 when that is null (summary activities).
                if (IsSubActivity)
                    return SubActQuantitybyIFC(GetSubActIndex(this));
                else
                    return TotalQuantity == null ? 0 : TotalQuantity.Value;
            }
            set
            {
                if (quantity == value) return;
                // The manual value is stored in quantity, and QuantityChanged(true) refreshes
                // executed days, ProposedDuration and the quantity and cost notifications.
                quantity = value;
                QuantityChanged(true);
            }
        }

        public double DisplayQuickQuantity
        {
            get
            {
                return quantity;
            }
            set
            {
                Quantity = value;
            }
        }

        public double? TotalQuantity
        {
            get
            {
                // With unit @D the quantity is the calendar span real_duration, gaps included.
                // With @d it is the working duration: for sub-activities lasting 2, 2 and 3 days
                // the result is 7. Any other unit uses the signed sum of the quantity items.
                // Summary activities return null.
                if (IsFinal)
                {
                    //Duration 
                    if (unit == "@D")
                    {
                        return real_duration;
                    }
                    //Duration without gaps
                    if (unit == "@d")
                    {
                        int totaldur = 0;
                        if (repeats > 1)
                            foreach (Activity sbact in SubActivities)
                                totaldur += sbact.Duration;
                        else
                            totaldur = Duration;
                        return totaldur;
                    }
                    return QuantitybyIFC;
                }
                else
                {
                    return null;
                }
            }
            set
            {
            }
        }

        public double UnitCost
        {
            get
            {
                // Resources whose ID contains "%" are percentage resources; they are set aside and
                // priced after the others, on a base computed from them.
                double unitCost = 0;
                List<int> aproximar = new List<int>();
                double[] sumas = new double[11];
                for (int i = 0; i < Resources.Count; i++)
                {
                    if (Resources[i].Resource.ID.Contains("%"))
                    {
                        aproximar.Add(i);
                        continue;
                    }
                    unitCost += Resources[i].UnitCost;
                    int chapter = 0;
                    // sumas[chapter] collects unit cost per chapter, so each chapter must parse to
                    // 0..10 to fit the 11 slots; a chapter that does not parse counts as 0.
                    int.TryParse(Resources[i].Resource.Chapter, out chapter);
                    sumas[chapter] += Resources[i].UnitCost;

                    Resources[i].OnPropertyChanged("DisplayCostByConsuption");
                    Resources[i].OnPropertyChanged("UnitCost");
                }
                // Slot 0 is then overwritten with the total of all non-percentage resources.
                sumas[0] = unitCost;

                if (aproximar.Count > 0)
                {
                    double sub = unitCost;
                    for (int j = 0; j < aproximar.Count; j++)
                    {
                        int chapter = int.Parse(Resources[aproximar[j]].Resource.Chapter);
                        // The ID text before "%" selects the base. An empty prefix uses either the
                        // grand total or the resource's own chapter sum, depending on
                        // Variables.ComputePercentByTotal; a non-empty prefix sums consumption
                        // times cost of the non-percentage resources whose IDs start with it.
                        string criteria = Resources[aproximar[j]].Resource.ID.Substring(0, Resources[aproximar[j]].Resource.ID.IndexOf("%"));

                        if (criteria == "")
                        {
                            // For example, with resource A (chapter 1, unit cost 10), B (chapter
                            // 2, unit cost 5) and a "%" resource in chapter 1, the base is 15 when
                            // computing by total and 10 otherwise.
                            Resources[aproximar[j]].DisplayCostByConsuption = Variables.ComputePercentByTotal ? sub : sumas[chapter];
                        }
                        else
                        {
                            sub = 0;
                            foreach (ActivityResource tmp in Resources.Where(x => (x.Resource.ID.StartsWith(criteria) && !x.Resource.ID.Contains("%"))))
                            {
                                sub += tmp.Consuption * tmp.DisplayCostByConsuption;
                            }
                            Resources[aproximar[j]].DisplayCostByConsuption = sub;
                        }

                        Resources[aproximar[j]].OnPropertyChanged("UnitCost");
                        Resources[aproximar[j]].OnPropertyChanged("DisplayCostByConsuption");
                        // The percentage resource's UnitCost, computed by ActivityResource from
                        // the base just written, is added to the total.
                        unitCost += Resources[aproximar[j]].UnitCost;
                    }
                }
                return unitCost;

            }
        }

        public double TotalCost
        {
            get
            {
                // Only the pending part is costed: with 40% executed, quantity 100 and unit cost
                // 2, the result is 0.6 * 100 * 2 = 120. Summary activities return the stored value
                // set through the setter.
                if (IsFinal)
                    return (1 - (Tpcexecuted / 100)) * TotalQuantity.Value * this.UnitCost;
                return totalCost;
            }
            set
            {
                if (!IsFinal)
                    totalCost = value;
            }
        }

        public double? TpcExpected {            
            get {
                if (!isFinal)
                {
                    return null;
                }
                return this.tpcExpected;
            }
            set
            {
                if (this.tpcExpected == value || !isFinal)
                    return;

                this.tpcExpected = value;

                OnPropertyChanged("TpcExpected");
            }
        }

        public double Tpcexecuted
        {
            get
            {
                return this.tpcexecuted;
            }
            set
            {
                // Clamped to the 0..100 range: 120 becomes 100 and -5 becomes 0.
                this.tpcexecuted = value > 0 ? (value < 100 ? value : 100) : 0;

                // Sub-activities only store the value; Redistribute_TpcExecuted writes
                // sub-activity percentages through this setter, and this return stops it from
                // running again for each of them.
                if (IsSubActivity)
                    return;

                // Redistribution runs before the notifications, so the listeners read the updated
                // sub-activity and quantity percentages.
                Redistribute_TpcExecuted();
                OnPropertyChanged("Tpcexecuted");

                OnPropertyChanged("QttyPending");

                ComputeExcutedDays();

                OnPropertyChanged("Color");
                OnPropertyChanged("TotalCost");
                OnPropertyChanged("CompleteBudget");
                if (Variables.IFC_ShowActual)
                    OnPropertyChanged("Bim");
            }
        }

        public void Redistribute_TpcExecuted()
        {
            // Two directions: normally the activity percentage is pushed down to its quantity
            // items and sub-activities; when Variables.TpcFromIFC is on, the item percentages are
            // rolled up into each sub-activity.
            if (!Variables.TpcFromIFC)
            {
                if (this.IsSubActivity)
                {
                    return;
                }
                
                if (SubActivities.Count == 0)
                {
                    // Without sub-activities every quantity item gets the activity's percentage.
                    foreach (PropertyItemAssignment entity in Quantities)
                    {
                        entity.TpcExecuted = tpcexecuted;
                    }
                }
                else
                {

                    // Executed quantity is filled in sub-activity order. When there is no total
                    // quantity, each sub-activity counts as 1 unit.
                    double q_total = TotalQuantity > 0 ? TotalQuantity.Value : SubActivities.Count;
                    double q_accumulation = q_total * this.Tpcexecuted / 100.0f;

                    double wait = 0;

                    foreach (PropertyItemAssignment entity in Quantities)
                    {
                        // Everything is reset to 0 first so that sub-activities beyond the
                        // executed amount end at 0.
                        entity.TpcExecuted = 0;
                    }

                    foreach (Activity sbact in SubActivities)
                    {
                        sbact.Tpcexecuted = 0;
                    }

                    // Items linked to the shared label span all repeats and take the whole
                    // activity percentage.
                    foreach (PropertyItemAssignment entity in Quantities.Where(x => x.LinkedSubActivityName == DefaultSubActivityLabel))
                    {
                        entity.TpcExecuted = this.Tpcexecuted;
                    }

                    foreach (var sba in this.SubActivities)
                    {
                        double quantity = TotalQuantity > 0 ? sba.Quantity : 1;

                        // Example: sub-activity quantities 10, 10 and 10 with 50% executed give
                        // q_accumulation 15. The first fits (0 + 10 <= 15) and becomes 100%; the
                        // second becomes 100 * (15 - 10) / 10 = 50% and the loop stops, leaving
                        // the third at 0.
                        if (wait + quantity <= q_accumulation)
                        {
                            foreach (PropertyItemAssignment item in Quantities.Where(x => x.LinkedSubActivity == sba))
                            {
                                item.TpcExecuted = 100;
                            }
                            // A sub-activity is marked as complete only while the process itself
                            // has a positive percentage.
                            if(sba.ParentProcess.Tpcexecuted > 0)
                                sba.Tpcexecuted = 100;
                        }
                        else
                        {
                            sba.Tpcexecuted = 100 * (q_accumulation - wait) / quantity;
                            foreach (PropertyItemAssignment item in Quantities.Where(x => x.LinkedSubActivity == sba))
                            {
                                item.TpcExecuted = sba.Tpcexecuted;
                            }
                            break;
                        }
                        wait += quantity;

                        if (wait > q_accumulation)
                            break;

                    }
                }
            }
            else
            {
                // One slot per repeat, indexed in the same order as SubActivities; for a process,
                // UpdateProcess keeps SubActivities.Count equal to Repeats.
                double[] q_repetition = new double[this.Repeats];
                for (int cont = 0; cont < SubActivities.Count; cont++)
                {


                    // Items linked to a sub-activity add their own executed quantity, value *
                    // percentage / 100, to its slot.
                    foreach (PropertyItemAssignment item in Quantities.Where(x => x.LinkedSubActivity == GetSubActivity(cont)))
                    {
                        q_repetition[cont] += item.DoubleValue * item.TpcExecuted / 100.0f;
                    }
                }

                foreach (PropertyItemAssignment itemx in Quantities.Where(x => x.LinkedSubActivity == null))
                {
                    // Unlinked items are spread evenly, qk per repeat, until their executed amount
                    // is used up. Value 30 over 3 repeats at 50% gives 15 executed: the first
                    // repeat gets 10, the second 5, and the loop stops.
                    double qk = itemx.DoubleValue / Repeats;

                    double accRepetition = 0;
                    for (int i = 0; i < SubActivities.Count; i++)
                    {
                        if (accRepetition + qk < itemx.DoubleValue * itemx.TpcExecuted / 100.0f)
                        {
                            q_repetition[i] += qk;
                        }
                        else
                        {
                            q_repetition[i] += itemx.DoubleValue * itemx.TpcExecuted / 100.0f - accRepetition;

                            break;
                        }
                        accRepetition += qk;


                    }
                }

                for (int cont = 0; cont < SubActivities.Count; cont++)
                {
                    Activity sbaaux = GetSubActivity(cont);
                    if (sbaaux == null)
                        continue;
                    // A sub-activity's percentage is its executed quantity over its quantity. With
                    // quantity 0, it uses the mean of its linked items' percentages, and stays 0
                    // when no item is linked.
                    if (sbaaux.Quantity > 0)
                        sbaaux.Tpcexecuted = 100 * q_repetition[cont] / GetSubActivity(cont).Quantity;
                    else
                    {
                        var list = Quantities.Where(x => x.LinkedSubActivity != null && x.LinkedSubActivity == sbaaux);
                        int size = list.Count();
                        double mean = 0;
                        foreach (var tmp in list)
                            mean += tmp.TpcExecuted / size;
                        sbaaux.Tpcexecuted = mean;
                    }
                }
            }
        }

        public double QttyExec
        {
            get
            {
                return (Tpcexecuted * Quantity) / 100;
            }
            set
            {
            }
        }

        public double? QttyPending
        {
            get
            {
                // Executed quantity is rounded to 4 decimals and the pending amount is never
                // negative. For example, quantity 10 at 33.33333% gives 3.3333 executed and 6.6667
                // pending.
                QttyExec = Math.Round((Tpcexecuted * Quantity) / 100, 4);
                if (IsFinal)
                    return Quantity - QttyExec >= 0 ? Quantity - QttyExec : 0;
                else
                    return null;
            }
            set
            {
            }
        }

        public double? RecQttyPte
        {
            get;
            set;
        }

        public double Billingprice
        {
            get
            {
                return this.billingprice;
            }
            set
            {
                this.billingprice = value;

                OnPropertyChanged("Billingprice");
                OnPropertyChanged("TotalBilling");
                OnPropertyChanged("TotalBalance");
            }
        }

        public double TotalBilling
        {
            get
            {
                // Same pending-fraction rule as TotalCost, using the billing price instead of the
                // unit cost.
                if (IsFinal)
                    return (1 - (Tpcexecuted / 100)) * TotalQuantity.Value * this.billingprice;
                return totalBilling;
            }
            set
            {
                if (!IsFinal)
                    totalBilling = value;
            }
        }

        public double TotalBalance
        {
            get
            {
                // For final activities the balance is billing minus cost, both taken on the
                // pending part only.
                if (IsFinal)
                    return this.TotalBilling - this.TotalCost;
                return totalBalance;
            }
            set
            {
                if (!IsFinal)
                    totalBalance = value;
            }
        }

        public double Actualcost
        {
            get
            {
                return this.actualcost;
            }
            set
            {
                // Negative actual costs are stored as 0.
                this.actualcost = value >= 0 ? value : 0;
                OnPropertyChanged("Actualcost");
            }
        }

        public double Planedvalue
        {
            get { return 0; }
        }

        public double Earnedvalue
        {
            get { return 0; }
        }

        public double Costvariation
        {
            // With Planedvalue and Earnedvalue both returning 0, Costvariation equals minus
            // Actualcost and Schedulevariation is 0.
            get { return this.Earnedvalue - this.Actualcost; }
        }

        public double Schedulevariation
        {
            get { return this.Earnedvalue - this.Planedvalue; }
        }

        public double ProposedDuration
        {
            get
            {
                // NaN marks "not computed", returned when there is no quantity or over-consumption
                // checks are turned off.
                if (Quantity == 0 || !Variables.ComputeOverConsumption)
                    return double.NaN;

                double duration = 0;
                double learning = GetAlphaLearinig();

                if (IsSubActivity)
                {
                    for (int i = 0; i < ParenResources.Count; i++)
                    {
                        if (ParenResources[i].Resource.MaximunAvalability > 0 && !ParenResources[i].Resource.ID.Contains("%"))
                        {
                            // For a sub-activity, the largest ratio of real peak consumption to
                            // maximum availability among the parent's non-percentage resources
                            // scales the current duration. A ratio of 1.5 on a 4-day sub-activity
                            // gives 6. Each parent resource ID must have an entry in this
                            // sub-activity's RealMaxConsumption.
                            duration = Math.Max(duration, RealMaxConsumption[ParenResources[i].Resource.ID] / ParenResources[i].Resource.MaximunAvalability.Value);
                        }
                    }
                    return Math.Ceiling(duration * this.Duration);
                }
                else
                {
                    double alpha, threshold;
                    double unitCost, total;
                    
                    for (int i = 0; i < Resources.Count; i++)
                    {
                        if (!Resources[i].Resource.ID.Contains("%"))
                        {
                            // A resource with no maximum availability is given 1, and this changes
                            // the shared Resource object itself.
                            if (Resources[i].Resource.MaximunAvalability == null)
                                Resources[i].Resource.MaximunAvalability = 1;

                            double _unitProposedDuration = Math.Ceiling(Resources[i].RealMaxConsumption / Resources[i].Resource.MaximunAvalability.Value * this.Duration);

                            // A one-day activity with a learning curve starts from twice the
                            // computed length.
                            if (Duration == 1 && learning < 1)
                                _unitProposedDuration *= 2;

                            // The curve below applies only to resources whose chapter is not
                            // listed in Variables.CapitulosLieneales.
                            bool lineal = Array.IndexOf(Variables.CapitulosLieneales, Resources[i].Resource.Chapter) < 0;

                            if (_unitProposedDuration > duration && lineal)
                            {
                                // alpha = 1 - log(learning) / log(d), so d raised to alpha equals
                                // d / learning. unitCost is then the demand on the last day d of
                                // the curve, for the total need threshold = quantity *
                                // consumption.
                                alpha = -Math.Log10(learning / _unitProposedDuration) / Math.Log10(_unitProposedDuration);
                                threshold = Quantity * Resources[i].Consuption;
                                unitCost = learning / _unitProposedDuration * threshold * (Math.Pow(_unitProposedDuration, alpha) - Math.Pow(_unitProposedDuration - 1, alpha));

                                if (learning < 1)
                                {
                                    // Shortens the length while the last-day demand stays below
                                    // availability, then adds the last day back. With d 4,
                                    // learning 0.5, need 10 and availability 4: d 4 gives 3.5
                                    // (below 4), d 3 gives about 4.84, the loop stops and the
                                    // result is 4. With availability 3 the loop never runs and the
                                    // result is 5.
                                    while (unitCost < Resources[i].Resource.MaximunAvalability)
                                    {
                                        _unitProposedDuration--;
                                        double val = learning / _unitProposedDuration;
                                        alpha = -Math.Log10(val) / Math.Log10(_unitProposedDuration);
                                        unitCost = val * threshold * (Math.Pow(_unitProposedDuration, alpha) - Math.Pow(_unitProposedDuration - 1, alpha));
                                    }
                                    _unitProposedDuration++;
                                }
                            }

                            total = _unitProposedDuration;
                            // The longest result over all resources wins and is rounded up to
                            // whole days.
                            duration = Math.Max(duration, total);
                        }
                    }
                    return Math.Ceiling(duration);
                }
            }
        }            

        public Color Color
        {
            get
            {
                return this.color;
            }
            set
            {
                if (this.color == value)
                    return;

                color = value;
                // Both brushes are rebuilt from the colour, the transparent one at 50% opacity,
                // for use by views that draw this activity.
                this.Brush = new SolidColorBrush(color);
                this.TransparentBrush = new SolidColorBrush(color) { Opacity = .5 };
                OnPropertyChanged("Color");
            }
        }

        public string HTMLColor
        {
            get
            {
                // The alpha channel is ignored: R 255, G 128, B 0 gives "#FF8000".
                return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
            }
        }

        public SolidColorBrush Brush
        {
            get;
            set;
        }

        public SolidColorBrush TransparentBrush
        {
            get;
            set;
        }

        public ObservableCollection<ActivityResource> Resources
        {
            get;
            set;
        }

        public ObservableCollection<ActivityResource> ParenResources
        {
            get
            {
                // Sub-activities share the resource list of their process.
                if (IsSubActivity)
                {
                    return ParentProcess.Resources;
                }
                return Resources;
            }
        }

        public int DisplayIndex
        {
            get;
            set;
        }

        public int Index
        {
            get
            {
                if (IsSubActivity)
                    return ParentProcess.index;
                return index;
            }
            set
            {
                index = value;
            }
        }

        public int ChildCount
        {
            get;
            set;
        }

        public bool IsFinal
        {
            get
            {
                return isFinal;
            }
            set
            {
                if (isFinal && !value)
                {
                    // Turning a final activity into a summary paints it with the grey
                    // br_gris_nivel brush taken from the application resources.
                    this.Brush = System.Windows.Application.Current.Resources["br_gris_nivel"] as SolidColorBrush;
                    this.color = Brush.Color;
                    this.TransparentBrush = new SolidColorBrush(color) { Opacity = .5 };
                    OnPropertyChanged("Color");
                }
                isFinal = value;
                if (value && isFinal != value)
                    repeats = 1;
            }
        }

        public Calendario Calendar
        {
            get
            {
                return this.calendar;
            }
            set
            {
                // Null is ignored, so a calendar cannot be cleared through this property.
                if (this.calendar == value || value == null)
                    return;
                this.calendar = value;
                this.OnPropertyChanged("FinishDate");
                this.OnPropertyChanged("Calendar");
            }
        }

        /// <summary>
        /// Offsets in days from start_date of non-working days inside the span, in ascending order
        /// as UpdateGaps builds them; CountGapsBetween depends on that order.
        /// </summary>
        public List<int> Gaps
        {
            get;
            set;
        }

        public bool Visible
        {
            get
            {
                return visible;
            }
            set
            {
                if (visible == value)
                    return;
                visible = value;
                // The linked activities' fields are set directly, so only this activity raises
                // Visible.
                if (IsSubActivity)
                    ParentProcess.visible = value;
                if (IsProcess)
                    foreach (Activity s in SubActivities)
                        s.visible = value;
                this.OnPropertyChanged("Visible");
            }
        }

        public int ContinuousGap
        {
            get
            {
                return this.continuousGap;
            }
            set
            {
                continuousGap = value;
                // real_duration is recomputed at once, so Gaps must already exist when this setter
                // runs.
                real_duration = duration * repeats + Gaps.Count + ContinuousGap;
            }
        }

        public int ProcessActivityIndex
        {
            get
            {
                if (this.IsSubActivity)
                    return processActivityIndex;
                return -1;
            }
            set
            {
                // Sub-activity ids are built from the parent id and a one-based number: parent
                // "A10" with value 2 gives "A10 # 2" and stores processActivityIndex 1. A
                // sub-activity without a name gets a default name.
                if (IsSubActivity)
                {
                    identificador = ParentProcess.Id + " # " + value.ToString();
                    if (this.Name == null)
                    {
                        Name = "SbAct: # " + value.ToString();
                    }
                    OnPropertyChanged("Id");
                }
                processActivityIndex = value - 1;
            }
        }

        #endregion

        #region public api itinerary
       
        public ObservableCollection<PropertyItemAssignment> Quantities
        {
            get;
            set;
        } = new ObservableCollection<PropertyItemAssignment>();
        #endregion


        #region Constructor

        public Activity()
        {
            // The collections are created before the property setters below run, because setters
            // such as ContinuousGap read Gaps.Count.
            Resources = new ObservableCollection<ActivityResource>();

            ResourcesConsuption = new Dictionary<string, double>();
            ResourcesNeeds = new Dictionary<string, double>();
            RealMaxConsumption = new Dictionary<string, double>();
            ResourcesEfficiency = new Dictionary<string, double>();

            Successors = new List<Relation>();
            Predeccessors = new List<Relation>();

            Gaps = new List<int>();

            Index = 0;
            start_date = DateTime.Today;
            finish_date = DateTime.Today;
            repeats = 1;
            ChildCount = 0;
            // IsFinal is set before properties that ignore writes on summary activities; the
            // assignments below use fields where no side effects are wanted.
            IsFinal = true;
            Mark = 0;
            Continuous = true;
            ContinuousGap = 0;
            ContinuousGapStartingIndex = 0;
            Visible = true;
            Expanded = true;
            schedule = ScheduleTypes[0];
            // LevelIncreaseType goes through its setter; Ascending passes its check even though
            // Fromlevel is still null.
            LevelIncreaseType = LevelIncreaseTypes[0];
            BehaviorType = BehaviorTypes[0];
            learning = LearningTypes[0];
            // Requires a running WPF application with a br_verde brush resource. The colour is
            // copied into the field, so no Color notification is raised and TransparentBrush stays
            // unset until Color is assigned.
            Brush = System.Windows.Application.Current.Resources["br_verde"] as SolidColorBrush;
            this.color = Brush.Color;
            GlobalId = Variables.NextGlobalId();
        }
        #endregion

        
        #region Support Methods

        public Brush Compute_SubAct_Color()
        {

            if (Variables.Show_SubAc_Color)
            {

                double R = 0;
                double G = 0;
                double B = 0;

                double index;
                // Picks a colour index: the position among sibling sub-activities when there are
                // no levels or the sub-activity has no level; otherwise the index of its level in
                // the project. A level not found in the list falls back to the last level for
                // sub-activities and to 0 for other activities.
                if (MainWindow.Proyect.Levels.Count == 0 || ((this.IsSubActivity) && (this.Fromlevel == null)))
                    index = this.IsSubActivity ? GetSubActIndex(this) : 0;
                else if (this.IsSubActivity)
                {
                    index = MainWindow.Proyect.Levels.IndexOf(this.Fromlevel) >= 0 ? MainWindow.Proyect.Levels.IndexOf(this.Fromlevel) : MainWindow.Proyect.Levels.Count - 1;
                }
                else
                    index = MainWindow.Proyect.Levels.IndexOf(this.Fromlevel) >= 0 ? MainWindow.Proyect.Levels.IndexOf(this.Fromlevel) : 0;

                if (index < 0)
                    index = 0;
                // Row and column into the shared colour tables. For example, if rangosRGB held 3
                // entries and FilasRGB were 6, index 7 would give row floor(7 / 3) % 3 = 2 and
                // column 7 % 6 = 1.
                int filaRGB = (int)Math.Floor(index / Variables.rangosRGB.Count()) % Variables.rangosRGB.Count();
                int columnaRGB = (int)(index % Variables.FilasRGB);
                R = Variables.rangosRGB[filaRGB] * Variables.MatrizRGB[columnaRGB, 0];
                G = Variables.rangosRGB[filaRGB] * Variables.MatrizRGB[columnaRGB, 1];
                B = Variables.rangosRGB[filaRGB] * Variables.MatrizRGB[columnaRGB, 2];
                return new SolidColorBrush(Color.FromArgb(255, (byte)(R), (byte)(G), (byte)(B)));
            }
            else
            {
                // With per-sub-activity colouring off, a sub-activity uses its process's brush.
                if (!this.IsSubActivity)
                    return Brush;
                return ParentProcess.Brush;
            }
        }

        public void MoveActivity(int days)
        {
            // Moves the activity by setting a forced start relative to the current start; a
            // negative value moves it earlier and 0 leaves it unchanged.
            if(days != 0)
                ForcedStart = StartDate.AddDays(days);
        }

        public bool AddSuccessor(Relation rel)
        {
            // Accepted only for relations that start at this activity and are not already listed.
            if (rel.FromActivity != this || Successors.IndexOf(rel) >= 0)
                return false;
            else
            {
                Successors.Add(rel);
                return true;
            }
        }

        public bool AddPredeccessor(Relation rel)
        {
            if (rel.ToActivity != this || Predeccessors.IndexOf(rel) >= 0)
                return false;
            else
            {
                int position = -1;
                // Inserts before the first relation of a greater Type, so the list stays sorted by
                // Type and equal types keep their insertion order.
                for (int i = 0; i < Predeccessors.Count && position == -1; i++)
                    if (rel.Type < Predeccessors[i].Type)
                        position = i;

                if (position == -1)
                    Predeccessors.Add(rel);
                else
                    Predeccessors.Insert(position, rel);

                return true;
            }
        }

        public bool RemoveSuccesor(Relation rel)
        {
            // Removes only the first matching entry and reports whether one was found.
            int index = Successors.IndexOf(rel);
            if (index < 0)
                return false;
            else
                Successors.RemoveAt(index);
            return true;
        }

        public bool RemovePredeccessor(Relation rel)
        {
            int index = Predeccessors.IndexOf(rel);
            if (index < 0)
                return false;
            else
                Predeccessors.RemoveAt(index);
            return true;
        }

        public bool IsMarked(DateTime Date)
        {
            // Without an activity calendar no day is marked, and resource calendars are not
            // consulted either.
            if (Calendar == null)
                return false;

            bool marked = Calendar.IsMarked(Date);

            // A day is marked when the activity calendar or any resource calendar marks it; the
            // loop stops at the first mark.
            for(int i = 0; i < Resources.Count && !marked; i++)
            {
                if(Resources[i].Resource.Calendar != null)
                    marked = marked || Resources[i].Resource.Calendar.IsMarked(Date);
            }

            return marked;
        }

        public bool IsInContiniousGap(DateTime Date)
        {
            bool result = !Continuous;
            

            // Inside the gap window only when not continuous: with gap start index 3 and length 2,
            // days start+3 and start+4 count.
            if (result && ContinuousGap > 0 && StartDate.AddDays(ContinuousGapStartingIndex) <= Date && Date < StartDate.AddDays(ContinuousGapStartingIndex + ContinuousGap))
                result = true;
            else
                result = false;

            // For a process, a day that falls in no sub-activity's start-to-finish range also
            // counts as a gap day.
            if (!result && IsProcess)
            {
                bool contained = false;
                for (LinkedListNode<Activity> it = SubActivities.First; it != null && !contained; it = it.Next)
                {
                    if (it.Value.StartDate <= Date && Date < it.Value.FinishDate)
                    {

                        contained = true;
                    }
                }
                result = !contained;
            }

            return result;
        }

        public void UpdateGaps(bool recursive = true, bool forward = true, bool keepIndex = true)
        {
            Gaps.Clear();

            // A sub-activity always adopts its process's calendar before its gaps are computed.
            if(IsSubActivity && Calendar != ParentProcess.Calendar)
            {
                Calendar = ParentProcess.Calendar;
            }

            // Processes delegate to their sub-activities. Summary activities and activities
            // without a calendar get no gaps, and their dates and real_duration are left
            // unchanged.
            if (Calendar == null || IsProcess || !IsFinal)
            {
                if(Calendar != null && IsProcess)
                {
                    foreach(Activity sbact in SubActivities)
                    {
                        sbact.Calendar = Calendar;
                    
                        sbact.UpdateGaps(true, true, true);
                    }
                }
            }
            else
            {
                DateTime date = start_date;
                DateTime initDate = start_date;
                // Walks forward from the start day by day until duration working days plus the
                // continuous-gap days are used. Example: duration 3, continuous, only day 1
                // marked: day 0 counts, day 1 becomes gap offset 1, days 2 and 3 count;
                // real_duration is 3 + 1 + 0 = 4 and the finish lands on day 4.
                int durationAux = duration + ContinuousGap; //Current Duration Considering Gaps as routine of activities
                int daysConsidered = 0;
                while (durationAux > 0)
                {
                    // An unmarked day always uses up one unit of the remaining count.
                    if (!IsMarked(date))
                    {
                        durationAux--;
                    }
                    else if (continuous || !(ContinuousGapStartingIndex <= daysConsidered && daysConsidered < ContinuousGapStartingIndex + continuousGap))
                    {
                        // Only marked days strictly inside the span become gap offsets; a marked
                        // day on the start or the old last day is handled by the branches below.
                        if (start_date != date && finish_date.AddDays(-1) != date)
                        {
                            Gaps.Add(daysConsidered);

                            // When keepIndex is false, a gap found before the continuous-gap
                            // window moves the window one day later and takes one day from the
                            // break, so the total span stays the same.
                            if (!keepIndex && ContinuousGapStartingIndex > daysConsidered && continuousGap > 0)
                            {
                                ContinuousGapStartingIndex++;
                                continuousGap--;
                                durationAux--;
                            }
                            else if (!keepIndex && continuousGap > 0 && daysConsidered >= ContinuousGapStartingIndex + continuousGap)
                            {
                                // A gap after the window takes one day from the break instead and
                                // walks back from initDate over marked days, inserting their
                                // offsets in ascending order and taking one day from the break for
                                // each.
                                initDate = initDate.AddDays(-1);
                                continuousGap--;
                                durationAux--;
                                if (durationAux == 0)
                                {
                                    Gaps.RemoveAt(Gaps.Count - 1);
                                }

                                while (IsMarked(initDate))
                                {
                                    int val = daysConsidered - (int)(date - initDate).TotalDays;
                                    for (int i = 0; i < Gaps.Count; i++)
                                    {
                                        if (Gaps[i] == val)
                                            break;

                                        if (Gaps[i] > val)
                                        {
                                            Gaps.Insert(i, val);
                                            break;
                                        }
                                    }
                                    initDate = initDate.AddDays(-1);
                                    continuousGap--;
                                }
                            }
                        }
                        else if (start_date == date)
                        {
                            // A marked start day moves the start one day later when going forward;
                            // the offset counter steps back so that later offsets stay relative to
                            // the new start.
                            if (forward)
                            {
                                daysConsidered--;
                                start_date = start_date.AddDays(1);

                                if (continuousGap > 0)
                                {
                                    ContinuousGapStartingIndex = ContinuousGapStartingIndex;
                                    continuousGap--;
                                    durationAux--;
                                }
                            }
                            else
                            {
                                // Going backward, the date steps back two days and gains one at
                                // the loop end, so the next check is the day before, and the start
                                // moves one day earlier.
                                daysConsidered++;
                                date = date.AddDays(-2);
                                start_date = start_date.AddDays(-1);
                            }

                        }
                        else
                        {
                            // A marked last day is kept as a gap and the finish is pushed one day
                            // later.
                            Gaps.Add(daysConsidered);
                            finish_date = finish_date.AddDays(1);
                        }

                    }
                    else
                    {
                        // A marked day inside the continuous-gap window is already counted in
                        // ContinuousGap, so it only uses up one unit.
                        durationAux--;
                    }

                    date = date.AddDays(1);
                    daysConsidered++;

                    if(durationAux == Beta)
                    {
                        initDate = date;
                    }
                }

                // Forward runs keep the start and derive the finish; backward runs keep the finish
                // and derive the start.
                real_duration = duration + Gaps.Count + ContinuousGap;
                if (forward)
                    finish_date = start_date.AddDays(real_duration);
                else
                    start_date = finish_date.AddDays(-real_duration);
            }

            if (recursive)
            {
                // Each successor runs again with the default arguments, so a call spreads through
                // the whole chain of successors.
                foreach (var rel in Successors)
                {
                    rel.ToActivity.UpdateGaps(true, true, true);
                }
            }
        }

        public void ClearGaps()
        {
            Gaps.Clear();
            ContinuousGap = 0;
            // An index of int.MaxValue keeps every continuous-gap window check false, and
            // real_duration falls back to the bare duration.
            ContinuousGapStartingIndex = int.MaxValue;
            Beta = 0;
            real_duration = duration;
        }

        public int CountDaysBetween(DateTime Start, DateTime Finish)
        {
            int result = 0;
            // Counts working days in [Start, Finish): with days 0..4 and day 2 marked, the result
            // is 4.
            for (; Start < Finish; Start = Start.AddDays(1))
                if (!IsMarked(Start))
                    result++;

            return result;
        }

        public int CountGapsBetween(int Start, int Finish)
        {
            int result = 0;
            for (int i = 0; i < Gaps.Count; i++)
            {
                // Bounds are inclusive. Offsets below Start are skipped; the first offset beyond
                // Finish ends the scan, which relies on Gaps being in ascending order.
                if (Gaps[i] >= Start && Gaps[i] <= Finish)
                    result++;
                else if (Gaps[i] > Start)
                    break;
            }

            return result;
        }

        public int CountDaysFrom(DateTime Start, int Days, bool positive, DateTime? From = null)
        {
            int result = 0;

            // Walks until Days working days are passed, forward or backward, and returns how many
            // marked days were met on or before From; with From null the result is 0.
            while (Days > 0)
            {
                if (IsMarked(Start))
                {
                    if (From != null && Start <= From)
                    {
                        result++;
                    }
                }
                else
                    Days--;
                
                Start = Start.AddDays((positive ? 1 : -1));
            }

            return result;
        }

        public DateTime PreviewStartDate(DateTime FinishDate, bool AsProcess = false)
        {
            int durationAux = duration;
            if(AsProcess)
            {
                durationAux = 0;
                // AsProcess uses the summed durations of all sibling sub-activities, so
                // ParentProcess must be set.
                foreach(var sbact in ParentProcess.SubActivities)
                {
                    durationAux += sbact.Duration;
                }
            }
            
            // Steps back from the exclusive finish until enough working days are counted. With
            // finish day 10, duration 3 and day 8 marked, days 9, 7 and 6 count and the start is
            // day 6.
            while (durationAux > 0)
            {
                FinishDate = FinishDate.AddDays(-1);
                if (!IsMarked(FinishDate))
                    durationAux--;
            }

            return FinishDate;
        }


        public DateTime PreviewStartDateBackward(DateTime FinishDate)
        {
            int durationAux = duration;
            while (durationAux > 0)
            {
                FinishDate = FinishDate.AddDays(-1);
                if (!IsMarked(FinishDate))
                    durationAux--;
            }

            return FinishDate;
        }

        public DateTime PreviewFinishDate(DateTime StartDate, bool AsProcess = false)
        {
            int durationAux = duration;

            if (AsProcess)
            {
                durationAux = 0;
                foreach (var sbact in ParentProcess.SubActivities)
                {
                    durationAux += sbact.Duration;
                }
            }



            // Counts forward from the start and returns the day after the last working day: start
            // 0, duration 3 and day 1 marked give day 4.
            while (durationAux > 0)
            {
                if (!IsMarked(StartDate))
                    durationAux--;
                StartDate = StartDate.AddDays(1);
            }

            return StartDate;
        }

        public DateTime PreviewStartDate(DateTime StartDate, int Days, bool FromSuccesor = false, int Start = 0, bool Back = false)
        {
            int toSum = Math.Sign(Days);

            // Moving backward from DateTime.MinValue is impossible, so that date is returned
            // unchanged.
            if (StartDate == DateTime.MinValue && toSum < 0)
                return StartDate;

            int index = Start;
            int abs = Math.Abs(Days);
            while (abs > 0)
            {
                // Coming from a successor on a non-continuous activity, the whole continuous-gap
                // window is skipped in one step without counting any of its days.
                if (FromSuccesor && !Continuous && index == ContinuousGapStartingIndex && continuousGap > 0)
                {
                    index += continuousGap;
                    StartDate = StartDate.AddDays(continuousGap);
                }
                else
                {
                    // With Back set the step comes before the test, so the day tested is the one
                    // moved onto; otherwise the current day is tested and then left.
                    if(Back)
                        StartDate = StartDate.AddDays(toSum);
                    if (!IsMarked(StartDate))
                        abs--;
                    if (!Back)
                        StartDate = StartDate.AddDays(toSum);
                    index++;
                }
            }

            return StartDate;
        }

        public DateTime AddDelay(DateTime Date, int Delay, bool IsFinish = false)
        {
            if (Delay == 0)
                return Date;
            int toSum = Math.Sign(Delay);
            // Adds calendar days, then slides in the delay's direction to an unmarked day. With
            // IsFinish, the exclusive finish is turned into the last day and back: finish day 5
            // plus 2 with day 6 marked ends at day 8.
            Date = Date.AddDays(Delay);
            if (IsFinish)
                Date = Date.AddDays(-1);
            while (IsMarked(Date))
                Date = Date.AddDays(toSum);

            if (IsFinish)
                Date = Date.AddDays(1);

            return Date;
        }

        public DateTime AddDelayBackward(DateTime Date, int Delay)
        {
            // Plain calendar subtraction; the calendar is not consulted.
            Date = Date.AddDays(-Delay);
            return Date;
        }

        public DateTime FindPreviousLaborDay(DateTime Date)
        {
            // DateTime.MinValue is returned unchanged, because stepping one day before it would
            // throw.
            if (Date == DateTime.MinValue)
                return Date;

            // Returns the day after the last working day before Date: when the day before Date is
            // working, Date itself is returned; when days Date-1 and Date-2 are marked, Date-2 is
            // returned.
            Date = Date.AddDays(-1);

            while (IsMarked(Date))
                Date = Date.AddDays(-1);

            Date = Date.AddDays(1);
            return Date;
        }

        public DateTime FindNextLaborDay(DateTime Date)
        {
            while (IsMarked(Date))
                Date = Date.AddDays(1);
            return Date;
        }

        public DateTime AddBackward(DateTime Date, int Delay, bool IsFinish = false)
        {
            if (Delay == 0)
                return Date;
            int toSum = Math.Sign(Delay);
            if (IsFinish)
                Date = Date.AddDays(-1);
            // Unlike AddDays, this slides to a working day first and then adds the delay without
            // sliding again.
            while (IsMarked(Date))
                Date = Date.AddDays(toSum);
            Date = Date.AddDays(Delay);

            if (IsFinish)
                Date = Date.AddDays(1);

            return Date;
        }

        public DateTime AddDays(DateTime Date, int Delay, bool IsFinish = false)
        {
            if (Delay == 0)
                return Date;

            int toSum = Math.Sign(Delay);
            if (IsFinish)
                Date = Date.AddDays(-1);

            Date = Date.AddDays(Delay);

            while (IsMarked(Date))
                Date = Date.AddDays(toSum);

            if (IsFinish)
                Date = Date.AddDays(1);

            return Date;
        }

        public DateTime AddWorkDays(DateTime Date, int Work, bool IsFinish = false)
        {
            if (Work == 0)
                return Date;

            int worked = 0;
            int toSum = Math.Sign(Work);

            // Counts Work working days, forward or backward by the sign. Not finish: from day 0, 2
            // work days with day 1 marked check days 0, 1 and 2 and return day 3, the exclusive
            // end.
            while (worked != Work)
            {
                if (IsFinish)
                    Date = Date.AddDays(toSum);
                
                if (!IsMarked(Date))
                    worked += toSum;

                if (!IsFinish)
                    Date = Date.AddDays(toSum);
            }

            return Date;
        }  

        public void AddResource(Resource Resource, double Consuption = 0, bool TwoWay = false)
        {
            // A resource whose ID is already present is ignored, so consumption is not updated
            // here; UpdateResource does that.
            if (!ResourcesConsuption.ContainsKey(Resource.ID))
            {
                ResourcesConsuption.Add(Resource.ID, Consuption);
                ResourcesNeeds.Add(Resource.ID, 0);
                RealMaxConsumption.Add(Resource.ID, 0);
                ResourcesEfficiency.Add(Resource.ID, 0);
                // Sub-activities get matching entries in their needs, peak and efficiency
                // dictionaries, skipping any that already have them.
                for (int i = 0; i < SubActivities.Count; i++)
                    if (!SubActivities.ElementAt(i).ResourcesNeeds.ContainsKey(Resource.ID))
                    {
                        SubActivities.ElementAt(i).ResourcesNeeds.Add(Resource.ID, 0);
                        SubActivities.ElementAt(i).RealMaxConsumption.Add(Resource.ID, 0);
                        SubActivities.ElementAt(i).ResourcesEfficiency.Add(Resource.ID, 0);
                    }
                ActivityResource AR = new ActivityResource(Resource, Consuption);
                // The activity listens to both the resource and its assignment; RemoveResource and
                // ClearActivity detach these handlers.
                AR.Resource.PropertyChanged += ResourcePropertyChanged;
                AR.PropertyChanged += ActivityResource_PropertyChanged;
                int index = 0;

                index = 0;
                // Resources stay sorted: the new one goes before the first existing resource that
                // it is LessThan, or at the end.
                for (; index < Resources.Count; index++)
                {
                    if (Resource.LessThan(Resources[index].Resource))
                        break;
                }

                Resources.Insert(index, AR);
                // TwoWay also registers this activity with the resource.
                if (TwoWay)
                    Resource.AddActivity(this);
            }
        }

        public void RemoveResource(Resource Resource, bool TwoWay = true, bool Update = true)
        {
            // Removal is by ID and detaches the handlers; entries in sub-activity dictionaries are
            // left as they are. TwoWay defaults to true here, unlike AddResource.
            if (ResourcesConsuption.ContainsKey(Resource.ID))
            {
                ResourcesConsuption.Remove(Resource.ID);
                ResourcesNeeds.Remove(Resource.ID);
                RealMaxConsumption.Remove(Resource.ID);
                ResourcesEfficiency.Remove(Resource.ID);

                for (int i = 0; i < Resources.Count; i++)
                {
                    if (Resources[i].Resource.ID == Resource.ID)
                    {
                        Resources[i].Resource.PropertyChanged -= ResourcePropertyChanged;
                        Resources[i].PropertyChanged -= ActivityResource_PropertyChanged;
                        Resources.RemoveAt(i);
                        break;
                    }
                }
                if(Update)
                    OnPropertyChanged(() => this.UnitCost);
                if (TwoWay)
                    Resource.RemoveActivity(this);
            }
        }

        public void UpdateResource(Resource Resource, double Consuption)
        {
            if (ResourcesConsuption.ContainsKey(Resource.ID))
            {
                // Only the dictionary value changes; the ActivityResource in Resources keeps its
                // own Consuption.
                ResourcesConsuption[Resource.ID] = Consuption;
            }
        }

        public ActivityResource GetResource(Resource Resource)
        {
            // Matches by reference, not by ID, and returns null when absent.
            for (int i = 0; i < Resources.Count; i++)
                if (Resources[i].Resource == Resource)
                    return Resources[i];
            return null;
        }

        public bool HasResource(Resource res)
        {
            // Checked by ID on the process for sub-activities, since only the process holds
            // consumption entries.
            return (this.IsSubActivity?ParentProcess:this).ResourcesConsuption.ContainsKey(res.ID);
        }

        public bool  HasResource(HashSet<Resource> res)
        {
            Activity activity = this.IsSubActivity ? ParentProcess : this;
            foreach (Resource tmp in res)
            {
                if (activity.ResourcesConsuption.ContainsKey(tmp.ID))
                    return true;
            }
            return false;
        }

        public double GetAlphaLearinig()
        {
            double alpha = 1;

            if (Learning != null)
            {
                // An unknown or null learning value gives 1, which means no learning curve.
                if (Learning == Lanravio.Properties.Resources.Lineal__none_)
                    alpha = 1;
                else if (Learning == Lanravio.Properties.Resources.Soft)
                    alpha = 0.9;
                else if (Learning == Lanravio.Properties.Resources.Medium)
                    alpha = 0.75;
                else if (Learning == Lanravio.Properties.Resources.High)
                    alpha = 0.5;
                else if (Learning == Lanravio.Properties.Resources.Very_High)
                    alpha = 0.25;
                else if (Learning == Lanravio.Properties.Resources.Extreme)
                    alpha = 0.1;
            }

            return alpha;
        }

        public DateTime Getstartdate(int subact)
        {
            // These helpers use ElementAt on the linked list, so the index must be below
            // SubActivities.Count; Getfinishtdate returns the inclusive last day.
            return SubActivities.ElementAt(subact).StartDate;
        }

        public DateTime Getfinishtdate(int subact)
        {
            return SubActivities.ElementAt(subact).finish_date.AddDays(-1);
        }

        public string GetsubactId(int subact)
        {
            return SubActivities.ElementAt(subact).Id;
        }

        public string GetsubactName(int subact)
        {
            return SubActivities.ElementAt(subact).Name;
        }

        public int GetsubactDur(int subact)
        {
            return SubActivities.ElementAt(subact).Duration;
        }

        public double GetsubactQtty(int subact)
        {
            return SubActivities.ElementAt(subact).Quantity;
        }

        public int GetsubactRealDur(int subact)
        {
            return SubActivities.ElementAt(subact).TimeLapse;
        }

        public double GetResourceConsuption(Resource Resource)
        {
            for (int i = 0; i < Resources.Count; i++)
                if (Resources[i].Resource == Resource)
                    return Resources[i].Consuption;
            return 0;
        }

        public int GetMinimunDuration()
        {
            int minimo = 1;
            if (!IsProcess)
            {
                // The largest amount of work any relation needs from this activity, never below 1;
                // a process takes the largest minimum among its sub-activities.
                for (int i = 0; i < Successors.Count; i++)
                {
                    if (Successors[i].WorkFromActivity > minimo)
                        minimo = Successors[i].WorkFromActivity;
                }
                for (int i = 0; i < Predeccessors.Count; i++)
                {
                    if (Predeccessors[i].WorkToActivity > minimo)
                        minimo = Predeccessors[i].WorkToActivity;
                }
            }
            else
            {
                foreach (Activity subActivity in SubActivities)
                {
                    minimo = Math.Max(subActivity.GetMinimunDuration(), minimo);
                }
            }

            return minimo;
        }

        #endregion

        #region Miebros Interface

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string property)
        {
            // Null names are ignored, and nothing is raised when no handler is attached.
            if (property != null && PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        protected virtual void OnPropertyChanged<T>(Expression<Func<T>> selectorExpression)
        {
            if (selectorExpression == null)
            {
                throw new ArgumentNullException("selectorExpression");
            }

            // Only member expressions are accepted, and only the member name is used: () =>
            // identificador raises "identificador".
            var body = selectorExpression.Body as MemberExpression;
            if (body == null)
            {
                throw new ArgumentException("The body must be a member expression");
            }

            OnPropertyChanged(body.Member.Name);
        }
        #endregion

        public void RaiseUpdate(bool IsRelation = false)
        {
            OnPropertyChanged("FinishDate");
            if (IsRelation)
                OnPropertyChanged("Relation");
        }

        public void RaiseCustom(string Property)
        {
            OnPropertyChanged(Property);
        }

        public DateTime? ForcedStart
	    {
		    get {
                return forcedStart;
		    }
		    set { 
                if (this.forcedStart == value)
                    return;
                forcedStart = value;
                // A process copies the forced start to its first sub-activity's field; a
                // sub-activity makes its parent refresh its FinishDate instead of raising its own
                // notifications.
                if (IsProcess)
                    FirstSubActivity.forcedStart = value;
                if (IsSubActivity)
                    ParentProcess.OnPropertyChanged("FinishDate");
                else
                {
                    OnPropertyChanged("ForcedStart");
                    OnPropertyChanged("FinishDate");
                }
		    }
	    }

        public DateTime? ScheduledStart
        {
            get
            {
                return scheduledStart;
            }
            set
            {
                scheduledStart = value;
                if (IsProcess)
                    FirstSubActivity.scheduledStart = value;
                
                if (value != null)
                {
                     // The StartDate setter still applies ForcedStart as a lower bound; a process
                     // also passes the value to its first sub-activity through that one's setter.
                     StartDate = value ?? StartDate;
                    if (IsProcess)
                    {
                        FirstSubActivity.ScheduledStart = value ?? StartDate;
                        FirstSubActivity.ScheduledStart = value ?? StartDate;
                    }
                }
            }
        }

        #region Info Reortada del recurso

        public void ResourcePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e == null)
            {
                OnPropertyChanged("UnitCost");
            }
            else
                switch (e.PropertyName)
                {
                    case "Name":
                        OnPropertyChanged("TextosUnitCost");
                        break;
                    case "CostByConsuption":
                        {
                            // Every activity using the resource adds one to the shared counter;
                            // once it reaches the resource's ActivityCount, the activity that got
                            // there raises CompleteBudget once and resets the counter. With three
                            // activities, the third to receive the event raises it.
                            Resource resource = (Resource)sender;
                            resource.Actualizaciones++;

                            OnPropertyChanged("UnitCost");
                            if (resource.Actualizaciones >= resource.ActivityCount)
                            {
                                resource.Actualizaciones = 0;
                                OnPropertyChanged("CompleteBudget");
                            }
                            break;
                        }
                    case "UnitCost":
                        {
                            OnPropertyChanged("UnitCost");
                            break;
                        }
                    // Availability changes affect only ProposedDuration.
                    case "MaximunAvalability":
                    case "DisplayWorkByDay":
                        {
                            OnPropertyChanged("ProposedDuration");
                            break;
                        }
                    case "ID":
                        {
                            OnPropertyChanged("UnitCost");
                            break;
                        }
                }
        }

        private void ActivityResource_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change in consumption changes the budget totals.
            if (e.PropertyName == "Consuption")
            {
                OnPropertyChanged("CompleteBudget");
            }
        }
        #endregion

        public void UnitCostUpdated(bool Complete = true)
        {
            OnPropertyChanged("UnitCost");
            if (Complete)
                OnPropertyChanged("CompleteBudget");
        }

        public bool IsSubActivity
        {
            get;
            set;
        }

        public void UpdateSubactivityNumber()
        {
            int count = 0;
            LinkedListNode<Activity> it = SubActivities.First;

            while (it != null)
            {
                it.Value.subActivityNumber = count;
                // For a sub-activity the Id setter only raises notifications; the number set above
                // changes what SubActivityName returns.
                it.Value.Id = it.Value.SubActivityName;
                it = it.Next;
                ++count;
            }
        }

        public void AddSubActivity()
        {
            // The new sub-activity is placed back to back after the existing ones, ignoring gaps:
            // with duration 3 and two existing sub-activities it starts 6 days after the process
            // start.
            DateTime start__date = StartDate.AddDays(SubActivities.Count * duration);

            // Initializer members are set in the order written, so IsSubActivity is already true
            // when Id is assigned and the shared index is not touched; Calendar is set through its
            // setter, which ignores null.
            Activity s_act = new Activity() { duration = duration, real_duration = duration, start_date = start__date, finish_date = start__date.AddDays(duration), IsSubActivity = true, ParentProcess = this, subActivityNumber = SubActivities.Count, Id = Id, Calendar = Calendar };
            // Chained to the previous last sub-activity by a finish-to-start Relation with zero
            // values.
            if (SubActivities.Last != null)
                new Relation(SubActivities.Last.Value, s_act, Relation.RType.FS, 0, 0);
            SubActivities.AddLast(s_act);
        }

        public void AddSubActivityBefore(Activity activity)
        {
            if (!IsProcess)
                return;

            LinkedListNode<Activity> subActivity = SubActivities.Find(activity);
            if (subActivity == null)
                return;

            // One repeat is added at the end, and then names and levels shift one place toward the
            // end so that the free slot sits at the target position.
            repeats++;

            UpdateProcess();

            int index = GetSubActIndex(activity);

            // Example: sub-activities s0, s1 and s2, inserting before s1: s3 is added, s3 takes
            // s2's name and level, s2 takes s1's, and s1 becomes the new slot.
            for (int i = subActivity.List.Count - 1; i > index; i--)
            {
                subActivity.List.ElementAt(i).Name = subActivity.List.ElementAt(i - 1).Name;
                subActivity.List.ElementAt(i).Fromlevel = subActivity.List.ElementAt(i - 1).Fromlevel; ;
            }

            foreach (PropertyItemAssignment entity in activity.ParentProcess.Quantities)
            {
                int cont = GetSubActIndex(entity.LinkedSubActivity);

                // Quantity items linked at or after the target move to the next sub-activity;
                // unlinked items give index -1 and stay as they are.
                if (cont >= index)
                {
                    entity.LinkedSubActivity = activity.ParentProcess.SubActivities.ElementAt(cont + 1);
                }
            }
            subActivity.List.ElementAt(index).Name = "<< New SbAct. at " + (index + 1) + " >>";
            subActivity.List.ElementAt(index).Duration = 1;

            if (System.Windows.MessageBox.Show("The new sub-activity has taken the level of the existing sub-activity.\n\n" +
                "You can re-adjust the sub-activities levels by selecting the desired ones in the data-grid.\n" +
                "Aditionally, Lanravio can do this process automatically.\n" +
                "Do you want to let Lanravio reorder the sub-activities levels starting from the first sub-activity?\n", Lanravio.Properties.Resources.Reorder_levels_, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Either all levels are regenerated from the process level, or the last
                // sub-activity's id gets a " # count" suffix.
                UpdateProcessLevels();
            }
            else
            {
                Activity tmp  = subActivity.List.Last.Value;
                tmp.Id = tmp.Id + " # " + subActivity.List.Count;
            }
        }

        void RemoveSubActivity()
        {
            // Takes off the last sub-activity and removes its relations from the lists of the
            // activities on the other side.
            Activity s_activity = SubActivities.Last.Value;
            SubActivities.RemoveLast();

            for (int i = 0; i < s_activity.Predeccessors.Count; i++)
                s_activity.Predeccessors[i].FromActivity.Successors.Remove(s_activity.Predeccessors[i]);
            for (int i = 0; i < s_activity.Successors.Count; i++)
                s_activity.Successors[i].ToActivity.Predeccessors.Remove(s_activity.Successors[i]);
        }

        public void RemoveSubActivity(Activity toRemove)
        {
            if (!IsProcess)
                return;

            LinkedListNode<Activity> subActivity = SubActivities.Find(toRemove);
            if (subActivity == null)
                return;

            Activity prevAct = subActivity.Previous == null ? null : subActivity.Previous.Value;
            Activity nextAct = subActivity.Next == null ? null : subActivity.Next.Value;

            for (int i = 0; i < toRemove.Predeccessors.Count; i++)
                toRemove.Predeccessors[i].FromActivity.Successors.Remove(toRemove.Predeccessors[i]);
            for (int i = 0; i < toRemove.Successors.Count; i++)
                toRemove.Successors[i].ToActivity.Predeccessors.Remove(toRemove.Successors[i]);

            // Quantity items linked to the removed sub-activity are unlinked rather than deleted.
            for(int i = 0; i < Quantities.Count; i++)
            {
                if (Quantities[i].LinkedSubActivity == toRemove)
                    Quantities[i].LinkedSubActivity = null;
            }

            SubActivities.Remove(subActivity);

            // The neighbours are chained again by a finish-to-start relation so the sequence stays
            // unbroken.
            if (prevAct != null && nextAct != null)
                new Relation(prevAct, nextAct, Relation.RType.FS, 0, 0);

            repeats--;

            // With repeats back at 1, UpdateProcess dissolves the process and moves relations back
            // to it.
            UpdateProcess();
        }

        public void UpdateProcess()
        {
            // diff is computed once, before any sub-activity is added or removed.
            for (int diff = repeats - SubActivities.Count, i = 0; i < Math.Abs(diff); i++)
            {
                if (diff > 0)
                {
                    AddSubActivity();
                }
                else
                {
                    RemoveSubActivity();
                }
            }

            if (repeats > 1)
            {

                IsProcess = true;

                // A process keeps its gaps in its sub-activities, not in itself.
                Gaps.Clear();

                FirstSubActivity.forcedStart = ForcedStart;

                if (Successors.Count > 0 || Predeccessors.Count > 0)
                {
                    Relation rr;
                    for (int i = 0; i < Successors.Count; i++)
                    {
                        // A relation to a sub-activity of another process that has no group yet
                        // gets a leader relation from this process's first sub-activity; the
                        // original relation is moved to start there and joins the leader's group.
                        if (Successors[i].ToActivity.ParentProcess!= null && Successors[i].RelationGroup == null)
                        {
                            rr = new Relation(FirstSubActivity, Successors[i].ToActivity, Successors[i].Type, 0, 0);

                            rr.SetAsLeader();

                            Successors[i].FromActivity = FirstSubActivity;
                            Successors[i].SetName(1, Successors[i].ToSubActivity, rr);

                            rr.AddToGroup(Successors[i]);

                            FirstSubActivity.Successors.Add(Successors[i]);
                        }
                        else if (!Successors[i].ToActivity.IsProcess)
                        {
                            Successors[i].FromActivity = FirstSubActivity;
                            FirstSubActivity.AddSuccessor(Successors[i]);
                            Successors.Remove(Successors[i]);
                            i--;
                        }
                    }
                    // Every remaining relation to another process is dropped from the process,
                    // which now keeps no relations of its own.
                    Successors.Clear();

                    // Predecessors are handled like successors, from the other side.
                    for (int i = 0; i < Predeccessors.Count; i++)
                    {
                        if (Predeccessors[i].FromActivity.ParentProcess != null && Predeccessors[i].RelationGroup == null)
                        {
                            rr = new Relation(Predeccessors[i].FromActivity, FirstSubActivity, Predeccessors[i].Type, 0, 0);

                            rr.SetAsLeader();

                            Predeccessors[i].ToActivity = FirstSubActivity;
                            Predeccessors[i].SetName(Predeccessors[i].FromSubActivity, 1, rr);

                            rr.AddToGroup(Predeccessors[i]);

                            FirstSubActivity.Predeccessors.Add(Predeccessors[i]);
                        }
                        else if (!Predeccessors[i].FromActivity.IsProcess)
                        {
                            Predeccessors[i].ToActivity = FirstSubActivity;
                            FirstSubActivity.AddPredeccessor(Predeccessors[i]);
                            Predeccessors.Remove(Predeccessors[i]);
                            i--;
                        }
                    }
                    Predeccessors.Clear();
                }
            }
            else
            {
                Activity sba = FirstSubActivity;
                // FirstSubActivity returns this when there are no sub-activities, in which case
                // there is nothing to move back.
                if (sba != this)
                {
                    if (sba.Successors.Count > 0 || sba.Predeccessors.Count > 0)
                    {
                        Relation rr;
                        for (int i = 0; i < sba.Successors.Count; i++)
                        {
                            rr = sba.Successors[i];
                            // Grouped relations are dropped from the other activity's list;
                            // ungrouped ones move back to the activity and become their own
                            // leader.
                            if (rr.RelationGroup != null)
                            {
                                rr.ToActivity.Predeccessors.Remove(rr);
                                continue;
                            }
                            else
                            {
                                rr.FromActivity = this;
                                rr.GroupLeader = rr;

                                rr.SetName(1, 1, null);

                                AddSuccessor(rr);
                            }

                        }
                        sba.Successors.Clear();

                        for (int i = 0; i < sba.Predeccessors.Count; i++)
                        {
                            rr = sba.Predeccessors[i];
                            if (rr.RelationGroup != null)
                            {
                                rr.FromActivity.Successors.Remove(rr);
                                continue;
                            }
                            rr.ToActivity = this;
                            rr.GroupLeader = rr;

                            rr.SetName(1, 1, null);

                            AddPredeccessor(rr);
                        }
                        sba.Predeccessors.Clear();
                    }
                }
                IsProcess = false;
                // The sub-activities are dropped after their relations have been handled, and
                // IsProcess is turned off.
                SubActivities.Clear();

            }
        }

        private void UpdateProcessDurations()
        {
            Activity sba = SubActivities.First.Value;
            DateTime oldStartDate = sba.StartDate;
            // Every sub-activity takes the process duration. The first keeps its start;
            // sub-activity i starts i * duration days after the first one's earlier start, so with
            // duration 2 they start 0, 2, 4... days in.
            sba.duration = sba.real_duration = duration;
            sba.finish_date = start_date.AddDays(duration);
            int index = 1;
            DateTime auxDT;
            for (var it = SubActivities.First.Next; it != null; it = it.Next)
            {
                sba = it.Value;
                sba.duration = sba.real_duration = duration;
                auxDT = oldStartDate.AddDays(index * duration);
                if (auxDT != sba.start_date)
                {
                    sba.start_date = auxDT;
                }
                sba.finish_date = sba.start_date.AddDays(duration);
                index++;
            }
        }

        public void UpdateProceesDates(Activity sender = null)
        {
            if (!IsProcess)
                return;

            // With no sender both ends are copied from the sub-activities; otherwise only the end
            // that the sender sits at is updated.
            if (sender == null)
            {
                StartDate = SubActivities.First.Value.StartDate;
                FinishDate = SubActivities.Last.Value.FinishDate;
            }

            if (sender == SubActivities.First.Value && SubActivities.First.Value.StartDate != StartDate)
                StartDate = SubActivities.First.Value.StartDate;

            if (sender == SubActivities.Last.Value && SubActivities.Last.Value.FinishDate != FinishDate)
                FinishDate = SubActivities.Last.Value.FinishDate;
        }

        public void UpdateProcessIndex()
        {
            int index = 1;
            for (var it = SubActivities.First; it != null; it = it.Next)
            {
                // Numbering is one-based; each assignment rebuilds that sub-activity's id from the
                // parent id.
                it.Value.ProcessActivityIndex = index;
                ++index;
            }
        }

        public Activity FirstSubActivity
        {
            get
            {                
                // Returns the activity itself when there are no sub-activities, so callers also
                // work on activities that are not processes.
                if (SubActivities.Count > 0)
                    return SubActivities.First.Value;
                else
                    return this;
            }
        }

        public Activity LastSubActivity
        {
            get
            {
                if (SubActivities.Count > 0)
                    return SubActivities.Last.Value;
                else
                    return this;
            }
        }

        public string SubActivityName
        {
            get
            {
                if (ParentProcess == null)
                    return "";
                return ParentProcess.Id + " # " + (subActivityNumber + 1);
            }
        }

        public void UpdateProcessLevels(bool Total = true)
        {
            if (SubActivities.First != null)
            {
                // Levels are written to the fields, so no notifications are raised. The first
                // sub-activity takes the process level; each next one derives its level from the
                // previous one.
                SubActivities.First.Value.fromlevel = this.Fromlevel;

                for (LinkedListNode<Activity> it = SubActivities.First.Next; it != null; it = it.Next)
                {
                    // With Total false, only sub-activities without a level are filled in.
                    if (Total || it.Value.Fromlevel == null)
                    {
                        it.Value.fromlevel = null;

                        if (it.Previous.Value.fromlevel != null)
                        {
                            if (LevelIncreaseType == Lanravio.Properties.Resources.Ascending)
                            {
                                // Ascending takes the next level and stays on the top one: a
                                // process on L2 with four sub-activities over L1, L2, L3 gives L2,
                                // L3, L3, L3. Descending walks down the same way; In_Level repeats
                                // the previous level.
                                it.Value.fromlevel = it.Previous.Value.Fromlevel.Next != null ?
                                                              it.Previous.Value.Fromlevel.Next :
                                                              it.Previous.Value.Fromlevel;
                            }
                            else if (LevelIncreaseType == Lanravio.Properties.Resources.Descending)
                            {
                                it.Value.fromlevel = it.Previous.Value.Fromlevel.Previuos != null ?
                                                              it.Previous.Value.Fromlevel.Previuos :
                                                              it.Previous.Value.Fromlevel;
                            }
                            else if (LevelIncreaseType == Lanravio.Properties.Resources.In_Level)
                            {
                                it.Value.fromlevel = it.Previous.Value.Fromlevel != null ?
                                                              it.Previous.Value.Fromlevel :
                                                              it.Previous.Value.Fromlevel;
                            }
                        }
                    }
                }
            }
        }

        public bool CanFinishAt(DateTime FinisDate)
        {
            if (Calendar == null)
                return true;

            // The finish is exclusive, so the day before it must be a working day; without a
            // calendar any finish is accepted.
            DateTime lastDay = FinisDate.AddDays(-1);
            if (IsMarked(lastDay))
                return false;

            return true;
        }

        public override string ToString()
        {
            return Id;
        }

        public bool Contains(string TextValue)
        {
            // Case-insensitive search in the id or the name; the id must already be set.
            return identificador.IndexOf(TextValue, StringComparison.InvariantCultureIgnoreCase) >= 0
                || (name != null && name.IndexOf(TextValue, StringComparison.InvariantCultureIgnoreCase) >= 0);
        }

        public void UpdateProcessDuration()
        {
            if (!IsProcess)
            {
                ProcessDuration = Duration;
                return;
            }

            // The sum of sub-activity durations, which leaves gaps out.
            ProcessDuration = 0;
            foreach (Activity sbact in SubActivities)
            {
                ProcessDuration += sbact.Duration;
            }
        }

        #region Save

        public void ClearActivity()
        {
            // Detaches the handlers and unregisters this activity from each resource, then clears
            // the resource list, the consumption dictionary and the successors.
            for (int i = 0; i < Resources.Count; i++)
            {
                Resources[i].Resource.PropertyChanged -= ResourcePropertyChanged;
                Resources[i].PropertyChanged -= ActivityResource_PropertyChanged;
                Resources[i].Resource.RemoveActivity(this);
            }
            Resources.Clear();
            ResourcesConsuption.Clear();

            Successors.Clear();
        }

        public void Save(XmlDocument Document, XmlNode Parent)
        {
            /*Activity*/
            XmlNode ActivityNode = Document.CreateElement("Activity");
            XmlAttribute attribute;

            attribute = Document.CreateAttribute("actualcost");
            // Numbers and dates are written with the current culture's formatting, and FromXml
            // parses them with the current culture too.
            attribute.Value = this.actualcost.ToString();
            ActivityNode.Attributes.Append(attribute);
            
            attribute = Document.CreateAttribute("repeats");
            attribute.Value = this.repeats.ToString();
            ActivityNode.Attributes.Append(attribute);

            if (area != null)
            {
                attribute = Document.CreateAttribute("area");
                attribute.Value = this.area.ID.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            attribute = Document.CreateAttribute("billingprice");
            attribute.Value = this.billingprice.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("Calendar");
            // FromXml looks this value up by Calendario.Name.
            attribute.Value = this.Calendar?.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("ProdRate");
            attribute.Value = this.Rendimiento?.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("color");
            attribute.Value = this.color.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("conditionedduration");
            attribute.Value = this.conditionedduration.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("continuous");
            attribute.Value = this.continuous.ToString();
            ActivityNode.Attributes.Append(attribute);

            if (department != null)
            {
                attribute = Document.CreateAttribute("department");
                attribute.Value = this.department.ID.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            if (description != null)
            {
                attribute = Document.CreateAttribute("description");
                attribute.Value = this.description.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            attribute = Document.CreateAttribute("duration");
            attribute.Value = this.duration.ToString();
            ActivityNode.Attributes.Append(attribute);

            if (ForcedStart != null)
            {
                attribute = Document.CreateAttribute("ForcedStart");
                attribute.Value = this.ForcedStart.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            if (fromlevel != null)
            {
                attribute = Document.CreateAttribute("fromlevel");
                attribute.Value = this.fromlevel.ID.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            if (identificador != null)
            {
                attribute = Document.CreateAttribute("identificador");
                attribute.Value = this.identificador.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            if (learning != null)
            {
                attribute = Document.CreateAttribute("learning");

                // Localized choices are stored as fixed English tokens, with unknown values
                // falling back to "Lineal (none)", so a file reads back the same under any
                // language.
                if (learning == Lanravio.Properties.Resources.Lineal__none_)
                    attribute.Value = "Lineal (none)";
                else if (learning == Lanravio.Properties.Resources.Soft)
                    attribute.Value = "Soft";
                else if (learning == Lanravio.Properties.Resources.Medium)
                    attribute.Value = "Medium";
                else if (learning == Lanravio.Properties.Resources.High)
                    attribute.Value = "High";
                else if (learning == Lanravio.Properties.Resources.Very_High)
                    attribute.Value = "Very High";
                else if (learning == Lanravio.Properties.Resources.Extreme)
                    attribute.Value = "Extreme";
                else
                    attribute.Value = "Lineal (none)";

                ActivityNode.Attributes.Append(attribute);
            }

            if (levelIncreaseType != null)
            {
                attribute = Document.CreateAttribute("levelIncreaseType");

                if(levelIncreaseType == Lanravio.Properties.Resources.Ascending)
                    attribute.Value = "Ascending";
                else if(levelIncreaseType == Lanravio.Properties.Resources.Descending)
                    attribute.Value = "Descending";
                else
                    attribute.Value = "In Level";
                ActivityNode.Attributes.Append(attribute);
            }

            if (name != null)
            {
                attribute = Document.CreateAttribute("name");
                attribute.Value = this.name.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            if (Link != null)
            {
                attribute = Document.CreateAttribute("link");
                attribute.Value = this.Link.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            if (phase != null)
            {
                attribute = Document.CreateAttribute("phase");
                attribute.Value = this.phase.ID.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            attribute = Document.CreateAttribute("quantity");
            attribute.Value = this.quantity.ToString();
            ActivityNode.Attributes.Append(attribute);

            if (responsible != null)
            {
                attribute = Document.CreateAttribute("responsible");
                attribute.Value = this.responsible.ID.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            if (schedule != null)
            {
                attribute = Document.CreateAttribute("schedule");
                attribute.Value = this.schedule.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            attribute = Document.CreateAttribute("StartDate");
            attribute.Value = this.StartDate.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("FinishDate");
            attribute.Value = this.FinishDate.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("tpcexecuted");
            attribute.Value = this.Tpcexecuted.ToString();
            ActivityNode.Attributes.Append(attribute);

            if (Unit != null)
            {
                attribute = Document.CreateAttribute("Unit");
                attribute.Value = this.Unit.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            attribute = Document.CreateAttribute("visible");
            attribute.Value = this.visible.ToString();
            ActivityNode.Attributes.Append(attribute);

            if (zone != null)
            {
                attribute = Document.CreateAttribute("zone");
                attribute.Value = this.zone.ID.ToString();
                ActivityNode.Attributes.Append(attribute);
            }

            attribute = Document.CreateAttribute("graphPositionLocked");
            attribute.Value = GraphPositionLocked.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("GraphPositionXLocked");
            attribute.Value = GraphPositionXLocked.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("GraphPositionYLocked");
            attribute.Value = GraphPositionYLocked.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("graphPositionLockedLinear");
            attribute.Value = GraphPositionLockedLinear.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("GraphPositionXLockedLinear");
            attribute.Value = GraphPositionXLockedLinear.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("GraphPositionYLockedLinear");
            attribute.Value = GraphPositionYLockedLinear.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("useUserQuantity");
            // Always written as false.
            attribute.Value = false.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("GlobalId");
            attribute.Value = GlobalId.ToString();
            ActivityNode.Attributes.Append(attribute);

            attribute = Document.CreateAttribute("DurationConditioned");
            attribute.Value = DurationConditioned.ToString();
            ActivityNode.Attributes.Append(attribute);

            if (BehaviorType != null)
            {
                attribute = Document.CreateAttribute("BehaviorType");

                if (BehaviorType == Lanravio.Properties.Resources.Remove)
                    attribute.Value = "Remove";
                else if (BehaviorType == Lanravio.Properties.Resources.Temporal)
                    attribute.Value = "Temporal";
                else
                    attribute.Value = "Attach";

                ActivityNode.Attributes.Append(attribute);
            }

            attribute = Document.CreateAttribute("Expanded");
            attribute.Value = Expanded.ToString();
            ActivityNode.Attributes.Append(attribute);

            /*Resources*/
            XmlNode Resources = Document.CreateElement("Resources");
            ActivityNode.AppendChild(Resources);

            foreach (ActivityResource r in this.Resources)
            {
                r.Save(Document, Resources);
            }
            /*SubActivities*/

            UpdateProcessIndex();
            XmlNode SubActivities = Document.CreateElement("SubActivities");
            ActivityNode.AppendChild(SubActivities);

            // Sub-activity attributes are written only for processes; FromXml applies them in the
            // same order.
            if (repeats > 1)
            {
                foreach (Activity tmp in this.SubActivities)
                {
                    XmlNode SubActivity = Document.CreateElement("SubActivity");

                    attribute = Document.CreateAttribute("Duration");
                    attribute.Value = tmp.Duration.ToString();
                    SubActivity.Attributes.Append(attribute);

                    if (tmp.Fromlevel != null)
                    {
                        attribute = Document.CreateAttribute("FromLevel");
                        attribute.Value = tmp.Fromlevel.ID;
                        SubActivity.Attributes.Append(attribute);
                    }

                    if (tmp.ForcedStart != null)
                    {
                        attribute = Document.CreateAttribute("ForcedStart");
                        attribute.Value = tmp.ForcedStart.ToString();
                        SubActivity.Attributes.Append(attribute);
                    }

                    attribute = Document.CreateAttribute("identificador");
                    attribute.Value = tmp.identificador;
                    SubActivity.Attributes.Append(attribute);

                    attribute = Document.CreateAttribute("GlobalId");
                    attribute.Value = tmp.GlobalId.ToString();
                    SubActivity.Attributes.Append(attribute);

                    attribute = Document.CreateAttribute("Name");
                    attribute.Value = tmp.Name;
                    SubActivity.Attributes.Append(attribute);

                    SubActivities.AppendChild(SubActivity);
                }
            }
            /*Quantities*/

            XmlNode Quantity = Document.CreateElement("Quantities");
            ActivityNode.AppendChild(Quantity);

            for (int i = 0; i < Quantities.Count; i++)
            {
                Quantities[i].Save(Document, Quantity);
            }
            Parent.AppendChild(ActivityNode);
        }


        public static ActivityNode FromXml(XmlNode Node, BindingList<Responsible> Responsibles, ObservableCollection<Phase> Phases, ObservableCollection<Area> Areas, ObservableCollection<DLevel> Levels, ObservableCollection<Zone> Zones, Dictionary<string, Resource> Resources, List<Calendario> Calendars, ObservableCollection<Department> Departmenst)
        {
            // Attributes are read through fields where side effects are not wanted and through
            // setters where they are needed.
            ActivityNode result = new ActivityNode();

            XmlAttribute attribute = Node.Attributes["actualcost"];
            if (attribute != null)
                result.actualcost = (double.Parse(attribute.Value));

            attribute = Node.Attributes["billingprice"];
            if (attribute != null)
                result.billingprice = (double.Parse(attribute.Value));

            attribute = Node.Attributes["color"];
            if (attribute != null)
                result.Color = (Color)ColorConverter.ConvertFromString(attribute.Value);

            attribute = Node.Attributes["conditionedduration"];
            if (attribute != null)
                result.conditionedduration = (bool.Parse(attribute.Value));

            attribute = Node.Attributes["DurationConditioned"];
            if (attribute != null)
                result.DurationConditioned = (int.Parse(attribute.Value));

            attribute = Node.Attributes["continuous"];
            if (attribute != null)
                result.continuous = (bool.Parse(attribute.Value));

            attribute = Node.Attributes["description"];
            if (attribute != null)
                result.description = attribute.Value;

            attribute = Node.Attributes["repeats"];
            // Repeats is read before duration, so the sub-activities exist when the Duration
            // setter passes the duration on to them.
            if (attribute != null)
                result.Repeats = (int.Parse(attribute.Value));

            attribute = Node.Attributes["duration"];
            // real_duration is assigned first and then recomputed by the Duration setter; a value
            // equal to the current duration is ignored by that setter.
            if (attribute != null)
                result.Duration = result.real_duration = (int.Parse(attribute.Value));

            attribute = Node.Attributes["ForcedStart"];
            if (attribute != null)
                result.ForcedStart = DateTime.Parse(attribute.Value);

            attribute = Node.Attributes["identificador"];
            // Setting Id registers the activity in the shared index, may add an "@(n)" suffix, and
            // renumbers the sub-activity ids.
            if (attribute != null)
                result.Id = attribute.Value;
            
            attribute = Node.Attributes["ProdRate"];
            if (attribute != null && attribute.Value.Trim() != "")
                result.Rendimiento = double.Parse(attribute.Value);
            
            attribute = Node.Attributes["learning"];
            if (attribute != null)
            {
                if (attribute.Value == "Lineal (none)")
                    result.learning = Lanravio.Properties.Resources.Lineal__none_;
                else if (attribute.Value == "Soft")
                    result.learning = Lanravio.Properties.Resources.Soft;
                else if (attribute.Value == "Medium")
                    result.learning = Lanravio.Properties.Resources.Medium;
                else if (attribute.Value == "High")
                    result.learning = Lanravio.Properties.Resources.High;
                else if (attribute.Value == "Very High")
                    result.learning = Lanravio.Properties.Resources.Very_High;
                else if (attribute.Value == "Extreme")
                    result.learning = Lanravio.Properties.Resources.Extreme;
                else
                    result.learning = Lanravio.Properties.Resources.Lineal__none_;
            }

            attribute = Node.Attributes["levelIncreaseType"];
            if (attribute != null)
            {
                if(attribute.Value == "Ascending")
                    result.levelIncreaseType = Lanravio.Properties.Resources.Ascending;
                else if(attribute.Value == "Descending")
                    result.levelIncreaseType = Lanravio.Properties.Resources.Descending;
                else
                    result.levelIncreaseType = Lanravio.Properties.Resources.In_Level;
            }

            attribute = Node.Attributes["Expanded"];
            // Missing attributes fall back to expanded and to the name "No Name".
            result.Expanded = attribute == null ? true : bool.Parse(attribute.Value);

            attribute = Node.Attributes["name"];
            result.name = attribute == null ? "No Name" : attribute.Value;

            attribute = Node.Attributes["link"];
            if (attribute != null)
                result.Link = attribute.Value;

            attribute = Node.Attributes["quantity"];
            if (attribute != null)
                result.quantity = (double.Parse(attribute.Value));

            attribute = Node.Attributes["schedule"];
            if (attribute != null)
                result.schedule = attribute.Value;

            attribute = Node.Attributes["tpcexecuted"];
            if (attribute != null)
                result.Tpcexecuted = (double.Parse(attribute.Value));

            attribute = Node.Attributes["Unit"];
            if (attribute != null)
                result.Unit = attribute.Value;
            
            attribute = Node.Attributes["graphPositionLocked"];
            if (attribute != null)
                result.GraphPositionLocked = (bool.Parse(attribute.Value));

            attribute = Node.Attributes["GraphPositionXLocked"];
            if (attribute != null)
                result.GraphPositionXLocked = (int.Parse(attribute.Value));

            attribute = Node.Attributes["GraphPositionYLocked"];
            if (attribute != null)
                result.GraphPositionYLocked = (int.Parse(attribute.Value));

            // Either positive coordinate forces the lock on, even when the saved flag is false.
            if (result.GraphPositionLocked
                || result.GraphPositionXLocked > 0 || result.GraphPositionYLocked > 0)
                    result.GraphPositionLocked = true;



            attribute = Node.Attributes["graphPositionLockedLinear"];
            if (attribute != null)
                result.GraphPositionLockedLinear = (bool.Parse(attribute.Value));

            attribute = Node.Attributes["GraphPositionXLockedLinear"];
            if (attribute != null)
                result.GraphPositionXLockedLinear = (int.Parse(attribute.Value));

            attribute = Node.Attributes["GraphPositionYLockedLinear"];
            if (attribute != null)
                result.GraphPositionYLockedLinear = (int.Parse(attribute.Value));

            if (result.GraphPositionLockedLinear
                || result.GraphPositionXLockedLinear > 0 || result.GraphPositionYLockedLinear > 0)
                result.GraphPositionLockedLinear = true;

            attribute = Node.Attributes["GlobalId"];
            if (attribute != null)
                result.GlobalId = (int.Parse(attribute.Value));


            attribute = Node.Attributes["BehaviorType"];
            if (attribute != null)
            {
                if (attribute.Value == "Remove")
                    result.BehaviorType = Lanravio.Properties.Resources.Remove;
                else if (attribute.Value == "Temporal")
                    result.BehaviorType = Lanravio.Properties.Resources.Temporal;
                else
                    result.BehaviorType = Lanravio.Properties.Resources.Attach;
            }

            // Older files may lack DurationConditioned; the loaded duration is used instead.
            if (result.conditionedduration && result.DurationConditioned == 0)
            {
                result.DurationConditioned = result.Duration;
            }


            /*Department*/
            object obj = null;
            attribute = Node.Attributes["department"];
            if (attribute != null)
            {
                // Each reference is looked up by ID in the given collection; an unknown ID leaves
                // the property null.
                obj = Departmenst.Where(x => x.ID == attribute.Value).FirstOrDefault();
                result.Department = (Department)obj;
            }


            /*Responsible*/
            attribute = Node.Attributes["responsible"];
            if (attribute != null)
            {
                obj = Responsibles.Where(x => x.ID == attribute.Value).FirstOrDefault();
                result.Responsible = (Responsible)obj;
            }

            /*Phase*/
            attribute = Node.Attributes["phase"];
            if (attribute != null)
            {
                obj = Phases.Where(x => x.ID == attribute.Value).FirstOrDefault();
                result.Phase = (Phase)obj;
            }

            /*Area*/
            attribute = Node.Attributes["area"];
            if (attribute != null)
            {
                obj = Areas.Where(x => x.ID == attribute.Value).FirstOrDefault();
                result.Area = (Area)obj;
            }

            /*Levels*/
            attribute = Node.Attributes["fromlevel"];
            if (attribute != null)
            {
                obj = Levels.Where(x => x.ID == attribute.Value).FirstOrDefault();
                if (obj == null)
                {
                    // Levels are also matched by OriginalID when no current ID matches.
                    obj = Levels.Where(x => x.OriginalID == attribute.Value).FirstOrDefault();
                }
                result.Fromlevel = (DLevel)obj;
            }

            /*Zones*/
            attribute = Node.Attributes["zone"];
            if (attribute != null)
            {
                obj = Zones.Where(x => x.ID == attribute.Value).FirstOrDefault();
                result.Zone = (Zone)obj;
            }

            attribute = Node.Attributes["Calendar"];
            if (attribute != null)
            {
                obj = Calendars.Where(x => x.Name == attribute.Value).FirstOrDefault();
                result.Calendar = (Calendario)obj;
            }

            /*Subactivities*/
            XmlNode sbacts = Node["SubActivities"];
            // Saved sub-activity values are applied only when the loaded repeats created more than
            // one sub-activity.
            if(result.SubActivities.Count > 1)
            {
                var iasa = result.SubActivities.First;
                foreach (XmlNode tmp in sbacts.ChildNodes)
                {
                    attribute = tmp.Attributes["identificador"];
                    if (attribute != null)
                        iasa.Value.identificador = attribute.Value;

                    attribute = tmp.Attributes["Duration"];
                    if (attribute != null)
                        iasa.Value.Duration = (int.Parse(attribute.Value));

                    attribute = tmp.Attributes["GlobalId"];
                    if (attribute != null)
                        iasa.Value.GlobalId = (int.Parse(attribute.Value));

                    attribute = tmp.Attributes["Name"];
                    if (attribute != null)
                        iasa.Value.Name = attribute.Value;
                    
                    attribute = tmp.Attributes["FromLevel"];
                    if (attribute != null && attribute.Value != "")
                    {
                        obj = Levels.Where(x => x.ID == attribute.Value).FirstOrDefault();
                        if (obj != null)
                        {
                            iasa.Value.Fromlevel = (DLevel)obj;
                        }
                    }

                    attribute = tmp.Attributes["ForcedStart"];
                    if (attribute != null && attribute.Value != "")
                        iasa.Value.ForcedStart = DateTime.Parse(attribute.Value);

                    iasa.Value.GraphPositionLocked = result.GraphPositionLocked;

                    iasa.Value.GraphPositionXLocked = result.GraphPositionXLocked;
                    iasa.Value.GraphPositionYLocked = result.GraphPositionYLocked;

                    if (iasa.Value.GraphPositionLocked
                        || iasa.Value.GraphPositionXLocked > 0 || iasa.Value.GraphPositionYLocked > 0)
                        iasa.Value.graphPositionLocked = true;


                    iasa.Value.GraphPositionLockedLinear = result.GraphPositionLockedLinear;

                    iasa.Value.GraphPositionXLockedLinear = result.GraphPositionXLockedLinear;
                    iasa.Value.GraphPositionYLockedLinear = result.GraphPositionYLockedLinear;

                    if (iasa.Value.GraphPositionLockedLinear
                        || iasa.Value.GraphPositionXLockedLinear > 0 || iasa.Value.GraphPositionYLockedLinear > 0)
                        iasa.Value.graphPositionLockedLinear = true;
                    iasa = iasa.Next;
                }
            }

            /*Resources*/
            XmlNode resources = Node["Resources"];

            Resource res;
            foreach (XmlNode tmp in resources.ChildNodes)
            {
                // Resource entries whose ResourceID is not in the dictionary are skipped; matching
                // ones are added with their saved consumption and registered on both sides.
                attribute = tmp.Attributes["ResourceID"];
                if (Resources.ContainsKey(attribute.Value))
                {
                    res = Resources[attribute.Value];
                    attribute = tmp.Attributes["consuption"];
                    result.AddResource(res, double.Parse(attribute.Value), TwoWay: true);
                }
                else
                {
                    Console.WriteLine("");
                }
            }

            return result;

        }

        #endregion

        public bool OverConsumptionByActivity
        {
            get;
            set;
        }

        public bool OverConsumptionByProject
        {
            get;
            set;
        }

        public void UpdateConsumption()
        {
            OnPropertyChanged(() => Quantity);
        }

        public double ComputeExcutedDays(bool recursive = true)
        {
            // Only the last sub-activity recomputes, and it does so for the whole process; other
            // sub-activities return 0.
            if(recursive && IsSubActivity && ParentProcess.SubActivities.Last != null && ParentProcess.SubActivities.Last.Value == this)
            {
                return ParentProcess.ComputeExcutedDays();
            }
            else if(recursive && IsSubActivity)
            {
                return 0;
            }
            // A process computes each sub-activity without recursion and records 0 for itself.
            if (IsProcess)
            {
                foreach(Activity sbact in SubActivities)
                {
                    sbact.ComputeExcutedDays(false);
                }
                return RealExecutedDays = 0;
            }

            double days = 0;
            // Executed working days: 50% of a 4-day activity gives 2. With no gaps or nothing
            // executed, that is the result.
            double dd = (((double)Tpcexecuted) / 100) * Duration;
            int count = Gaps.Count;
            
            if (count == 0 || dd == 0)
                return RealExecutedDays = dd;

            double alpha = GetAlphaLearinig();

            if(alpha < 1)
            {
                // With a learning curve, beta is formed the same way as alpha in ProposedDuration,
                // and the executed days are taken from the curve: duration 4, factor 0.5 and 50%
                // give beta 1.5 and about 2.52 days.
                double beta = -Math.Log10(alpha / duration) / Math.Log10(duration);
                dd = Math.Pow(((Tpcexecuted / 100.0) * duration) / alpha, 1 / beta);
            }

            int p = 0;
            int g = 0;
            // Walks day offsets: a gap adds a calendar day without using work, the continuous-gap
            // window is skipped in one step, and other days use one day of work. With 2 days to go
            // and gaps at offset 1, the result is 3.
            while (dd > 0)
            {
                if (g < count && Gaps[g] == p)
                    g++;
                else if (!Continuous && ContinuousGapStartingIndex <= p && p < ContinuousGapStartingIndex + ContinuousGap)
                {
                    p += ContinuousGap - 1;
                    days += ContinuousGap - 1;
                }
                else
                    dd--;

                days++;
                p++;
            }


            // The last step can leave dd below 0; adding it back keeps the fraction: 1.5 days with
            // a gap at offset 1 gives 3 - 0.5 = 2.5.
            return RealExecutedDays = days + dd;
        }

        private void UpdateProcessQuantities()
        {
            foreach (Activity sbact in SubActivities)
            {
                sbact.quantity = 0;
                for (int i = 0; i < Quantities.Count; i++)
                {
                    // Each sub-activity gets its linked items in full plus the unlinked items
                    // divided by Repeats; a Sign other than "1" subtracts, and a negative total is
                    // set to 0.
                    if (Quantities[i].LinkedSubActivity == sbact || Quantities[i].LinkedSubActivity == null)
                        sbact.quantity += Quantities[i].DoubleValue * (Quantities[i].Sign == "1" ? 1 : -1) / (Quantities[i].LinkedSubActivity == null ? Repeats : 1);
                }
                if (sbact.quantity < 0)
                    sbact.quantity = 0;
            }
        }

        public double QuantitybyIFC
        {
            get
            {
                double quantity = 0;
                for (int i = 0; i < Quantities.Count; i++)
                {
                    // Sign must parse as an integer; the value is multiplied by it, so "-1"
                    // subtracts.
                    quantity += Quantities[i].DoubleValue * int.Parse(Quantities[i].Sign);
                }
                return quantity;
            }
        }

        public double SubActQuantitybyIFC(int index)
        {
            double quantity = 0;
            Activity tmp = this;
            int size;
            if (!IsSubActivity)
            {
                tmp = SubActivities.ElementAt(index);
                size = Quantities.Count;
            }
            else
            {
                size = ParentProcess.Quantities.Count;
            }

            if (tmp == null) 
                return quantity;

            // Items under the shared label count divided by the repeats; items named after this
            // sub-activity's id count in full. An item of 30 under the label with 3 repeats plus 5
            // linked to the second sub-activity gives it 15.
            if (!IsSubActivity)
            {
                for (int i = 0; i < size; i++)
                {
                    if (Quantities[i].LinkedSubActivityName == DefaultSubActivityLabel)
                    {
                        quantity += Quantities[i].DoubleValue * int.Parse(Quantities[i].Sign) / Repeats;
                    }
                    else if (Quantities[i].LinkedSubActivityName == tmp.Id)
                    {
                        quantity += Quantities[i].DoubleValue * int.Parse(Quantities[i].Sign);
                    }
                }
            }
            else
            {
                for (int i = 0; i < size; i++)
                {
                    if (ParentProcess.Quantities[i].LinkedSubActivityName == DefaultSubActivityLabel)
                    {
                        quantity += ParentProcess.Quantities[i].DoubleValue * int.Parse(ParentProcess.Quantities[i].Sign) / ParentProcess.Repeats;
                    }
                    else if (ParentProcess.Quantities[i].LinkedSubActivityName == tmp.Id)
                    {
                        quantity += ParentProcess.Quantities[i].DoubleValue * int.Parse(ParentProcess.Quantities[i].Sign);
                    }
                }
            }
            return quantity;
        }

        public int GetSubActIndex(Activity sbact)
        {
            int index = -1;
            if (sbact == null)
                return index;
            // Matches by Id among the parent's sub-activities; returns -1 for null or when no
            // match is found.
            for (int i = 0; i < sbact.ParentProcess.SubActivities.Count; i++)
            {
                if (sbact.ParentProcess.SubActivities.ElementAt(i).Id == sbact.Id)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        public Activity GetSubActivity(int index)
        {
            // Returns null for non-processes (Repeats 1) and for indexes at or beyond Repeats.
            return Repeats == 1 || index >= Repeats ? null : SubActivities.ElementAt(index);
        }

        public double GetTotalQuantityAtDay(DateTime day)
        {
            double quantity = 0;
            for (int i = 0; i < Quantities.Count; i++)
            {
                // Shared items spread evenly over the repeats; linked items count fully, but only
                // on days inside their sub-activity's start-to-finish range, so non-shared items
                // need a LinkedSubActivity.
                if (Quantities[i].LinkedSubActivityName == DefaultSubActivityLabel)
                    quantity += Quantities[i].DoubleValue * int.Parse(Quantities[i].Sign) / repeats;
                else if (Quantities[i].LinkedSubActivity.StartDate <= day && day < Quantities[i].LinkedSubActivity.FinishDate)
                    quantity += Quantities[i].DoubleValue * int.Parse(Quantities[i].Sign);
            }
            return quantity;
        }

        public PropertyItemAssignment AddQuantity(CPropertyItem PropertyItem, bool AsUnit, bool IsZero)
        {
            bool isAdded = false;

            PropertyItemAssignment toReturn = null;

            // An item for the same model entity is updated in place instead of being added again.
            for (int i = 0; i < Quantities.Count && !isAdded; i++)
                if (Quantities[i].PropertyItem.Entity == PropertyItem.Entity)
                {
                    Quantities[i].PropertyItem = PropertyItem;
                    Quantities[i].IsUnity = AsUnit;
                    Quantities[i].IsZero = IsZero;
                    Quantities[i].DisplayActivity = this;
                    isAdded = true;
                    toReturn = Quantities[i];
                }

            if (!isAdded && !Quantities.Contains(toReturn))
            {
                // A new item is added with this activity as its display owner, and the totals and
                // cost are refreshed.
                Quantities.Add(toReturn = new PropertyItemAssignment(PropertyItem) { IsUnity = AsUnit, IsZero = IsZero, DisplayActivity = this });
                OnPropertyChanged(() => TotalQuantity);
                OnPropertyChanged(() => TotalCost);
                                    OnPropertyChanged(() => QuantitybyIFC);

            }

            if (isAdded && Quantities.Contains(toReturn))
            {
                Quantities[Quantities.IndexOf(toReturn)].Name = toReturn.Name;
                Quantities[Quantities.IndexOf(toReturn)].DoubleValue = toReturn.DoubleValue;
                Quantities[Quantities.IndexOf(toReturn)].IsChanged = false;
            }

            // The IFC GlobalId is copied when the entity is an IIfcObject, and is null otherwise.
            var globalId = (PropertyItem.Entity as IIfcObject)?.GlobalId;
            toReturn.GlobalId = globalId.HasValue ? (string)globalId.Value : null;
            
            return toReturn;
        }
        
        public void QuantityChanged(bool total = false)
        {
            PropertyItemAssignment val = Quantities.LastOrDefault();
            // The last item added may not have an owner yet, so this activity is set as its
            // DisplayActivity.
            if (val != null && val.DisplayActivity == null)
                val.DisplayActivity = this;

            if (total)
            {
                ComputeExcutedDays();
                OnPropertyChanged("ProposedDuration");
            }
            
            OnPropertyChanged(() => TotalQuantity);
            OnPropertyChanged(() => Quantity);
            OnPropertyChanged(() => QttyPending);
            OnPropertyChanged(() => TotalCost);
            OnPropertyChanged(() => QuantitybyIFC);
        }

        public List<string> GetSubActivityList()
        {
            List<string> list = new List<string>();
            list.Add(DefaultSubActivityLabel);
            foreach (Activity act in SubActivities)
            {
                list.Add(act.Id);
            }
            return list;
        }

        public bool ContainsDate(DateTime date)
        {
            // A date belongs to the activity when it lies in [StartDate, FinishDate), is a working
            // day and is not in a continuous gap.
            return date >= StartDate && date < FinishDate && !IsMarked(date) && !IsInContiniousGap(date);
        }
    }
}
