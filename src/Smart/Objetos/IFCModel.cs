/*
 * Describes one IFC model attached to the project: where its file lives (inside the project
 * package, at a local path, or behind a server link), when it changed, sets of values collected
 * from it, and whether it takes part in a federation. Save writes these settings as an IFCModel
 * XML element, storing local files relative to the project file. FromXml reads them back, fills
 * defaults for missing attributes and turns stored paths into full ones. CreateFederateModel
 * creates or re-saves a federation file. UpdateFederation rebuilds this model's federation file
 * from the models marked as members, on the UI dispatcher, with an optional progress dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;

using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Xbim.Common.Step21;
using Xbim.Common.Geometry;
using Xbim.ModelGeometry.Scene;
using Xbim.ModelGeometry;
using Xbim.Common;
using Xbim.Ifc4.ExternalReferenceResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.IO;
using System.Collections;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Threading;


namespace Smart.Objetos
{
/// <summary>
/// The constructor takes Id from Variables.NextGlobalId(-1). FromXml overwrites that Id with the
/// stored one and sets IsNew to false.
/// </summary>
public sealed class IFCModel
    {
        public enum LinkTypes
        {
            Embedded,
            Local,
            BimServer,
            BimServerRest
        }
        public enum LoadSatus
        {
            None,
            Complete,
            Errors
        }
        /// <summary>
        /// Embedded is a separate flag. Save checks it before LinkType, while DisplayLinkType
        /// checks the two server link types before it.
        /// </summary>
        public LinkTypes LinkType = LinkTypes.Local;
        public bool IsNew = true;
        public IFCModel()
        {
            this.Id = Variables.NextGlobalId(-1) + "";
        }

        public string Name { get; set; }
        public string Id { get; set; }
        public string LinkId { get; set; }
        public LoadSatus Staus;
        public string Messages;
        public IIfcClassification SelectedClassSystem;
        public HashSet<string> Categories;
        public HashSet<string> Phases;
        public HashSet<string> Levels;
        public HashSet<string> Materials;
        public HashSet<string> OmniclassCodes;
        public HashSet<string> Keynote;
        public HashSet<string> Families;
        public HashSet<string> TypeMarks;
        public HashSet<string> ElementMarks;
        public Dictionary<string, string> Orderered_ACodes_Names;
        public IEnumerable<IIfcClassificationReference> IFC_ReferencesForSelectedSystem;
        public IEnumerable<IIfcClassificationReference> IFC_All_References;
        public string File { get; set; }
        public bool Embedded { get; set; }
        public bool IsFederated { get; set; }
        public bool IsIndexed { get; set; }
        public bool InFederattion { get; set; }
        public string Extension { get; set; }
        public string DisplayLinkType
        {
            get
            {
                if (this.LinkType == LinkTypes.BimServer)
                {
                    return "BIMserver.center linked";
                }
                else if (this.LinkType == LinkTypes.BimServerRest)
                {
                    return "BIMserver.center Rest API";
                }
                if (this.Embedded) return "Embedded";
                else return "Local file reference";
            }
        }
        /// <summary>
        /// "hh" is the 12-hour clock with no AM/PM marker, so 03:00 and 15:00 both show as 03.
        /// </summary>
        public string DisplayLastUpdate
        {
            get { return this.LastUpdateFile.ToString("yyyy-MM-dd hh:mm:ss"); }
        }
        public DateTime LastUpdateFileCache { get; set; }
        /// <summary>
        /// Reads the file's last write time on every access and stores it in LastUpdateFileCache.
        /// If the call throws, the current time is stored and returned instead.
        /// </summary>
        public DateTime LastUpdateFile
        {
            get
            {
                try
                {
                    return LastUpdateFileCache = System.IO.File.GetLastWriteTime(File);
                }
                catch
                {
                    return LastUpdateFileCache = DateTime.Now;
                }
            }
        }
        public DateTime? LastUpdateDate { get; set; }
        public DateTime? ServerUpdateDate { get; set; }

        /// <summary>
        /// Only LastUpdateDate is set, to the current local time.
        /// </summary>
        public void UpdateDates()
        {

            this.LastUpdateDate = DateTime.Now;
        }

        /// <summary>
        /// Name must be non-null because ToString is called on it. Embedded files keep only the
        /// file name, since FromXml prefixes the package path. BimServer links keep the parent
        /// folder and file name, and BimServerRest links keep the whole unescaped value.
        /// </summary>
        public void Save(XmlDocument Document, XmlNode Parent, Uri filePath)
        {
            XmlNode Node = Document.CreateElement("IFCModel");
            Parent.AppendChild(Node);
            XmlAttribute Att = Document.CreateAttribute("Id");
            Att.Value = this.Id.ToString();
            Node.Attributes.Append(Att);
           
            Att = Document.CreateAttribute("Name");
            Att.Value = this.Name.ToString();
            Node.Attributes.Append(Att);
            
 
            Att = Document.CreateAttribute("File");
            if (this.Embedded)
            {
                Att.Value = System.IO.Path.GetFileName(this.File);            
            }
            else if (LinkType==LinkTypes.BimServer)
            {
                Att.Value = Uri.UnescapeDataString( 
                                    System.IO.Directory.GetParent(this.File)
                                    .Name + 
                                    System.IO.Path.DirectorySeparatorChar + 
                                    System.IO.Path.GetFileName(this.File));
            }
            else if(LinkType==LinkTypes.BimServerRest)
            {
                Att.Value = Uri.UnescapeDataString(
                                    this.File);
            }
            else
            {
                // new Uri throws unless File is an absolute path. Example: with filePath
                // C:/p/a.proj and File C:/p/models/m.ifc, the stored value is models/m.ifc. If the
                // result is still absolute, File is stored unchanged.
                System.Uri fileUri = new Uri(this.File);
                
                System.Uri relUri = filePath.MakeRelativeUri(fileUri);
                Att.Value = relUri.IsAbsoluteUri ? this.File : Uri.UnescapeDataString(relUri.ToString());
            }
            

            Node.Attributes.Append(Att);


            // Only REST links store LinkId and ServerUpdateDate. A null ServerUpdateDate is
            // written as an empty string, which FromXml reads back as null.
            if (LinkType == LinkTypes.BimServerRest)
            {
                Att = Document.CreateAttribute("LinkId");
                Att.Value = LinkId;
                Node.Attributes.Append(Att);
                Att = Document.CreateAttribute("ServerUpdateDate");
                Att.Value = ServerUpdateDate.ToString();
                Node.Attributes.Append(Att);

            }

            Att = Document.CreateAttribute("Embedded");
            Att.Value = this.Embedded.ToString();
            Node.Attributes.Append(Att);

            Att = Document.CreateAttribute("Extension");
            Att.Value = this.Extension;
            Node.Attributes.Append(Att);

            Att = Document.CreateAttribute("LinkType");
            Att.Value = this.LinkType.ToString();
            Node.Attributes.Append(Att);
            // Omitted when unset. Both dates are written with DateTime's default ToString format
            // and read back with DateTime.Parse, so they round-trip only under the same culture.
            if (LastUpdateDate.HasValue)
            {
                Att = Document.CreateAttribute("LastUpdateDate");
                Att.Value = this.LastUpdateDate.ToString();
                Node.Attributes.Append(Att);
            }
            Att = Document.CreateAttribute("IsFederated");
            Att.Value = this.IsFederated.ToString();
            Node.Attributes.Append(Att);

            Att = Document.CreateAttribute("InFederattion");
            Att.Value = this.InFederattion.ToString();
            Node.Attributes.Append(Att);
        }
        /// <summary>
        /// Id, Name, File and Embedded must be present, because reading Value from a missing
        /// attribute throws. Other attributes fall back to defaults: Extension ".ifc", LinkType
        /// Local, the two dates and LinkId null, and both federation flags false.
        /// </summary>
        public static IFCModel FromXml(XmlNode Node, string PackPath, string filePath)
        {
            IFCModel model = new IFCModel();
            XmlAttribute Att;
            Att = Node.Attributes["Id"];
            model.Id = Att.Value;
            Att = Node.Attributes["Name"];
            model.Name = Att.Value;

            Att = Node.Attributes["File"];

            model.File = Att.Value;
            Att = Node.Attributes["Embedded"];
            model.Embedded = bool.Parse(Att.Value);
            if ((Att = Node.Attributes["Extension"]) != null)
            {
                model.Extension = Att.Value;
            }
            else
            {
                model.Extension = ".ifc";
            }

            if ((Att = Node.Attributes["LinkType"]) != null)
            {
                model.LinkType = (LinkTypes)Enum.Parse(typeof(LinkTypes), Att.Value);
            }
            else
            {
                model.LinkType = LinkTypes.Local;
            }

            if ((Att = Node.Attributes["LastUpdateDate"]) != null && Att.Value != "")
            {
                model.LastUpdateDate = DateTime.Parse(Att.Value);
            }
            else
            {
                model.LastUpdateDate = null;
            }

            if ((Att = Node.Attributes["IsFederated"]) != null)
            {
                model.IsFederated = bool.Parse(Att.Value);
            }
            else
            {
                model.IsFederated = false;
            }
            if ((Att = Node.Attributes["InFederattion"]) != null)
            {
                model.InFederattion = bool.Parse(Att.Value);
            }
            else
            {
                model.InFederattion = false;
            }
            if ((Att = Node.Attributes["ServerUpdateDate"]) != null && Att.Value != "")
            {
                model.ServerUpdateDate = DateTime.Parse(Att.Value);
            }
            else
            {
                model.ServerUpdateDate = null;
            }
            if ((Att = Node.Attributes["LinkId"]) != null && Att.Value != "")
            {
                model.LinkId = Att.Value;
            }
            else
            {
                model.LinkId = null;
            }


            // Paths are resolved only after LinkType is known. Relative local paths are combined
            // with filePath plus "../", so a stored models/m.ifc under project C:/p/a.proj becomes
            // C:/p/a.proj/../models/m.ifc, which the file system resolves to C:/p/models/m.ifc.
            // This matches the relative form written by Save.
            if (model.Embedded)
            {
                    model.File = PackPath + System.IO.Path.DirectorySeparatorChar + model.File;
 
            }
            else
            {
                if (model.LinkType == LinkTypes.BimServer || model.LinkType == LinkTypes.BimServerRest)
                {
                    model.File =  model.File;
                }
                else
                {
                    model.File = System.IO.Path.IsPathRooted(model.File)
                        ? model.File
                        : System.IO.Path.Combine(filePath, "../" + model.File);
                }
            }
            model.IsNew = false;
            return model;
        }

        /// <summary>
        /// Creates an empty IFC4x1 Esent store when model.File does not exist, or otherwise opens
        /// the existing file read-only. It then saves the store to model.File and disposes it with
        /// the using block.
        /// </summary>
        public static void CreateFederateModel(IFCModel model)
        {
            XbimEditorCredentials Editor = new XbimEditorCredentials
            {
                ApplicationFullName = "Lanravio Project"
            };

            IfcStore federatedIfc = null;
            if (!System.IO.File.Exists(model.File))
            {
                federatedIfc = IfcStore.Create(Editor, XbimSchemaVersion.Ifc4x1, XbimStoreType.EsentDatabase);
            }
            else
            {
                federatedIfc = IfcStore.Open(model.File, Editor, null, null, XbimDBAccess.Read);
            }
            using (federatedIfc)
            {

                federatedIfc.SaveAs(model.File);
            }
        }
        /// <summary>
        /// Builds a new IFC4x1 store and saves it over this model's File, so references from any
        /// earlier save are replaced. A model is referenced only when it is marked InFederattion,
        /// is not itself a federation and its file exists; its Id, or an empty string, is passed
        /// with the path. All the work runs inside Dispatcher.Invoke, so the caller waits until the
        /// save finishes.
        /// </summary>
        public void UpdateFederation (IEnumerable<IFCModel> models, bool showdialog=true)
        {


            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            XbimEditorCredentials Editor = new XbimEditorCredentials
            {
                ApplicationFullName = "Lanravio Project"
            };
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Dialogos.DialogoProgreso dp = new Dialogos.DialogoProgreso(
                 "Building Federation",
                 "Updating Models in Federation", false);
                dp.ReportaProgreso = false;
                if (showdialog) {
                    dp.SetOwner();
                    dp.Show(); 
                }
                using (var Federation = IfcStore.Create(Editor, XbimSchemaVersion.Ifc4x1, XbimStoreType.EsentDatabase))
                {
                    int avance;
                    int j = 0;
                    // One extra step is counted for saving: with 3 models, progress reads 25, 50
                    // and 75, then 100 when the federation is saved.
                    int totalelements = models.Count() + 1;
                    foreach (var model in models)
                    {
                        j++;
                            avance = (100 * j / totalelements);
                        if (showdialog)
                        {
                                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                                {

                                    dp.agragar_linea("Processing Model: " + System.IO.Path.GetFileName(model.Name));
                                    dp.ReportarProgreso(avance);
                                }), System.Windows.Threading.DispatcherPriority.Render);
                        }

                        if (model.InFederattion && !model.IsFederated && System.IO.File.Exists(model.File))
                        {
      
                            Federation.AddModelReference(
                                            model.File,
                                            model.Id ?? "", 
                                            "");
                        }

                    }
                    if (showdialog)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            dp.agragar_linea("Saving Federation");
                            dp.ReportarProgreso(100);
                        }), System.Windows.Threading.DispatcherPriority.Render);
                    }
                    Federation.SaveAs(File);
                }
                if (showdialog)
                {
                    dp.Close();
                }
            }), System.Windows.Threading.DispatcherPriority.Render);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }
    }
}
