/*
 * Shows and edits the settings of one IFC model in a project: whether its file is linked or
 * embedded, whether it takes part in the federation, and which file it points to. The constructor
 * copies the model's name, size, date, path and flags into the controls. editPath puts a picked
 * file's full path in the path box and only its file name in NuevoArchivoIFC. save then applies
 * the link/embed change, the federation flag and the file swap in that order, and starts at most
 * one federation rebuild on a background worker.
 */
using Smart.Objetos;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using static Smart.Objetos.Variables;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Smart.Dialogos
{
    /// <summary>
    /// Interaction logic for IFCProperties.xaml
    /// </summary>
    public partial class IFCProperties : Window
    {
        /// <summary>
        /// Cleared at the start of each save and set only when the model is pointed at a file whose
        /// full path differs from the old one, so code reading it after the window closes can tell
        /// whether the 3D view needs a reload.
        /// </summary>
        public bool RequireReload = false;

        private readonly IFCModel IFCModel;
        private readonly Proyect Project;
        /// <summary>
        /// Bare file name, without a folder, of the file picked in editPath; it stays empty until a
        /// file is picked, and the file-swap step in save runs only when it is non-empty.
        /// </summary>
        private string NuevoArchivoIFC = "";
        private bool FederacionPendiente = false;

        public IFCProperties(IFCModel iFCModel, Proyect project)
        {
            this.InitializeComponent();

            this.IFCModel = iFCModel;
            this.Project = project;

            this.tb_file_name.Text = IFCModel.Name;

            if (File.Exists(IFCModel.File))
            {
                // Size in decimal megabytes rounded to two places, e.g. 2,345,678 bytes / 1e6 =
                // 2.345678, shown as 2.35MB; size and date stay blank when the file is missing.
                this.tb_file_size.Text = Math.Round(new FileInfo(IFCModel.File).Length / 1e6, 2).ToString() + "MB";
                this.tb_file_date.Text = File.GetLastWriteTime(IFCModel.File).ToString("yyy-MM-dd hh:mm:ss");
            }
            // An embedded model shows an empty path. save relies on this: an empty path fails
            // File.Exists, so an embedded-to-linked change goes through the save-location prompt
            // unless a file was picked.
            if (iFCModel.Embedded)
                this.tb_file_path.Text = "";
            else               
                this.tb_file_path.Text = Uri.UnescapeDataString(new Uri(IFCModel.File).AbsolutePath);
           
            this.rb_link.IsChecked = !iFCModel.Embedded;
            this.rb_embedded.IsChecked = iFCModel.Embedded;
            this.rb_inFederation.IsChecked = iFCModel.InFederattion;
            this.rb_noFederation.IsChecked = !iFCModel.InFederattion;

            this.Owner = Application.Current.MainWindow;
        }

        private void editPath(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog1 = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "IFC Files|*.ifc;*.ifczip"
            };

            if (dialog1.ShowDialog() is true)
            {
                this.tb_file_path.Text  = dialog1.FileName;
                // SafeFileName holds only the name and extension, while the path box gets the full
                // path; save uses the name to re-tag quantities and the path for the model's File.
                this.NuevoArchivoIFC = dialog1.SafeFileName;
            }
        }

        /// <summary>
        /// An invalid path or a cancelled save-location prompt returns before the federation and
        /// file-swap steps, so nothing after it is applied and the window stays open.
        /// </summary>
        private void save(object sender, RoutedEventArgs e)
        {
            this.RequireReload = false;
            Variables.Assign_BIM_Elements_By_Id = false;

            // One progress dialog is shown for the background federation update below, and the
            // worker closes it when it finishes.
            DialogoProgreso dp = new DialogoProgreso(Lanravio.Properties.Resources.Federating_Model_ + " " + this.IFCModel.Name, Lanravio.Properties.Resources.Updating_Federated_model, false);
            // Linked to embedded: the path box must name an existing file, which becomes the
            // model's File before Project.UpdateIFCFile is called; a failure in that call is
            // reported, but save carries on with the model already marked embedded.
            if (!this.IFCModel.Embedded && rb_embedded.IsChecked == true)
            {
                if (!File.Exists(this.tb_file_path.Text))
                {
                    MessageBox.Show(Lanravio.Properties.Resources.File_path_is_invalid, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                this.IFCModel.Embedded = true;
                this.IFCModel.File = this.tb_file_path.Text;
                try
                {                    
                    Project.UpdateIFCFile(this.IFCModel);                  
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else if (this.IFCModel.Embedded && this.rb_embedded.IsChecked == false)
            {
                // No usable file in the path box, which is the usual case because embedded models
                // show an empty path: the embedded file is moved to a location the user chooses.
                if (!File.Exists(this.tb_file_path.Text))
                {
                    try
                    {
                        var dlg = new Microsoft.Win32.SaveFileDialog
                        {
                            Filter = "IFC Files|*.ifc;*.ifczip",
                            FileName = this.IFCModel.Name
                        };

                        if (dlg.ShowDialog() == true)
                        {
                            string file_anterior = this.IFCModel.File;
                            // File.Move refuses an existing destination, so a file the user chose
                            // to overwrite is deleted first.
                            if (File.Exists(dlg.FileName)) File.Delete(dlg.FileName);
                            File.Move(this.IFCModel.File, dlg.FileName);

                            this.IFCModel.File = dlg.FileName;
                            this.IFCModel.Embedded = false;

                            Project.UpdateIFCFile(this.IFCModel);

                            File.Delete(file_anterior);
                        }
                        else
                        {
                            return;
                        }
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }                    

                }
                else
                {
                    // A picked file exists: the embedded copy is deleted and the model now links
                    // to the picked file.
                    if (File.Exists(this.IFCModel.File)) File.Delete(this.IFCModel.File);
                    this.IFCModel.File = this.tb_file_path.Text;
                    this.IFCModel.Embedded = false;
                    Project.UpdateIFCFile(this.IFCModel);
                }                
            }

            if (this.IFCModel.InFederattion != rb_inFederation.IsChecked == true)
            {
                this.IFCModel.InFederattion = (bool)rb_inFederation.IsChecked;               
                // Set only once the file changes above went through, so a save that returns early
                // leaves the flag as it was; the rebuild runs once at the end of save.
                this.FederacionPendiente = true;
            }

            bool hasChanges = false;
            if (this.NuevoArchivoIFC != "" && this.IFCModel.File != this.NuevoArchivoIFC)
            {
                hasChanges = true;
                // Only final activities that hold quantities are scanned. Each quantity taken from
                // this model under its current Name is re-tagged with the new file name, and this
                // must happen before Name is overwritten below, or no quantity would match.
                var activities = Project.AllActivites.FindAll(x => x.IsFinal && x.Quantities.Count > 0);
                foreach (Activity activity in activities)
                {
                    foreach (PropertyItemAssignment task in activity.Quantities)
                    {
                        if (task.FromModel == this.IFCModel.Name)
                        {
                            task.FromModel = this.NuevoArchivoIFC;
                        }
                    }
                }

                // The federation rebuild is started once at the end of save, after File and Name
                // are updated below.
                this.FederacionPendiente = true;

                if (hasChanges)
                {
                    if (File.Exists(this.tb_file_path.Text))
                    {
                        // Full paths compared without regard to case decide whether a reload is
                        // needed, e.g. C:\A\m.ifc and c:\a\M.IFC count as the same file; File and
                        // Name are updated in both cases.
                        if (!string.Equals(Path.GetFullPath(this.IFCModel.File),
                            Path.GetFullPath(this.tb_file_path.Text), StringComparison.OrdinalIgnoreCase))
                        {
                            this.IFCModel.File = this.tb_file_path.Text;
                            this.IFCModel.Name = Path.GetFileName(this.tb_file_path.Text);
                            this.RequireReload = true; // update the visual 3d 
                        }
                        else
                        {
                            this.IFCModel.File = this.tb_file_path.Text;
                            this.IFCModel.Name = Path.GetFileName(this.tb_file_path.Text);
                        }
                    }

                }
            }

            if (this.FederacionPendiente)
            {
                this.FederacionPendiente = false;
                var worker2 = new BackgroundWorker();
                worker2.DoWork += (sender4, e4) =>
                {
                    this.Project.UpdateFederation(true);
                };
                worker2.RunWorkerCompleted += (sender4, e4) =>
                {
                    dp.Close();
                };
                dp.Show();
                worker2.RunWorkerAsync();
            }

            this.Close();
        }
    }
}
