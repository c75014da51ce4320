/*
 * Supports a work breakdown tree shown in a Syncfusion grid tree. A behavior styles each grid cell
 * based on whether its row holds a resource or an activity. ActivityNode adds parent and child
 * links to an activity. Adding or removing children keeps IsFinal, the descendant count of every
 * ancestor and the parent's date range up to date, and the rollup properties sum cost, billing and
 * balance from the children and notify the parent so its grid cells refresh. Summary nodes write
 * only their tree links to XML, and CloneInto copies data, quantities, resources or durations from
 * one node to another.
 */
using Syncfusion.Windows.Controls.Grid;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Interactivity;
using System.Windows.Media;
using System.Xml;

namespace Smart.Objetos
{
    /// <summary>
    /// Styles grid cells through QueryCellInfo. The handler is attached in ModelLoaded rather than
    /// OnAttached, so styling starts only once the tree's model has loaded and InternalGrid is in
    /// use.
    /// </summary>
    public class GridCellStyleBehavior : Behavior<GridTreeControl>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.ModelLoaded += AssociatedObject_ModelLoaded;
        }

        void AssociatedObject_ModelLoaded(object sender, EventArgs e)
        {
            AssociatedObject.InternalGrid.QueryCellInfo += InternalGrid_QueryCellInfo;
        }

        /// <summary>
        /// Runs for each rendered cell. Foreground is reset to black before any branch so every row
        /// starts from the same colour. Rows with no tree node are left untouched.
        /// </summary>
        void InternalGrid_QueryCellInfo(object sender, GridQueryCellInfoEventArgs e)
        {
            GridTreeNode node = AssociatedObject.InternalGrid.GetNodeAtRowIndex(e.Cell.RowIndex);
            if (node == null)
                return;

            e.Style.Foreground = Brushes.Black;

            if (node.Item is Resource)
            {
                Resource item = node.Item as Resource;
                // A resource with no Chapter is a heading row: it is bolded and none of the later
                // checks apply to it.
                if (item != null && item.Chapter == null)
                {
                    e.Style.Font.FontWeight = System.Windows.FontWeights.Bold;
                    return;
                }

                // A resource used by no activity is shown grey and italic; the completeness check
                // below can still turn its text red.
                if (item.Activities.Count == 0)
                {
                    e.Style.Font.FontStyle = System.Windows.FontStyles.Italic;
                    e.Style.Foreground = Brushes.LightGray;
                }

                // Red marks an incomplete resource: an empty ID, Name or Unit, or a zero
                // MaximunAvalability. IDs without a '%' also need a non-zero CostByConsuption, and
                // IDs with a '%' need a non-zero MaximunAvalability. Example: ID "R1" with
                // CostByConsuption 0 is red even when every other field is filled.
                if ((item.ID == "") || (item.Name == "") || (item.Unit == "")
                    || (item.MaximunAvalability == 0) || ((!item.ID.Contains("%")) && ((item.CostByConsuption == null) || (item.CostByConsuption == 0))) || ((item.ID.Contains("%")) && ((item.MaximunAvalability == null) || (item.MaximunAvalability == 0))))
                {
                    e.Style.Foreground = Brushes.Red;
                    return;
                }

            }
            else if (node.Item is Activity)
            {
                Activity item = node.Item as Activity;
                if (item != null)
                {
                    // Summary activities are bold on their own TransparentBrush background; final
                    // activities keep normal weight and the default background.
                    e.Style.Font.FontWeight = item.IsFinal ? System.Windows.FontWeights.Normal : System.Windows.FontWeights.Bold;
                    e.Style.Foreground = Brushes.Black;
                    if (!item.IsFinal)
                        e.Style.Background = item.TransparentBrush;
                }
            }
        }

        /// <summary>
        /// Removes both subscriptions this behavior made, the model event and the cell query on the
        /// internal grid.
        /// </summary>
        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.ModelLoaded -= AssociatedObject_ModelLoaded;
            AssociatedObject.InternalGrid.QueryCellInfo -= InternalGrid_QueryCellInfo;
        }
    }

    /// <summary>
    /// An Activity that is also a node of the breakdown tree. Childrens keeps sibling order. Parent
    /// is set by the Add methods. Next, Previus, MostLeft and MostRight are plain references, and
    /// the last two are also written by UpdateFinishDate. ChildCount is raised and lowered through
    /// every ancestor by CountChildren.
    /// </summary>
    public class ActivityNode : Activity
    {
        public LinkedList<ActivityNode> Childrens { get; }
        public ActivityNode Parent;
        public ActivityNode Next;
        public ActivityNode Previus;
        /// <summary>
        /// The child with the latest finish and the child with the earliest start, as recorded by
        /// UpdateFinishDate. While one is null, the next UpdateFinishDate call takes the calling
        /// child as that extreme without scanning its siblings.
        /// </summary>
        public ActivityNode MostRight;
        public ActivityNode MostLeft;
        public bool UseModelQuantity;   // The quantity comes from the activity's quantity items (MultiFox import)

        /// <summary>
        /// The root, whose Id is "WBS", reports an empty parent id. Any other node without a Parent
        /// is reported as a child of "WBS".
        /// </summary>
        public string ParentId
        {
            get
            {
                if (this.Id == "WBS")
                    return "";
                if (Parent != null)
                    return Parent.Id;
                return "WBS";
            }
        }
        public string NodeId { get { return this.Id; } }
        /// <summary>
        /// A new node has no children and no parent, and Duration 1.
        /// </summary>
        public ActivityNode()
        {
            Childrens = new LinkedList<ActivityNode>();
            Parent = null;
            Duration = 1;
        }
        /// <summary>
        /// Puts the child at the front of the list and gives it this node's start date. Unlike
        /// AddChildrenBefore and AddChildrenLast, it does not widen this node's dates. It marks
        /// this node as a summary and adds one to the ChildCount of this node and of each ancestor.
        /// </summary>
        public void AddChildren(ActivityNode an)
        {
            an.StartDate = this.StartDate;
            Childrens.AddFirst(an);
            an.Parent = this;
            this.IsFinal = false;
            this.CountChildren(1);

        }
        /// <summary>
        /// Returns false and changes nothing when after_child is not a direct child. The new child
        /// keeps its own dates, and this node's range is not widened.
        /// </summary>
        public bool AddChildrenAfter(ActivityNode after_child, ActivityNode new_child)
        {
            LinkedListNode<ActivityNode> children = Childrens.Find(after_child);
            if (children == null) return false;
            Childrens.AddAfter(children, new_child);
            new_child.Parent = this;
            this.IsFinal = false;
            this.CountChildren(1);
            return true;
        }
        /// <summary>
        /// before_child must be a direct child, because Find returns null otherwise and
        /// LinkedList.AddBefore throws on a null node. The dates widen one level only: a parent
        /// spanning day 5 to day 10, given a child from day 3 to day 8, ends up spanning day 3 to
        /// day 10.
        /// </summary>
        public void AddChildrenBefore(ActivityNode before_child, ActivityNode new_child)
        {
            Childrens.AddBefore(Childrens.Find(before_child), new_child);
            new_child.Parent = this;
            this.IsFinal = false;
            this.CountChildren(1);
            if (new_child.StartDate < this.StartDate) this.StartDate = new_child.StartDate;
            if (new_child.FinishDate > this.FinishDate) this.FinishDate = new_child.FinishDate;
        }
        /// <summary>
        /// Appends the child at the end and widens only this node's dates to cover it, in the same
        /// way as AddChildrenBefore.
        /// </summary>
        public void AddChildrenLast(ActivityNode new_child)
        {
            Childrens.AddLast(new_child);
            new_child.Parent = this;
            this.IsFinal = false;
            this.CountChildren(1);
            if (new_child.StartDate < this.StartDate) this.StartDate = new_child.StartDate;
            if (new_child.FinishDate > this.FinishDate) this.FinishDate = new_child.FinishDate;
        }
        /// <summary>
        /// Takes the child and all of its descendants out of the counts up the tree: removing a
        /// child that has 4 descendants lowers each ancestor's ChildCount by 5. A node left with no
        /// children becomes final and expanded again, one day long from its current start.
        /// </summary>
        public void RemoveChildren(ActivityNode child)
        {
            this.Childrens.Remove(child);
            this.CountChildren((-1 * child.ChildCount) - 1);
            if (this.Childrens.Count == 0)
            {
                this.FinishDate = this.StartDate.AddDays(1);
                this.Expanded = true;
                this.IsFinal = true;
            }
            else
            {
                // The range is rebuilt only when the removed child set this node's start or
                // finish. In that case the remaining children are scanned for the earliest start
                // and the latest finish.
                if (StartDate == child.StartDate || FinishDate == child.FinishDate)
                {
                    ActivityNode min = Childrens.First.Value;
                    ActivityNode max = Childrens.First.Value;
                    foreach (ActivityNode item in Childrens)
                    {
                        if (item.StartDate < min.StartDate) min = item;
                        if (item.FinishDate > max.FinishDate) max = item;
                    }
                    if (max != null)
                        this.FinishDate = max.FinishDate;
                    if (min != null)
                        this.StartDate = min.StartDate;
                }
            }
        }
        /// <summary>
        /// Always removes the first child through RemoveChildren, so counts and dates are adjusted
        /// for each child. The node ends up final.
        /// </summary>
        public void RemoveAllChildren()
        {
            while (this.Childrens.Count > 0)
            {
                ActivityNode child = this.Childrens.First.Value;
                this.RemoveChildren(child);
            }
        }
        /// <summary>
        /// Pushes this node's dates upward. It finds the parent's latest-finishing and
        /// earliest-starting children, copies their dates onto the parent (the start side also
        /// copies ForcedStart), records them as MostRight and MostLeft, and then repeats on the
        /// parent until it reaches a node with no Parent.
        /// </summary>
        public void UpdateFinishDate()
        {
            if (this.Parent == null)
                return;
            ActivityNode left = null, right = null;
            // Shortcut: when this node finishes after the parent, or the parent has no MostRight
            // yet, this node is the right extreme and the siblings are not scanned. Example:
            // parent finishing day 10 and this node finishing day 12 gives a parent finish of day
            // 12. The start side below works the same way.
            if (Parent.FinishDate < FinishDate || Parent.MostRight == null)
            {
                right = this;
            }
            else
            {
                foreach (ActivityNode item in Parent.Childrens)
                {
                    if (right == null || item.FinishDate > right.FinishDate)
                        right = item;
                }
            }
            if (Parent.StartDate > StartDate || Parent.MostLeft == null)
            {
                left = this;
            }
            else
            {
                foreach (ActivityNode item in Parent.Childrens)
                {
                    if (left == null || item.StartDate < left.StartDate)
                        left = item;
                }
            }
            if (right == null || left == null)
                return;

            // When the latest finish lies before the parent's current start, the parent's start is
            // moved before its finish; otherwise its finish is moved first.
            if (right.FinishDate < Parent.StartDate)
            {
                if (left != null)
                {
                    Parent.ForcedStart = left.ForcedStart;
                    Parent.StartDate = left.StartDate;
                    Parent.MostLeft = left;
                }
                if (right != null)
                {
                    Parent.FinishDate = right.FinishDate;
                    Parent.MostRight = right;
                }
            }
            else
            {

                if (right != null)
                {
                    Parent.FinishDate = right.FinishDate;
                    Parent.MostRight = right;
                }
                if (left != null)
                {
                    Parent.ForcedStart = left.ForcedStart;
                    Parent.StartDate = left.StartDate;
                    Parent.MostLeft = left;
                }
            }
            Parent.UpdateFinishDate();
        }

        /// <summary>
        /// Adds Quantity, which is negative on removal, to this node's ChildCount and then to each
        /// ancestor's, recursing up to the root.
        /// </summary>
        void CountChildren(int Quantity)
        {
            this.ChildCount += Quantity;
            if (this.Parent != null)
                Parent.CountChildren(Quantity);
        }
        /// <summary>
        /// Refreshes the gaps of this node and its direct children only; deeper descendants are not
        /// visited.
        /// </summary>
        public void UpdateNodeGaps()
        {
            this.UpdateGaps(false);
            foreach (ActivityNode item in Childrens)
            {
                item.UpdateGaps(false);
            }
        }

        #region TotalCost
        /// <summary>
        /// Hides Activity.TotalCost. A final node returns its own cost, and a summary node sums its
        /// children and stores the sum in base.TotalCost. Every read raises a TotalCost change on
        /// the parent, so the grid re-reads the totals up the tree. The cast calls Activity's
        /// TotalCost on each child rather than this property, so child summaries are not recomputed
        /// here; nested totals stay current only through UpdateBudget or earlier reads.
        /// </summary>
        public new double TotalCost
        {
            get
            {
                if (IsFinal)
                {
                    if (Parent != null)
                        Parent.OnPropertyChanged("TotalCost");
                    return base.TotalCost;
                }
                double a = 0;
                foreach (ActivityNode item in Childrens)
                {
                    a += ((Activity)item).TotalCost;
                }
                base.TotalCost = a;
                if (Parent != null)
                    Parent.OnPropertyChanged("TotalCost");
                return a;
            }
        }
        /// <summary>
        /// Summary rows show no quantity. Assigning null stores 0. On a final node, the parent's
        /// TotalCost notification is raised before the new value is stored.
        /// </summary>
        public new double? Quantity
        {
            get
            {
                if (!IsFinal)
                    return null;
                return base.Quantity;
            }
            set
            {
                if (IsFinal && Parent != null)
                    Parent.OnPropertyChanged("TotalCost");
                base.Quantity = value.GetValueOrDefault();
            }
        }
        /// <summary>
        /// Null on summary rows. Reading it on a final node raises a TotalCost change on this node
        /// itself.
        /// </summary>
        public new double? UnitCost
        {
            get
            {
                if (!IsFinal)
                    return null;
                this.OnPropertyChanged("TotalCost");
                return base.UnitCost;
            }
        }
        /// <summary>
        /// Works the same way as TotalCost, for billing: final nodes return their own value, and
        /// summaries sum their children's Activity values, store the sum and notify the parent.
        /// </summary>
        public new double TotalBilling
        {
            get
            {
                if (IsFinal)
                {
                    if (IsFinal && Parent != null)
                        Parent.OnPropertyChanged("TotalBilling");
                    return base.TotalBilling;
                }
                double a = 0;
                foreach (ActivityNode item in Childrens)
                {
                    a += ((Activity)item).TotalBilling;
                }
                base.TotalBilling = a;
                if (Parent != null)
                    Parent.OnPropertyChanged("TotalBilling");
                return a;
            }
        }

        /// <summary>
        /// Works the same way as TotalCost, for balance.
        /// </summary>
        public new double TotalBalance
        {
            get
            {
                if (IsFinal)
                {
                    if (IsFinal && Parent != null)
                        Parent.OnPropertyChanged("TotalBalance");
                    return base.TotalBalance;
                }
                double a = 0;
                foreach (ActivityNode item in Childrens)
                {
                    a += ((Activity)item).TotalBalance;
                }
                base.TotalBalance = a;
                if (Parent != null)
                    Parent.OnPropertyChanged("TotalBalance");
                return a;
            }
        }
        /// <summary>
        /// Null on summary rows; assigning null stores 0.
        /// </summary>
        public new double? Billingprice
        {
            get
            {
                if (!IsFinal)
                    return null;
                return base.Billingprice;
            }
            set
            {
                base.Billingprice = value.GetValueOrDefault();
            }
        }

        public new double? Tpcexecuted
        {
            get
            {
                if (!IsFinal)
                    return null;
                return base.Tpcexecuted;
            }
            set
            {
                base.Tpcexecuted = value.GetValueOrDefault();
            }
        }
        /// <summary>
        /// Recomputes cost, billing and balance from this node's direct children, and each one then
        /// walks up so every ancestor re-sums its own children. On a node with no children, each
        /// sum is 0 and is written as that node's total.
        /// </summary>
        public void UpdateBudget()
        {
            this.UpdateTotalCost();
            this.UpdateTotalBilling();
            UpdateTotalBalance();
        }
        /// <summary>
        /// Writes the sum of the children's Activity.TotalCost into base.TotalCost, then calls
        /// itself on the parent. UpdateTotalBilling and UpdateTotalBalance follow the same steps.
        /// </summary>
        void UpdateTotalCost()
        {
            double a = 0;
            foreach (ActivityNode item in Childrens)
            {
                a += ((Activity)item).TotalCost;
            }
            base.TotalCost = a;
            if (Parent != null)
                Parent.UpdateTotalCost();
        }
        void UpdateTotalBilling()
        {
            double a = 0;
            foreach (ActivityNode item in Childrens)
            {
                a += ((Activity)item).TotalBilling;
            }
            base.TotalBilling = a;
            if (Parent != null)
                Parent.UpdateTotalBilling();
        }
        void UpdateTotalBalance()
        {
            double a = 0;
            foreach (ActivityNode item in Childrens)
            {
                a += ((Activity)item).TotalBalance;
            }
            base.TotalBalance = a;
            if (Parent != null)
                Parent.UpdateTotalBalance();
        }



        #endregion


        /// <summary>
        /// Writes nothing while Variables.Processing is set, or for final nodes. The Parent
        /// parameter is the XML container, while this.Parent is the tree parent. Each link that is
        /// set is stored as the ToString of the linked node.
        /// </summary>
        public new void Save(XmlDocument Document, XmlNode Parent)
        {
            if (Variables.Processing) return;
            if (IsFinal) return;
            XmlNode Node = Document.CreateElement("ActivityNode");
            Parent.AppendChild(Node);
            XmlAttribute Att = Document.CreateAttribute("Id");
            Att.Value = Id;
            Node.Attributes.Append(Att);
            if (this.Parent != null)
            {
                Att = Document.CreateAttribute("Parent");
                Att.Value = this.Parent.ToString();
                Node.Attributes.Append(Att);
            }
            if (this.Previus != null)
            {

                Att = Document.CreateAttribute("Previus");
                Att.Value = this.Previus.ToString();
                Node.Attributes.Append(Att);
            }
            if (this.Next != null)
            {

                Att = Document.CreateAttribute("Next");
                Att.Value = this.Next.ToString();
                Node.Attributes.Append(Att);
            }
            if (this.MostLeft != null)
            {

                Att = Document.CreateAttribute("MostLeft");
                Att.Value = this.MostLeft.ToString();
                Node.Attributes.Append(Att);
            }
            if (this.MostRight != null)
            {

                Att = Document.CreateAttribute("MostRight");
                Att.Value = this.MostRight.ToString();
                Node.Attributes.Append(Att);
            }
            // One Child element per child, holding only the child's Id, in list order.
            foreach (ActivityNode item in Childrens)
            {
                XmlNode ChildrenNode = Document.CreateElement("Child");
                Att = Document.CreateAttribute("Id");
                Att.Value = item.Id;
                ChildrenNode.Attributes.Append(Att);
                Node.AppendChild(ChildrenNode);
            }
        }

        /// <summary>
        /// Copies from this node into Receptor based on the flags, which combine. Complete copies
        /// the descriptive, schedule and budget fields. Complete or WithQuantities appends copies
        /// of the quantity assignments to Receptor's existing ones. Complete or CostOnly replaces
        /// Receptor's resources. DursOnly copies durations and rebuilds the schedule.
        /// WithQuantities defaults to true, so quantities are copied unless false is passed. The
        /// wait cursor is shown for the whole copy.
        /// </summary>
        public void CloneInto(ActivityNode Receptor, bool Complete = true, bool CostOnly = false, bool DursOnly = false, bool WithQuantities = true)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            if (Complete)
            {
                Receptor.Description = Description;
                Receptor.Name = Name;
                Receptor.Unit = Unit;
                Receptor.Continuous = Continuous;
                Receptor.Duration = Duration;
                Receptor.Conditionedduration = Conditionedduration;
                Receptor.Calendar = Calendar;
                Receptor.StartDate = StartDate;


                Receptor.Schedule = Schedule;
                Receptor.Learning = Learning;

                Receptor.Department = Department;
                Receptor.Responsible = Responsible;

                Receptor.Phase = Phase;

                Receptor.Zone = Zone;
                Receptor.Area = Area;


                Receptor.Fromlevel = Fromlevel;
                Receptor.LevelIncreaseType = LevelIncreaseType;

                // Receptor's Quantity takes DisplayQuickQuantity, not this node's Quantity.
                Receptor.Quantity = this.DisplayQuickQuantity;
                Receptor.Billingprice = Billingprice;

                Receptor.Tpcexecuted = Tpcexecuted;

                Receptor.Actualcost = Actualcost;

                Receptor.IsFinal = IsFinal;
                Receptor.Repeats = Repeats;

                Receptor.Color = Color;

                Receptor.TempDate = TempDate;

                Receptor.ForcedStart = ForcedStart;

                // Copies level, duration and name by position. Receptor needs at least as many
                // sub-activities as this node, because target advances in step with source.
                if (IsProcess)
                {
                    LinkedListNode<Activity> source = SubActivities.First;
                    LinkedListNode<Activity> target = Receptor.SubActivities.First;
                    while (source != null)
                    {
                        target.Value.Fromlevel = source.Value.Fromlevel;
                        target.Value.Duration = source.Value.Duration;
                        target.Value.Name = source.Value.Name;
                        source = source.Next;
                        target = target.Next;
                    }
                }
                Receptor.UpdateProcessIndex();
                Receptor.ComputeExcutedDays(true);
            }
            if (Complete | WithQuantities)
            {
                for (int i = 0; i < this.Quantities.Count; i++)
                {
                    // Each quantity gets new CPropertyItem and PropertyItemAssignment objects
                    // whose fields are copied one by one, so the copy does not share these two
                    // objects with this node.
                    CPropertyItem NewItem = new CPropertyItem
                    {
                        AssemblyCode = this.Quantities[i].PropertyItem.AssemblyCode,
                        DoubleValue = this.Quantities[i].PropertyItem.DoubleValue,
                        EntityLabel = this.Quantities[i].PropertyItem.EntityLabel,
                        Entity = this.Quantities[i].PropertyItem.Entity,
                        EntityName = this.Quantities[i].PropertyItem.EntityName,
                        FromModel = this.Quantities[i].PropertyItem.FromModel,
                        IfcLabel = this.Quantities[i].PropertyItem.IfcLabel,
                        IsEnabled = this.Quantities[i].PropertyItem.IsEnabled,
                        ItemRepeats = this.Quantities[i].PropertyItem.ItemRepeats,
                        Length = this.Quantities[i].PropertyItem.Length,
                        ModelId = this.Quantities[i].PropertyItem.ModelId,
                        Name = this.Quantities[i].PropertyItem.Name,
                        PropertySetName = this.Quantities[i].PropertyItem.PropertySetName,
                        TipoValor = this.Quantities[i].PropertyItem.TipoValor,
                        Units = this.Quantities[i].PropertyItem.Units,
                        Value = this.Quantities[i].PropertyItem.Value,
                        Wide = this.Quantities[i].PropertyItem.Wide,
                        Width = this.Quantities[i].PropertyItem.Width
                    };
                    // DisplayActivity and LinkedSubActivity start out pointing at this node's
                    // objects. Both are redirected to Receptor's objects below.
                    PropertyItemAssignment NewPia = new PropertyItemAssignment
                    {
                        DisplayActivity = this,
                        DoubleValue = this.Quantities[i].DoubleValue,
                        FromModel = this.Quantities[i].FromModel,
                        GlobalId = this.Quantities[i].GlobalId,
                        IsBroken = this.Quantities[i].IsBroken,
                        IsChanged = this.Quantities[i].IsChanged,
                        IsImportedQuantity = this.Quantities[i].IsImportedQuantity,
                        IsLost = this.Quantities[i].IsLost,
                        IsUnity = this.Quantities[i].IsUnity,
                        IsZero = this.Quantities[i].IsZero,
                        ItemRepeats = this.Quantities[i].ItemRepeats,
                        Length = this.Quantities[i].Length,
                        LinkedSubActivity = this.Quantities[i].LinkedSubActivity,
                        LinkedSubActivityName = this.Quantities[i].LinkedSubActivityName,
                        Name = this.Quantities[i].Name,
                        PropertyItem = NewItem,
                        Sign = this.Quantities[i].Sign,
                        TpcExecuted = this.Quantities[i].TpcExecuted,
                        Units = this.Quantities[i].Units,
                        Visible = this.Quantities[i].Visible,
                        Wide = this.Quantities[i].Wide,
                        Width = this.Quantities[i].Width
                    };
                    NewPia.DisplayActivity = Receptor;
                    // The linked sub-activity is remapped by position: index z in this node's list
                    // becomes Receptor's sub-activity at z. A negative index keeps the original
                    // reference.
                    int z = this.GetSubActIndex(this.Quantities[i].LinkedSubActivity);
                    if (z >= 0)
                    {
                        NewPia.LinkedSubActivity = Receptor.GetSubActivity(z);
                    }
                    Receptor.Quantities.Add(NewPia);
                }
            }
            if (Complete | CostOnly)
            {
                // Existing resources are removed one by one first, then this node's resources are
                // added with the same consumption.
                while (Receptor.Resources.Count > 0)
                {
                    Receptor.RemoveResource(Receptor.Resources[0].Resource);
                }
                if (this.Resources.Count > 0)
                {
                    for (int i = 0; i < this.Resources.Count; i++)
                    {
                        Receptor.AddResource(Resources[i].Resource, Resources[i].Consuption);
                    }
                }
            }
            // Resets Receptor's progress to 0. The whole-activity duration is copied when exactly
            // one of the two repeats more than once. Unless Receptor repeats once and this node
            // more than once, each Receptor sub-activity also takes the duration found at the
            // index GetSubActIndex reports, when that index is below this node's count. Levels,
            // process index and process dates are then rebuilt.
            if (DursOnly)
            {
                Receptor.Tpcexecuted = 0;
                if (Receptor.Repeats > 1 && this.Repeats == 1)
                {
                    Receptor.Duration = this.Duration;
                }
                if (Receptor.Repeats == 1 & this.Repeats > 1)
                {
                    Receptor.Duration = this.Duration;
                }
                else
                {
                    foreach (Activity subActivity in Receptor.SubActivities)
                    {
                        int z = GetSubActIndex(subActivity);
                        if (z < this.SubActivities.Count())
                        {
                            subActivity.Duration = this.SubActivities.ElementAt(z).Duration;
                        }
                    }
                }
                Receptor.UpdateProcessLevels(true);
                Receptor.UpdateProcessIndex();
                Receptor.UpdateProceesDates(null);
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

    }

    /// <summary>
    /// Orders grid nodes by the Index of their ActivityNode items, with a higher Index sorting
    /// later. Both items must be ActivityNode, or the cast throws.
    /// </summary>
    public class TreeGridNodeComparer : IComparer<GridTreeNode>
    {
        public int Compare(GridTreeNode x, GridTreeNode y)
        {
            if (((ActivityNode)x.Item).Index > ((ActivityNode)y.Item).Index)
                return 1;
            return -1;
        }
    }
}
