/*
 * Keeps a snapshot of a project's activities as BaseLineActivity entries keyed by each activity's
 * GlobalId, and writes or reads that snapshot as an XML file in the project's package folder. A
 * new snapshot is taken from the project's sorted activities, and AddActivity, RemoveActivity and
 * UpdateActivity keep single activities and the sub-activities of a process in step afterwards.
 * Save builds a root element named by FilePrefix that carries Name and GlobalId, and hands each
 * entry the document and root so it can write itself. LoadBaseLine reverses this, reading every
 * child of the root back through BaseLineActivity.FromXml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

#region BaseLine class

namespace Smart.Objetos
{
    public sealed class BaseLine
    {
        #region Contants

        public const string FilePrefix = "BaseLine";

        #endregion

        #region Local Fields

        public string Name;
        /// <summary>
        /// Keyed by activity GlobalId; a process and each of its sub-activities get separate
        /// entries.
        /// </summary>
        public Dictionary<int, BaseLineActivity> Activities;
        /// <summary>
        /// Owning project; its PackagePath decides where Save writes the file.
        /// </summary>
        private Proyect Project;

        #endregion Local Fields

        #region Public Properties

        public string FilePath;

        #endregion Public Properties

        #region Properties

        /// <summary>
        /// Used for the file name; drawn from Variables.NextGlobalId for a new baseline, or read
        /// from the file on load.
        /// </summary>
        public int GlobalId;

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Walks the sorted activities in order. When an activity is a sub-activity and the first
        /// one of its parent process, the parent is entered just before it, so sorted
        /// sub-activities S1, S2 of process P produce entries P, S1, S2. A repeated GlobalId makes
        /// Dictionary.Add throw.
        /// </summary>
        public BaseLine(Proyect project, string name)
        {
            Project = project;
            Name = name;
            Activities = new Dictionary<int, BaseLineActivity>();

            for (int i = 0; i < project.SortedActivites.Count; i++)
            {
                if (project.SortedActivites[i].IsSubActivity && project.SortedActivites[i].ParentProcess.FirstSubActivity == project.SortedActivites[i])
                    Activities.Add(project.SortedActivites[i].ParentProcess.GlobalId, new BaseLineActivity(project.SortedActivites[i].ParentProcess));
                Activities.Add(project.SortedActivites[i].GlobalId, new BaseLineActivity(project.SortedActivites[i]));
            }

            GlobalId = Variables.NextGlobalId();
        }

        /// <summary>
        /// Used only by LoadBaseLine, which fills the fields itself.
        /// </summary>
        private BaseLine()
        {
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Removes the activity's entry and, for a process, the entries of all its sub-activities;
        /// ids that are absent are ignored by Dictionary.Remove.
        /// </summary>
        public void RemoveActivity(Activity activity)
        {
            Activities.Remove(activity.GlobalId);
            if (activity.IsProcess)
            {
                foreach (Activity subActivity in activity.SubActivities)
                {
                    Activities.Remove(subActivity.GlobalId);
                }
            }
        }

        /// <summary>
        /// Returns at once when the activity's own id is present; otherwise adds it and, for a
        /// process, each of its sub-activities.
        /// </summary>
        public void AddActivity(Activity activity)
        {
            if (Activities.ContainsKey(activity.GlobalId))
                return;
            Activities.Add(activity.GlobalId, new BaseLineActivity(activity));

            if (activity.IsProcess)
            {
                foreach (Activity subActivity in activity.SubActivities)
                {
                    Activities.Add(subActivity.GlobalId, new BaseLineActivity(subActivity));
                }
            }
        }

        /// <summary>
        /// Removing first means AddActivity's presence check no longer skips the activity, so the
        /// entry is rebuilt from its current state.
        /// </summary>
        public void UpdateActivity(Activity activity)
        {
            RemoveActivity(activity);
            AddActivity(activity);
        }

        /// <summary>
        /// Saves the BaseLine to the file system of the project
        /// </summary>
        public void Save()
        {
            // The file name comes from GlobalId rather than Name, so renaming a baseline keeps the
            // same file.
            FilePath = GetFilePath(Project, GlobalId.ToString());

            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.CreateElement(FilePrefix);
            doc.AppendChild(node);

            XmlAttribute att = doc.CreateAttribute("Name");
            att.Value = Name;
            node.Attributes.Append(att);

            att = doc.CreateAttribute("GlobalId");
            att.Value = GlobalId.ToString();
            node.Attributes.Append(att);

            foreach (BaseLineActivity bAct in Activities.Values)
            {
                bAct.Save(doc, node);
            }            
            // XmlDocument.Save replaces any existing file at that path.
            doc.Save(FilePath);

            FilePath = GetFilePath(Project, GlobalId.ToString());
        }

        /// <summary>
        /// Loads a BaseLine File
        /// </summary>
        /// <param name="baseLineRep"></param>
        /// <param name="project"></param>
        /// <returns></returns>
        public static BaseLine LoadBaseLine(BaseLineRep baseLineRep, Proyect project)
        {
            // FilePath comes from the stored representation, not from GetFilePath, so the file is
            // read where it was recorded.
            BaseLine result = new BaseLine()
            {
                Project = project,
                Name = baseLineRep.Name,
                FilePath = baseLineRep.FilePath,
            };

            XmlDocument doc = new XmlDocument();
            doc.Load(result.FilePath);
            XmlNode root = doc[BaseLine.FilePrefix];

            // A missing GlobalId attribute or a stored 0 counts as no id and a fresh one is drawn;
            // any other value is kept and passed to Variables.NextGlobalId. A non-numeric value
            // makes Int32.Parse throw.
            XmlAttribute attUid = root.Attributes["GlobalId"];
            if (attUid != null)
            {
                result.GlobalId = Int32.Parse(attUid.Value);
            }
            else
            {
                result.GlobalId = 0;
            }
            if (result.GlobalId == 0)
            {
                result.GlobalId = Variables.NextGlobalId();
            }
            else
            {
                Variables.NextGlobalId(result.GlobalId);
            }

            result.Activities = new Dictionary<int, BaseLineActivity>();
            // Every child node of the root is read as one activity entry; two with the same
            // ActivityId make Add throw.
            for (int i = 0; i < root.ChildNodes.Count; i++)
            {
                BaseLineActivity bAct = BaseLineActivity.FromXml(root.ChildNodes[i]);
                result.Activities.Add(bAct.ActivityId, bAct);
            }
            return result;
        }

        /// <summary>
        /// For PackagePath "P" and Name "42" this returns Path.Combine("P", "BaseLine_42.xml").
        /// </summary>
        public static string GetFilePath(Proyect Project, string Name)
        {
            return Path.Combine(Project.PackagePath, "BaseLine_" + Name + ".xml");
        }

        #endregion Methods

        public enum UpdateOption
        {
            All = 0,
            Dates = 1,
            UnitCost = 2,
            Quantity = 3,
            DatesAndUnitCost = 4,
            DatesAndQuantity = 5,
            UnitCostAndQuanity = 6
        }
    }
}

#endregion BaseLine class
