/*
 * Links one Resource to an Activity with a planned consumption and exposes the figures to data
 * binding through INotifyPropertyChanged. Most derived values are read from the Activity's
 * per-resource dictionaries, keyed by Resource.ID, which Resource.UpdateConsumption fills. When no
 * Activity is set or the key is missing, locally stored fallback values are returned instead. Save
 * writes only the resource ID and the consumption to XML.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace Smart.Objetos
{
    public class ActivityResource : INotifyPropertyChanged
    {
        /// <summary>
        /// Raw consumption per unit of activity quantity; Save persists this field directly.
        /// </summary>
        public double consuption;
        private double activityEfficiency;
        private double displayCostByConsuption;
        private double unitcost;
        private double maxConsumption;

        /// <summary>
        /// Running total for the current repeat, summed by Resource.UpdateConsumption after any
        /// daily rounding.
        /// </summary>
        public double ActivityConsumption;

        /// <summary>
        /// Same total as ActivityConsumption but without rounding, so the ratio of the two gives
        /// the efficiency.
        /// </summary>
        public double ActivityRealConsumption;
        public Activity Activity;
        /// <summary>
        /// Largest unrounded daily value seen for this resource on this activity.
        /// </summary>
        public double RealMaxConsumption;

        public Resource Resource { get; set; }

        public double Consuption
        {
            get { return consuption; }
            set
            {
                if (consuption == value) return;
                consuption = value;

                OnPropertyChanged("Consuption");
                OnPropertyChanged("HasOverConsumption");
            }
        }

        /// <summary>
        /// The comparison against a null MaximunAvalability (chapters and IDs containing "%") is
        /// false, so such resources never report over-consumption here.
        /// </summary>
        public bool HasOverConsumption =>
            Activity != null && Activity.ResourcesNeeds.ContainsKey(Resource.ID)
                             && Resource.MaximunAvalability < Activity.ResourcesNeeds[Resource.ID];

        public bool HasOverConsumptionByProject
        {
            get
            {
                if (Activity == null) return false;

                // For a sub-activity whose parent process is also linked to the resource, both the
                // parent's project-level flag and the resource flag must be set.
                if (Activity.IsSubActivity && Resource.Activities.Contains(Activity.ParentProcess))
                    return Activity.ParentProcess.OverConsumptionByProject && Resource.HasOverConsumption;

                return Resource.HasOverConsumption;
            }
        }

        public double ActivityEfficiency
        {
            get
            {
                // The stored efficiency is real divided by rounded consumption, e.g. 2.4 real
                // against 3 rounded gives 0.8; the setter only changes the fallback.
                if (Activity == null || !Activity.ResourcesEfficiency.ContainsKey(Resource.ID))
                    return activityEfficiency;
                return Activity.ResourcesEfficiency[Resource.ID];
            }
            set
            {
                if (activityEfficiency == value) return;
                activityEfficiency = value;
                OnPropertyChanged("ActivityEfficiency");
            }
        }

        public double DisplayCostByConsuption
        {
            get
            {
                // Resource.CostByConsuption returns null for IDs containing "%", so those rows
                // keep their own locally entered cost.
                if (Resource.ID.Contains("%"))
                    return displayCostByConsuption;
                return Resource.CostByConsuption.GetValueOrDefault();
            }
            set
            {
                if (displayCostByConsuption == value) return;
                displayCostByConsuption = value;

                OnPropertyChanged("DisplayCostByConsuption");
            }
        }

        public double UnitCost
        {
            get
            {
                // Without a chapter, the stored value is used; otherwise cost is Consuption times
                // unit cost, e.g. 2.5 × 10 = 25.
                if (Resource.Chapter == null) return unitcost;
                return Consuption * DisplayCostByConsuption;
            }
            set
            {
                // Stores the fallback without raising PropertyChanged.
                if (unitcost == value) return;
                unitcost = value;
            }
        }

        public ActivityResource(Resource Resource, double Consuption)
        {
            this.Resource = Resource;
            // Assigned through the property, but no handler can be attached yet, so no one
            // receives the notification.
            this.Consuption = Consuption;
        }

        #region Eventos

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        ///     Raises the PropertyChanged event for the property specified
        /// </summary>
        /// <param name="property">Property name to update. Is case-sensitive.</param>
        public virtual void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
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
            // Only simple member access such as () => Name is accepted; its member name becomes
            // the event's property name.
            if (body == null)
                throw new ArgumentException("The body must be a member expression");
            OnPropertyChanged(body.Member.Name);
        }

        #endregion

        #region Persistencia

        public void Save(XmlDocument Document, XmlNode Parent)
        {
            var fileNode = Document.CreateElement("ActivityResource");

            // The ResourceID attribute is omitted when there is no resource; consumption is always
            // written, formatted in the current culture.
            if (Resource != null)
            {
                var attr = Document.CreateAttribute("ResourceID");
                attr.Value = Resource.ID.ToString();
                fileNode.Attributes.Append(attr);
            }

            var attr1 = Document.CreateAttribute("consuption");
            attr1.Value = consuption.ToString();
            fileNode.Attributes.Append(attr1);

            Parent.AppendChild(fileNode);
        }

        #endregion

        public double MaxConsumption
        {
            get { return maxConsumption; }
            set
            {
                if (maxConsumption == value) return;
                maxConsumption = value;

                OnPropertyChanged("maxConsumption");
                OnPropertyChanged("HasOverConsumption");
            }
        }

        public double SubMaxConsumption
        {
            get
            {
                // Returns the activity's peak daily need for this resource when it has been
                // computed, otherwise the local MaxConsumption.
                if (Activity == null || !Activity.ResourcesNeeds.ContainsKey(Resource.ID)) return MaxConsumption;
                return Activity.ResourcesNeeds[Resource.ID];
            }
        }
    }
}
