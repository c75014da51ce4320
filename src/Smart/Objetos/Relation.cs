/*
 * Models a dependency between two schedule activities of type FS, SS, SF or FF, with a delay, work
 * units and progress percentages for each end. Value setters clamp their input, copy it into the
 * other relations of a group, and, unless LockUpdate is set, ask the target's parent process (or
 * the target itself) to recalculate. CalculateOffset and the WIP methods turn a progress
 * percentage into a minimum number of work units along a learning curve built from
 * GetAlphaLearinig and Duration, then combine it with the set work, the delay and the activity's
 * gaps. A leader made by SetAsLeader holds the group list; Save writes it with its members nested
 * as XML, and FromXml rebuilds a single relation from those attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;

namespace Smart.Objetos
{
    public class Relation
    {
        /// <summary>
        /// Receives the relation and the name of the changed property; it is raised only by the
        /// Type setter, with "Type".
        /// </summary>
        public delegate void RelationChangedHandler(Relation Relation, string Porperty);
        public event RelationChangedHandler RelationChanged;

        public enum RType
        {
            FS, SS, SF, FF
        }

        public Activity FromActivity { get; set; }
        public Activity ToActivity { get; set; }
        public string Duplicated { get; set; }

        private int workFromActivity, workToActivity;
        /// <summary>
        /// These backing fields are public, so direct writes skip the clamping, group copy and
        /// update that the properties perform.
        /// </summary>
        public float progressFromActivity, progressToActivity;

        public int WorkFromActivity
        {
            get { return workFromActivity; }
            set
            {
                // A value above FromActivity.Duration is dropped with no change or update;
                // negatives become 0. With Duration 10, 12 is ignored and -3 is stored as 0.
                if (value > FromActivity.Duration) { return; }
                workFromActivity = value < 0 ? 0 : value;
                // Writes the backing field of every group member whose own RelationGroup is null,
                // which skips the leader, so members are not re-clamped and raise no update of
                // their own.
                if (RelationGroup != null) { for (int i = 0; i < RelationGroup.Count; i++) { if (RelationGroup[i].RelationGroup == null) { RelationGroup[i].workFromActivity = workFromActivity; } } }
                // The update goes to ToActivity.ParentProcess when there is one, otherwise to
                // ToActivity; UpdateType and SetLockUpdate suppress it through LockUpdate.
                if (!LockUpdate) { (ToActivity.ParentProcess != null ? ToActivity.ParentProcess : ToActivity).RaiseUpdate(); }
            }
        }
        /// <summary>
        /// UpdateType sets each Is* flag and Dec* decoration pair: the flag is false and the text
        /// struck through for values that do not apply to the relation type.
        /// </summary>
        public Boolean IsWorkFromActivity { get; set; }
        public TextDecorationCollection DecWorkFromActivity { get; set; }

        public int WorkToActivity
        {
            get { return workToActivity; }
            set
            {
                // Same rules as WorkFromActivity, checked against ToActivity.Duration.
                if (value > ToActivity.Duration) { return; }
                workToActivity = value < 0 ? 0 : value;
                if (RelationGroup != null) { for (int i = 0; i < RelationGroup.Count; i++) { if (RelationGroup[i].RelationGroup == null) { RelationGroup[i].workToActivity = workToActivity; } } }
                if (!LockUpdate) { (ToActivity.ParentProcess != null ? ToActivity.ParentProcess : ToActivity).RaiseUpdate(); }
            }
        }
        public Boolean IsWorkToActivity { get; set; }
        public TextDecorationCollection DecWorkToActivity { get; set; }

        public Boolean IsLeader
        {
            get
            {
                // Only SetAsLeader creates the list, so only a leader reports true.
                return RelationGroup != null;
            }
        }

        public float ProgressFromActivity
        {
            get { return progressFromActivity; }
            set
            {
                // Clamped to 0..100: 130 is stored as 100 and -5 as 0.
                progressFromActivity = value < 0 ? 0 : value > 100 ? 100 : value;
                if (RelationGroup != null) { for (int i = 0; i < RelationGroup.Count; i++) { if (RelationGroup[i].RelationGroup == null) { RelationGroup[i].progressFromActivity = progressFromActivity; } } }
                if (!LockUpdate) { (ToActivity.ParentProcess != null ? ToActivity.ParentProcess : ToActivity).RaiseUpdate(); }
            }
        }
        public Boolean IsProgressFromActivity { get; set; }
        public TextDecorationCollection DecProgressFromActivity { get; set; }

        public float ProgressToActivity
        {
            get { return progressToActivity; }
            set
            {
                progressToActivity = value < 0 ? 0 : value > 100 ? 100 : value;
                if (RelationGroup != null) { for (int i = 0; i < RelationGroup.Count; i++) { if (RelationGroup[i].RelationGroup == null) { RelationGroup[i].progressToActivity = progressToActivity; } } }
                if (!LockUpdate) { (ToActivity.ParentProcess != null ? ToActivity.ParentProcess : ToActivity).RaiseUpdate(); }
            }
        }
        public Boolean IsProgressToActivity { get; set; }
        public TextDecorationCollection DecProgressToActivity { get; set; }

        private int delay;
        public int Delay
        {
            get { return delay; }
            set
            {
                // Only FS keeps a negative delay; the other types clamp to 0, so -2 stays -2 on FS
                // and becomes 0 on SS.
                delay = type == RType.FS ? value : value < 0 ? 0 : value;
                if (RelationGroup != null) { for (int i = 0; i < RelationGroup.Count; i++) { if (RelationGroup[i].RelationGroup == null) { RelationGroup[i].delay = delay; } } }
                if (!LockUpdate) { (ToActivity.ParentProcess != null ? ToActivity.ParentProcess : ToActivity).RaiseUpdate(); }
            }
        }
        public Boolean IsMax { get; set; }
        /// <summary>
        /// IsMax picks Math.Max(work, minimum) in the offset calculations and IsSum picks work +
        /// minimum; both read the same flag.
        /// </summary>
        public Boolean IsSum { get { return !IsMax; } set { IsMax = !value; } }

        // UI
        public Boolean FromActivityIsProcess { get { return FromActivity.Repeats != 1; } }
        /// <summary>
        /// A Repeats count other than 1 marks the activity as a process, and these flags and the
        /// type strings below follow from it.
        /// </summary>
        public Boolean ToActivityIsProcess { get { return ToActivity.Repeats != 1; } }

        public string FromActivityType { get { return FromActivityIsProcess ? "Process" : "Activity"; } }
        public string ToActivityType { get { return ToActivityIsProcess ? "Process" : "Activity"; } }

        private int fromSubActivity;
        public int FromSubActivity
        {
            get { return fromSubActivity; }
            set
            {
                // Keeps the one-based index in 1..FromActivity.Repeats: with Repeats 4, a value of
                // 7 becomes 4 and 0 becomes 1.
                if (value < 1) { fromSubActivity = 1; }
                else if (value > FromActivity.Repeats) { fromSubActivity = FromActivity.Repeats; }
                else { fromSubActivity = value; }
            }
        }
        private int toSubActivity;
        public int ToSubActivity
        {
            get { return toSubActivity; }
            set
            {
                // Clamps to 1..ToActivity.Repeats; an over-range value is passed back through the
                // property as Repeats, which then lands in the last branch.
                if (value < 1) { toSubActivity = 1; }
                else if (value > ToActivity.Repeats) { ToSubActivity = ToActivity.Repeats; }
                else { toSubActivity = value; }
            }
        }
        private RType type;
        /// <summary>
        /// While true, the value setters skip RaiseUpdate.
        /// </summary>
        bool LockUpdate;
        /// <summary>
        /// Lets callers batch several value changes without a recalculation after each one.
        /// </summary>
        public void SetLockUpdate(bool lockUpdate)
        {
            LockUpdate = lockUpdate;
        }

        public RType Type
        {
            get { return type; }
            set
            {
                // The new type is stored before UpdateType, because UpdateType and the Delay
                // setter branch on it.
                type = value;
                // UpdateType ends by clearing LockUpdate, so a lock set through SetLockUpdate does
                // not outlast a type change.
                UpdateType();
                RelationChanged?.Invoke(this, "Type");
                (ToActivity.ParentProcess != null ? ToActivity.ParentProcess : ToActivity).RaiseUpdate(true);
            }
        }

        /// <summary>
        /// Resets the delay, then zeroes and disables the values that do not apply: SS keeps only
        /// the From values, FF only the To values, SF keeps both and FS neither.
        /// </summary>
        void UpdateType()
        {
            // Locked so that the resets below, which go through the setters, do not each trigger a
            // recalculation.
            LockUpdate = true;

            Delay = 0;

            if (type == RType.SS) // INICIO-INICIO
            {
                WorkToActivity = 0;
                IsWorkToActivity = false;
                DecWorkToActivity = TextDecorations.Strikethrough;
                ProgressToActivity = 0;
                IsProgressToActivity = false;
                DecProgressToActivity = TextDecorations.Strikethrough;
                IsWorkFromActivity = true;
                DecWorkFromActivity = null;
                IsProgressFromActivity = true;
                DecProgressFromActivity = null;
            }
            else if (type == RType.FF) // FINAL-FINAL
            {
                WorkFromActivity = 0;
                IsWorkFromActivity = false;
                DecWorkFromActivity = TextDecorations.Strikethrough;
                ProgressFromActivity = 0;
                IsProgressFromActivity = false;
                DecProgressFromActivity = TextDecorations.Strikethrough;
                IsWorkToActivity = true;
                DecWorkToActivity = null;
                IsProgressToActivity = true;
                DecProgressToActivity = null;
            }
            else if (type == RType.SF) // INICIO-FINAL
            {
                IsWorkFromActivity = true;
                DecWorkFromActivity = null;
                IsProgressFromActivity = true;
                DecProgressFromActivity = null;
                IsWorkToActivity = true;
                DecWorkToActivity = null;
                IsProgressToActivity = true;
                DecProgressToActivity = null;
            }
            else if (type == RType.FS) // FINAL-INICIO
            {
                WorkToActivity = 0;
                IsWorkToActivity = false;
                DecWorkToActivity = TextDecorations.Strikethrough;
                ProgressToActivity = 0;
                IsProgressToActivity = false;
                DecProgressToActivity = TextDecorations.Strikethrough;

                WorkFromActivity = 0;
                IsWorkFromActivity = false;
                DecWorkFromActivity = TextDecorations.Strikethrough;
                ProgressFromActivity = 0;
                IsProgressFromActivity = false;
                DecProgressFromActivity = TextDecorations.Strikethrough;
            }

            // Gives every other group member the same type and reruns its UpdateType; the members
            // have no group list, so this does not recurse further.
            if (RelationGroup != null) { for (int i = 0; i < RelationGroup.Count; i++) { if (RelationGroup[i] != this) { RelationGroup[i].type = type; RelationGroup[i].UpdateType(); } } }
            LockUpdate = false;
        }
        /// <summary>
        /// Ungrouped relations show the activity Id, indented by four spaces for a sub-activity; a
        /// leader shows "Id - ALL". ToId follows the same rules.
        /// </summary>
        public string FromId { get { return !(RelationGroup != null) ? (FromActivity.IsSubActivity ? "    " : "") + FromActivity.Id : FromActivity.Id + " - ALL"; } }
        public string ToId { get { return !(RelationGroup != null) ? (ToActivity.IsSubActivity ? "    " : "") + ToActivity.Id : ToActivity.Id + " - ALL"; } }

        public Relation(Activity FromActivity, Activity ToActivity, RType Type, float ProgressFA = 0, float ProgressTA = 0)
        {
            this.FromActivity = FromActivity; this.ToActivity = ToActivity; this.type = Type;

            // UpdateType is skipped only when both ends are sub-activities of the same parent
            // process, in which case the Is* flags and Dec* decorations keep their defaults.
            if (!FromActivity.IsSubActivity || !ToActivity.IsSubActivity || FromActivity.ParentProcess != ToActivity.ParentProcess) { UpdateType(); }

            // This runs after UpdateType and overwrites its resets, so ProgressFA and ProgressTA
            // are kept even for types that zero progress, for example FS.
            delay = 0; workFromActivity = 0; workToActivity = 0; progressFromActivity = ProgressFA; progressToActivity = ProgressTA; IsMax = true;
            // The relation registers itself with both ends as soon as it is constructed.
            FromActivity.AddSuccessor(this); ToActivity.AddPredeccessor(this);
            // A new relation is ungrouped, is its own leader and is named "From 1 to 1".
            RelationGroup = null; GroupLeader = this; SetName(1, 1);
        }

        /// <summary>
        /// Used only by CloneRelation's object initializer, which sets fields directly without
        /// UpdateType.
        /// </summary>
        private Relation() { }

        // GROUP
        public List<Relation> RelationGroup;
        /// <summary>
        /// Points to the group's leader; it is the relation itself when standalone or a leader, and
        /// SetName can redirect it.
        /// </summary>
        public Relation GroupLeader;

        /// <summary>
        /// Requires SetAsLeader first; before that RelationGroup is null and Add throws.
        /// </summary>
        public void AddToGroup(Relation Relation)
        {
            RelationGroup.Add(Relation);
        }

        string Name;
        /// <summary>
        /// Builds the text returned by ToString and saved as Name; passing a leader also links this
        /// relation to it.
        /// </summary>
        public void SetName(int From, int To, Relation GroupLeader = null)
        {
            Name = "From " + From + " to " + To;
            if (GroupLeader != null) { this.GroupLeader = GroupLeader; }
        }
        /// <summary>
        /// The leader adds itself to its own list, and because its RelationGroup is not null the
        /// setters' copy loops skip it.
        /// </summary>
        public void SetAsLeader()
        {
            Name = "From ALL to ALL"; GroupLeader = this;
            RelationGroup = new List<Relation>();
            AddToGroup(this);
        }

        public Boolean IsCritical;
        /// <summary>
        /// Returns the offset in work units for the successor: SS and FF add the delay to the work
        /// needed on one side and shift the result past gaps; SF and FS use the delay alone.
        /// </summary>
        public int CalculateOffset()
        {
            int Offset = 0;
            // DEPENDIENDO DEL TIPO
            if (Type == RType.SS)
            {
                // The curve is progress(t) = step * t^Learning, with the exponent chosen so that
                // progress reaches 1 at t = Duration; for Duration 10 and an alpha of 1, step is
                // 0.1 and Learning is 1 (linear).
                double step = FromActivity.GetAlphaLearinig() / FromActivity.Duration;
                double Learning = -Math.Log10(step) / Math.Log10(FromActivity.Duration);
                // When the exponent is NaN, zero or negative, a linear curve with exponent 1 is
                // used.
                if (!(Learning > 0)) Learning = 1;
                // Inverts the curve to find the units needed to reach ProgressFromActivity; with
                // the linear example, 50% gives 0.5/0.1 = 5. Rounding to four places before
                // Ceiling keeps a value such as 5.00000001 from becoming 6.
                int Minimo = (int)Math.Ceiling(Math.Round(Math.Pow((ProgressFromActivity / 100) / step, 1f / Learning), 4));
                // With Work 3 and Minimo 5, IsMax gives 5 and the sum gives 8.
                int ToWork = IsMax ? Math.Max(WorkFromActivity, Minimo) : WorkFromActivity + Minimo;
                // For a non-continuous activity with a positive ContinuousGap, work that passes
                // ContinuousGapStartingIndex is pushed by the gap length: index 4, gap 2 and
                // ToWork 5 give 7.
                if (!FromActivity.Continuous && FromActivity.ContinuousGap > 0)
                {
                    if (ToWork > FromActivity.ContinuousGapStartingIndex)
                    {
                        ToWork += FromActivity.ContinuousGap;
                    }
                }
                Offset += Delay + ToWork;

                if (FromActivity.Gaps.Count == 0) { return Offset; }
                // Walks the indices from 0 up to the growing Offset, and each gap it meets adds
                // one unit. Offset 5 with Gaps [2, 6] becomes 6 at i = 2 and 7 at i = 6. j
                // advances only on an exact match, so the gaps must be in ascending order to be
                // counted.
                for (int j = 0, i = 0; i <= Offset && FromActivity.Gaps.Count > j; i++) { if (FromActivity.Gaps[j] == i) { j++; Offset++; } }
            }
            else if (Type == RType.FF)
            {
                double step = ToActivity.GetAlphaLearinig() / ToActivity.Duration;
                double Learning = -Math.Log10(step) / Math.Log10(ToActivity.Duration);
                if (!(Learning > 0)) Learning = 1;
                // Counts back from the end of ToActivity the work left at ProgressToActivity: with
                // the linear example, 80% gives 10 - 0.2/0.1 = 8.
                int Minimo = (int)Math.Ceiling(Math.Round(ToActivity.Duration - Math.Pow((1 - ProgressToActivity / 100) / step, 1f / Learning), 4));
                Offset += Delay + (IsMax ? Math.Max(WorkToActivity, Minimo) : WorkToActivity + Minimo);

                if (ToActivity.Gaps.Count == 0) { return Offset; }
                for (int j = 0, i = 0; i <= Offset && ToActivity.Gaps.Count > j; i++)
                {
                    if (ToActivity.Gaps[j] == i)
                    {
                        j++;
                        // A gap shifts the FF offset only on a continuous activity or past the
                        // index ContinuousGapStartingIndex + ContinuousGap.
                        if (ToActivity.Continuous || i > ToActivity.ContinuousGapStartingIndex + ToActivity.ContinuousGap)
                        {
                            Offset++;
                        }
                    }
                }
            }
            else if (Type == RType.SF)
            {
                // SF and FS offsets are the delay alone, which for FS may be negative.
                Offset += Delay;
            }
            else if (Type == RType.FS)
            {
                Offset += Delay;
            }
            return Offset;
        }

        /// <summary>
        /// Steps forward a day at a time, counting only days that ToActivity.IsMarked rejects,
        /// until Wip days are counted, and returns the day after the last counted one. A Wip of 0
        /// or less returns FromDate unchanged; with Wip 2 from Monday and Tuesday marked, it
        /// returns Thursday.
        /// </summary>
        public DateTime CalculateOffsetBack(DateTime FromDate, int Wip)
        {
            int Off = 0;
            while (Off != Wip && Wip > 0)
            {
                if (!ToActivity.IsMarked(FromDate)) { Off++; }
                FromDate = FromDate.AddDays(1);
            }
            return FromDate;
        }

        public DateTime CalculateOffsetForw(DateTime FromDate, int Wip, bool WithNegative = false)
        {
            // DateTime.MinValue passes through unchanged.
            if (FromDate == DateTime.MinValue) { return FromDate; }
            int Off = 0;
            // The step direction follows the sign of Wip, and a negative Wip only walks backward
            // when WithNegative is set.
            int add = Math.Sign(Wip);
            // With WithNegative the first day examined is next to FromDate rather than FromDate
            // itself, and the back-step after the loop lands on the last counted day instead of
            // the day after it.
            if (WithNegative) { FromDate = FromDate.AddDays(add); }

            // The bitwise | binds tighter than &&, so this reads Off != Wip && (Wip > 0 |
            // WithNegative).
            while (Off != Wip && Wip > 0 | WithNegative)
            {
                if (!FromActivity.IsMarked(FromDate)) { Off += add; }
                FromDate = FromDate.AddDays(add);
            }

            if (WithNegative) { FromDate = FromDate.AddDays(-add); }
            return FromDate;
        }

        /// <summary>
        /// Adds the From-side units for SS and SF and the To-side units for FF and SF, so SF counts
        /// both sides; the To side inverts the curve from the start, like the From side.
        /// </summary>
        public int WIP()
        {
            int Offset = 0;
            // DEPENDIENDO DEL TIPO
            if (Type == RType.SS || Type == RType.SF)
            {
                double step = FromActivity.GetAlphaLearinig() / FromActivity.Duration;
                double Learning = -Math.Log10(step) / Math.Log10(FromActivity.Duration);
                if (!(Learning > 0)) Learning = 1;
                int Minimo = (int)Math.Ceiling(Math.Round(Math.Pow((ProgressFromActivity / 100) / step, 1f / Learning), 4));
                Offset += IsMax ? Math.Max(WorkFromActivity, Minimo) : WorkFromActivity + Minimo;
            }
            if (Type == RType.FF || Type == RType.SF)
            {
                double step = ToActivity.GetAlphaLearinig() / ToActivity.Duration;
                double Learning = -Math.Log10(step) / Math.Log10(ToActivity.Duration);
                if (!(Learning > 0)) Learning = 1;
                int Minimo = (int)Math.Ceiling(Math.Round(Math.Pow((ProgressToActivity / 100) / step, 1f / Learning), 4));
                Offset += IsMax ? Math.Max(WorkToActivity, Minimo) : WorkToActivity + Minimo;
            }
            return Offset;
        }

        /// <summary>
        /// The From-side part of WIP alone; 0 for FF and FS.
        /// </summary>
        public int WIPFrom()
        {
            int Offset = 0;
            // DEPENDIENDO DEL TIPO
            if (Type == RType.SS || Type == RType.SF)
            {
                double step = FromActivity.GetAlphaLearinig() / FromActivity.Duration;
                double Learning = -Math.Log10(step) / Math.Log10(FromActivity.Duration);
                if (!(Learning > 0)) Learning = 1;
                int Minimo = (int)Math.Ceiling(Math.Round(Math.Pow((ProgressFromActivity / 100) / step, 1f / Learning), 4));
                Offset += IsMax ? Math.Max(WorkFromActivity, Minimo) : WorkFromActivity + Minimo;
            }
            return Offset;
        }

        /// <summary>
        /// The To-side units for FF and SF, counted back from the end of ToActivity as in
        /// CalculateOffset's FF branch; 0 for SS and FS.
        /// </summary>
        public int WIPTo()
        {
            int Offset = 0;
            // DEPENDIENDO DEL TIPO
            if (Type == RType.FF || Type == RType.SF)
            {
                double step = ToActivity.GetAlphaLearinig() / ToActivity.Duration;
                double Learning = -Math.Log10(step) / Math.Log10(ToActivity.Duration);
                if (!(Learning > 0)) Learning = 1;
                int Minimo = (int)Math.Ceiling(Math.Round(ToActivity.Duration - Math.Pow((1 - ProgressToActivity / 100) / step, 1f / Learning), 4));
                Offset += IsMax ? Math.Max(WorkToActivity, Minimo) : WorkToActivity + Minimo;
            }
            return Offset;
        }

        /// <summary>
        /// Retargets a relation that ends on a process to the process's first sub-activity; only
        /// the reference changes, and the relation is not registered with the new target here.
        /// </summary>
        public void CorrectRelation()
        {
            if (ToActivity != null)
            {
                if (ToActivity.IsProcess)
                {
                    ToActivity = ToActivity.SubActivities.First.Value;
                }
            }
        }

        /// <summary>
        /// Copies type and values by field without UpdateType, so the clone's Is* flags and Dec*
        /// decorations keep their defaults. The clone is registered with the given ends, starts
        /// ungrouped and is named "From 1 to 1".
        /// </summary>
        public Relation CloneRelation(Activity FromActivity, Activity ToActivity)
        {
            Relation Relation = new Relation
            {
                FromActivity = FromActivity, ToActivity = ToActivity, type = Type, delay = delay,
                workFromActivity = workFromActivity, workToActivity = workToActivity, progressFromActivity = progressFromActivity,
                progressToActivity = progressToActivity, IsMax = IsMax
            };
            Relation.FromActivity.AddSuccessor(Relation);
            Relation.ToActivity.AddPredeccessor(Relation);
            Relation.RelationGroup = null; Relation.GroupLeader = Relation; Relation.SetName(1, 1);
            return Relation;
        }

        public override string ToString()
        {
            // Name comes from SetName, SetAsLeader or the XML Name attribute.
            return Name;
        }

        public void Save(XmlDocument Document, XmlNode Parent)
        {
            // Relations whose two ends share an Id are not written.
            if (FromActivity.Id == ToActivity.Id) { return; }
            XmlNode Node = Document.CreateElement("Relation"); Parent.AppendChild(Node);

            XmlAttribute atributo_Delay = Document.CreateAttribute("delay"); atributo_Delay.Value = Delay.ToString(); Node.Attributes.Append(atributo_Delay);
            // The activities are stored through their ToString text, which FromXml uses as the
            // dictionary key.
            if (FromActivity != null) { XmlAttribute atributo_FromActivity = Document.CreateAttribute("FromActivity"); atributo_FromActivity.Value = FromActivity.ToString(); Node.Attributes.Append(atributo_FromActivity); }
            XmlAttribute atributo_IsMax = Document.CreateAttribute("IsMax"); atributo_IsMax.Value = IsMax.ToString(); Node.Attributes.Append(atributo_IsMax);
            if (Name != null) { XmlAttribute atributo_Name = Document.CreateAttribute("Name"); atributo_Name.Value = Name.ToString(); Node.Attributes.Append(atributo_Name); }
            XmlAttribute atributo_ProgressFromActivity = Document.CreateAttribute("ProgressFromActivity"); atributo_ProgressFromActivity.Value = ProgressFromActivity.ToString(); Node.Attributes.Append(atributo_ProgressFromActivity);
            XmlAttribute atributo_ProgressToActivity = Document.CreateAttribute("ProgressToActivity"); atributo_ProgressToActivity.Value = ProgressToActivity.ToString(); Node.Attributes.Append(atributo_ProgressToActivity);
            if (ToActivity != null) { XmlAttribute atributo_ToActivity = Document.CreateAttribute("ToActivity"); atributo_ToActivity.Value = ToActivity.ToString(); Node.Attributes.Append(atributo_ToActivity); }
            XmlAttribute atributo_Type = Document.CreateAttribute("Type"); atributo_Type.Value = Type.ToString(); Node.Attributes.Append(atributo_Type);
            XmlAttribute atributo_workFromActivity = Document.CreateAttribute("workFromActivity"); atributo_workFromActivity.Value = workFromActivity.ToString(); Node.Attributes.Append(atributo_workFromActivity);
            XmlAttribute atributo_workToActivity = Document.CreateAttribute("workToActivity"); atributo_workToActivity.Value = workToActivity.ToString(); Node.Attributes.Append(atributo_workToActivity);

            // Only the leader writes its members, each as a child Relation element nested inside
            // its own node.
            if (RelationGroup != null && GroupLeader == this) { for (int i = 0; i < RelationGroup.Count; i++) { if (RelationGroup[i] != this) { RelationGroup[i].Save(Document, Node); } } }
        }

        /// <summary>
        /// Looks up each end first in Activities and then in SubActivities and returns null when
        /// neither has it. The FromActivity, ToActivity and Type attributes must be present,
        /// because their Value is read without a null check.
        /// </summary>
        public static Relation FromXml(XmlNode Node, Dictionary<string, ActivityNode> Activities, Dictionary<string, Activity> SubActivities)
        {
            XmlAttribute XmlAttribute_FromActivity = Node.Attributes["FromActivity"];
            Activity FromActivity;
            if (Activities.ContainsKey(XmlAttribute_FromActivity.Value)) { FromActivity = Activities[XmlAttribute_FromActivity.Value]; } else if (SubActivities.ContainsKey(XmlAttribute_FromActivity.Value)) { FromActivity = SubActivities[XmlAttribute_FromActivity.Value]; } else { return null; }

            XmlAttribute XmlAttribute_ToActivity = Node.Attributes["ToActivity"];
            Activity ToActivity;
            if (Activities.ContainsKey(XmlAttribute_ToActivity.Value)) { ToActivity = Activities[XmlAttribute_ToActivity.Value]; } else if (SubActivities.ContainsKey(XmlAttribute_ToActivity.Value)) { ToActivity = SubActivities[XmlAttribute_ToActivity.Value]; } else { return null; }

            XmlAttribute XmlAttribute_RType = Node.Attributes["Type"];
            RType Type = (RType)Enum.Parse(typeof(RType), XmlAttribute_RType.Value);

            // The constructor runs UpdateType for the parsed type and registers the relation with
            // both ends before the optional values are applied.
            Relation Relation = new Relation(FromActivity, ToActivity, Type);

            // Delay and the progress values go through their setters and are clamped, while the
            // work values are written to the fields without the Duration check.
            XmlAttribute XmlAttribute_Delay = Node.Attributes["delay"]; if (XmlAttribute_Delay != null) { Relation.Delay = int.Parse(XmlAttribute_Delay.Value); }
            XmlAttribute XmlAttribute_IsMax = Node.Attributes["IsMax"]; if (XmlAttribute_IsMax != null) { Relation.IsMax = bool.Parse(XmlAttribute_IsMax.Value); }
            XmlAttribute XmlAttribute_ProgressFromActivity = Node.Attributes["ProgressFromActivity"]; if (XmlAttribute_ProgressFromActivity != null) { Relation.ProgressFromActivity = float.Parse(XmlAttribute_ProgressFromActivity.Value); }
            XmlAttribute XmlAttribute_ProgressToActivity = Node.Attributes["ProgressToActivity"]; if (XmlAttribute_ProgressToActivity != null) { Relation.ProgressToActivity = float.Parse(XmlAttribute_ProgressToActivity.Value); }
            XmlAttribute XmlAttribute_WorkFromActivity = Node.Attributes["workFromActivity"]; if (XmlAttribute_WorkFromActivity != null) { Relation.workFromActivity = int.Parse(XmlAttribute_WorkFromActivity.Value); }
            XmlAttribute XmlAttribute_WorkToActivity = Node.Attributes["workToActivity"]; if (XmlAttribute_WorkToActivity != null) { Relation.workToActivity = int.Parse(XmlAttribute_WorkToActivity.Value); }
            XmlAttribute XmlAttribute_Name = Node.Attributes["Name"]; if (XmlAttribute_Name != null) { Relation.Name = XmlAttribute_Name.Value; }

            FromActivity.AddSuccessor(Relation);

            return Relation;
        }
    }
}
