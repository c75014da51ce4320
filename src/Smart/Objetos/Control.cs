/*
 * Represents one control point of a project: a dated set of ActivityControl records keyed by
 * activity GlobalId, with ActualCost kept as the sum of their ActualCost values. The constructor
 * snapshots the project's top-level activities and processes. AddExtraActivity, RemoveActivity,
 * AddIfNotExixst and UpdateControl change the set or recompute the total. Save writes a file named
 * from the project package path and the GlobalId. LoadControl reads such a file back through a
 * ControlRep, rebuilding the records and the total and passing the id to Variables.NextGlobalId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Smart.Objetos
{
    public sealed class Control
    {
        public const string FilePrefix = "Control";
        public String Name;
        public String FilePath;
        public DateTime Date;
        public double ActualCost;
        public int GlobalId;
        public Dictionary<int, ActivityControl> Activities;
        /// <summary>
        /// Save reads PackagePath from the project, so a Control needs a project before Save is
        /// called.
        /// </summary>
        private Proyect Project { get; set; }

        public Control(Proyect project, String name, DateTime? date)
        {
            this.Project = project;
            this.Name = name;
            this.Date = date ?? DateTime.Today;

            //Base line activities
            this.Activities = new Dictionary<int, ActivityControl>();
            // Subactivities get no record of their own. Meeting a process's first subactivity adds
            // one record for the process under the process's GlobalId.
            for (int i = 0; i < project.SortedActivites.Count; i++)
            {
                if (!project.SortedActivites[i].IsSubActivity)
                {
                    Activities.Add(project.SortedActivites[i].GlobalId, new ActivityControl(project.SortedActivites[i]));
                    ActualCost += project.SortedActivites[i].Actualcost;
                }
                else if (project.SortedActivites[i].ParentProcess.FirstSubActivity == project.SortedActivites[i]) //primera subactividad
                {
                    Activities.Add(project.SortedActivites[i].ParentProcess.GlobalId, new ActivityControl(project.SortedActivites[i].ParentProcess));
                    ActualCost += project.SortedActivites[i].ParentProcess.Actualcost;
                }
            }
            // A new control takes its id from Variables.NextGlobalId(-1), the same call
            // LoadControl uses when a file has no id.
            GlobalId = Variables.NextGlobalId(-1);
        }

        public void AddExtraActivity(Activity activity)
        {
            // Throws if the activity already has a record; AddIfNotExixst checks for that first.
            Activities.Add(activity.GlobalId, new ActivityControl(activity));
            ActualCost += activity.Actualcost;
        }

        /// <summary>
        /// Remove activity and update ActualCost
        /// </summary>
        public void RemoveActivity(Activity activity)
        {
            // Subtracts the stored snapshot cost, not the activity's current cost, so the total
            // stays equal to the sum of the records.
            if (Activities.ContainsKey(activity.GlobalId))
            {
                ActualCost -= Activities[activity.GlobalId].ActualCost;
                Activities.Remove(activity.GlobalId);
            }
            // Records stored under a process's subactivity ids are removed as well.
            if (activity.IsProcess)
            {
                foreach (var subactivity in activity.SubActivities)
                {
                    if (Activities.ContainsKey(subactivity.GlobalId))
                    {
                        ActualCost -= Activities[subactivity.GlobalId].ActualCost;
                        Activities.Remove(subactivity.GlobalId);
                    }
                }
            }
        }

        public void AddIfNotExixst(Activity activity, bool empty)
        {
            if (!Activities.ContainsKey(activity.GlobalId))
            {
                // With empty true, the record's cost fields are zero, so ActualCost needs no
                // change.
                if (!empty)
                    AddExtraActivity(activity);
                else
                    Activities.Add(activity.GlobalId, new ActivityControl(activity,false));
            }
        }

        public void Save()
        {
            // FilePath is rebuilt from the id on every save, so a loaded control whose file name
            // differs from Control_<id>.xml is written to a new path.
            this.FilePath = GetFilePath(this.Project, this.GlobalId.ToString());

            XmlDocument Document = new XmlDocument();
            XmlNode Parent;

            Parent = Document.CreateElement(Control.FilePrefix);
            Document.AppendChild(Parent);

            XmlAttribute Attribute = Document.CreateAttribute("Name");
            Attribute.Value = Name;
            Parent.Attributes.Append(Attribute);

            Attribute = Document.CreateAttribute("Date");
            // Date is written in current-culture format, and LoadControl parses it with the same
            // default.
            Attribute.Value = this.Date.ToString();
            Parent.Attributes.Append(Attribute);

            Attribute = Document.CreateAttribute("GlobalId");
            Attribute.Value = this.GlobalId.ToString();
            Parent.Attributes.Append(Attribute);

            //Control Activities...
            foreach (ActivityControl a in this.Activities.Values)
                a.Save(Document, Parent);

            Document.Save(this.FilePath);
        }

        private Control()
        {
        }

        public static Control LoadControl(ControlRep controlRep, Proyect project)
        {
            // The private constructor skips the project snapshot; every field is filled from the
            // file below.
            Control L = new Control() {
                Project = project,
                Name = controlRep.Name,
                FilePath = controlRep.FilePath
            };

            var D = new System.Xml.XmlDocument();
            D.Load(L.FilePath);
            var Parent = D[Control.FilePrefix];

            //Control Activities...
            L.Activities = new Dictionary<int, ActivityControl>();
            ActivityControl A;
            // Each child of the root is read as an ActivityControl; a repeated ActivityId makes
            // Add throw.
            for (int i = 0; i < Parent.ChildNodes.Count; i++)
            {
                A = ActivityControl.FromXml(Parent.ChildNodes[i]);
                L.Activities.Add(A.ActivityId, A);
                L.ActualCost += A.ActualCost;
            }

            var Attribute = Parent.Attributes["Date"];
            if(Attribute == null)
                L.Date = DateTime.Today;
            else
                L.Date = DateTime.Parse(Attribute.Value);
            // Copies the date from the file back onto the representation.
            controlRep.Date = L.Date;
            
            Attribute = Parent.Attributes["GlobalId"];
            if (Attribute != null)
                L.GlobalId = int.Parse(Attribute.Value);
            else
                L.GlobalId = 0;
            // An id read from the file is passed to Variables.NextGlobalId instead of -1. A
            // missing or zero id gets a fresh one, as a new control does.
            if(L.GlobalId == 0)
                L.GlobalId = Variables.NextGlobalId(-1);
            else
                Variables.NextGlobalId(L.GlobalId);

            return L;
        }

        public static String GetFilePath(Proyect Project, String Name)
        {
            // E.g. GlobalId 7 gives Control_7.xml inside PackagePath.
            return System.IO.Path.Combine(Project.PackagePath, Control.FilePrefix + "_" + Name + ".xml");
        }

        /// <summary>
        /// Recomputes ActualCost from the records, e.g. after their ActualCost fields were edited
        /// directly.
        /// </summary>
        public void UpdateControl()
        {
            ActualCost = 0;
            foreach (var at in Activities.Values)
            {
                ActualCost += at.ActualCost;
            }
        }
    }
}
