/*
 * Handles the ribbon commands and drag-and-drop paths that bring classification systems and cost
 * databases into the project, and writes the project's activity tree back out as ArchiCad XML or
 * Revit tab-separated text. Each importer (ArchiCad, Revit, BC3, S10, S10 APU, Sinapi, Excel)
 * parses a file into a BC3LoadResult of activities and resources. It then opens a non-modal
 * ActivitySelect_From_DataBase window on that result and subscribes Assign_From_DataBase, which
 * receives the user's choice and clones it into the project. The static Variables flags
 * Processing, IsCostsDataBase, ImportFileType and DDBB_Currency are shared state that these
 * methods set. The import and export commands here refuse to start while Processing, IFC_Play4D or
 * IsProcessing_IFC is true.
 */
using ClosedXML.Excel;
using Lanravio.Properties;
using Smart.Dialogos;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Drawing;
using Xbim.Presentation;
using Smart.Dialogos;
using System.Windows.Threading;

using System.Xml;
using Xbim.Ifc;
using Xbim.IO;
using System.Security.Policy;
using System.Runtime.CompilerServices;
using Xbim.Common;

using Microsoft.Win32;
using Xbim.ModelGeometry.Scene;
using Microsoft.Windows.Controls.Ribbon;
using System.Windows.Forms;
using System.ComponentModel;
using Smart.Paneles;
using Smart.Dialogos;
using Newtonsoft.Json;
using Smart.Paneles;
using System.Drawing;
using Lanravio;
using Xceed.Wpf.Toolkit;
using File = System.IO.File;
using SelectionMode = System.Windows.Controls.SelectionMode;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using DragEventArgs = System.Windows.DragEventArgs;
using ValidationStatus = Smart.Objetos.Variables.ValidationStatus;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Smart
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Import and Export Classification
        /// <summary>
        /// Ribbon handler that imports an ArchiCad XML or Revit text classification, chosen by the
        /// menu item's CommandParameter string; any other value skips both branches and only clears
        /// Processing at the end.
        /// </summary>
        private void ImportClassification(object sender, RoutedEventArgs e)
        {
            // Blocks the command while a 4D simulation, another import or an IFC load is running,
            // so a second parser does not start while the shared flags are in use.
            if (Variables.IFC_Play4D || Variables.Processing || Variables.IsProcessing_IFC)
            {
                SystemSounds.Asterisk.Play();

                var Message = Lanravio.Properties.Resources.Lanravio_is_processing;
                if (Variables.IFC_Play4D) Message += " a 4D Simulation.";

                System.Windows.MessageBox.Show(Message, Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Without a licence that allows saving, shows either the expired-trial text or the
            // generic licence error, then calls ValidateLicense(false) and stops before any file
            // dialog opens.
            if (!Variables.Permiteguardar)
            {
                if(Variables.Status== ValidationStatus.ExpiredTrial)
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                else
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation);

                ValidateLicense(false);
                return;
            }

            // The sender must be a RibbonApplicationMenuItem, and its CommandParameter string
            // selects the branch; another sender type throws InvalidCastException here, outside
            // any try.
            var Tipo = (string)((RibbonApplicationMenuItem)sender).CommandParameter;

            // Apply ArchiCad
            if (Tipo == "ArchiCad")
            {
                // Marks the data as a classification rather than a cost database; LoadBC3File sets
                // the same flag to true.
                Variables.IsCostsDataBase = false;
                var dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Filter = "Archicad Classification Systems (.xml)|*.xml";
                if (dlg.ShowDialog() == true)
                {
                    try
                    {
                        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                        // Processing is raised while the file is parsed and is cleared at the end
                        // of the method, after the selection window has been shown.
                        Variables.Processing = true;
                        Variables.ImportFileType = "ArchiCad ACodes";
                        var Resultado = Process_ArchiCad_Revit.Procesar_ArchiCad(dlg.FileName);
                        // Only the activities and resources of the parse result are copied, into
                        // the BC3LoadResult type that the selection window accepts.
                        var AssemblyCodesData = new BC3LoadResult()
                        {
                            Activities = Resultado.Activities,
                            Resources = Resultado.Resources
                        };
                        var F = new ActivitySelect_From_DataBase(AssemblyCodesData, "ArchiCad XML AssemblyCodes Files", dlg.FileName);

                        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

                        // The window is non-modal, so Show returns at once and the user's choice
                        // arrives later through the Assign_From_DataBase event rather than as a
                        // return value.
                        F.Assign_From_DataBase += Assign_From_DataBase;
                        F.Show();

                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }

                }
            }

            // Apply Revit
            if (Tipo == "Revit")
            {

                // Same flow as the ArchiCad branch, for Revit assembly code text files.
                Variables.IsCostsDataBase = false;
                var dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Filter = "Revit Classification Systems (.txt)|*.txt";
                // The second assignment replaces the first, so the dialog lists a single generic
                // text file filter.
                dlg.Filter = "text file (.txt)|*.txt";

                if (dlg.ShowDialog() == true)
                {
                    try
                    {
                        Variables.Processing = true;
                        Variables.ImportFileType = "Revit ACodes";
                        var Resultado = Process_ArchiCad_Revit.Procesar_Revit(dlg.FileName);
                        // A null activity list ends the import quietly; Processing is cleared
                        // first because the return skips the shared reset at the end of the
                        // method.
                        if (Resultado.Activities == null)
                        {
                            Variables.Processing = false;
                            return;
                        }

                        var AssemblyCodesData = new BC3LoadResult()
                        {
                            Activities = Resultado.Activities,
                            Resources = Resultado.Resources
                        };
                        var F = new ActivitySelect_From_DataBase(AssemblyCodesData, "ArchiCad XML AssemblyCodes Files", dlg.FileName);

                        F.Assign_From_DataBase += Assign_From_DataBase;
                        F.Show();

                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }

                }
            }

            // Reached after either branch or after a cancelled file dialog; since the selection
            // window is non-modal, Processing is already false while the user is still choosing.
            Variables.Processing = false;
        }
        /// <summary>
        /// Ribbon handler that writes the project's activity tree as an ArchiCad classification XML
        /// or a Revit assembly code text file, behind the same processing and licence guards as
        /// ImportClassification.
        /// </summary>
        private void ExportClassification(object sender, RoutedEventArgs e)
        {
            if (Variables.IFC_Play4D || Variables.Processing || Variables.IsProcessing_IFC)
            {
                SystemSounds.Asterisk.Play();

                var Message = Lanravio.Properties.Resources.Lanravio_is_processing;
                if (Variables.IFC_Play4D) Message += " a 4D Simulation.";

                System.Windows.MessageBox.Show(Message, Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == ValidationStatus.ExpiredTrial)
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                else
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation);

                ValidateLicense(false);
                return;
            }

            var Tipo = (string)((RibbonApplicationMenuItem)sender).CommandParameter;
            // The default name combines the project name and the target; for example, project
            // "Tower" with Revit gives "Tower - Assembly Codes (Revit)", and the dialog appends
            // the extension from the filter.
            var Guardar = new Microsoft.Win32.SaveFileDialog() { FileName = Proyect.Name + " - Assembly Codes (" + Tipo + ")" };

            // xml de archicad
            if (Tipo == "ArchiCad")
            {
                Guardar.Filter = "XML files (.xml)|*.xml";
                var Ok = Guardar.ShowDialog();
                if (Ok == true)
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                    // Builds the whole XML in memory as BuildingInformation > Classification >
                    // System, holding the name, edition data, empty Description and Source, and an
                    // Items list; the file is written only once the tree is complete.
                    var Doc = new XmlDocument();

                    // xml version y encoding
                    var NewNode = Doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                    Doc.AppendChild(NewNode);

                    // nodo main
                    var Main = Doc.CreateElement("BuildingInformation");
                    Doc.AppendChild(Main);

                    var Clasification = Doc.CreateElement("Classification");
                    Main.AppendChild(Clasification);

                    var SystemNode = Doc.CreateElement("System");
                    Clasification.AppendChild(SystemNode);

                    AddTextNode(Doc, SystemNode, nameof(Proyect.Name), Proyect.Name);
                    // EditionVersion is today's date formatted by the current culture, midnight
                    // time part included, so its text depends on the machine's regional settings.
                    AddTextNode(Doc, SystemNode, "EditionVersion", DateTime.Now.Date.ToString());

                    var Date = Doc.CreateElement("EditionDate");
                    SystemNode.AppendChild(Date);
                    AddTextNode(Doc, Date, "Year", DateTime.Now.Year.ToString());
                    AddTextNode(Doc, Date, "Month", DateTime.Now.Month.ToString());
                    AddTextNode(Doc, Date, "Day", DateTime.Now.Day.ToString());

                    AddTextNode(Doc, SystemNode, "Description", "");
                    AddTextNode(Doc, SystemNode, "Source", "");

                    var ItemsList = Doc.CreateElement("Items");
                    SystemNode.AppendChild(ItemsList);

                    // Top-level items are the children of the first entry in Proyect.Activities,
                    // which serves as the root and is not itself written.
                    foreach (var Child in Proyect.Activities.ElementAt(0).Childrens)
                    {
                        var NewItem = Doc.CreateElement("Item");
                        ItemsList.AppendChild(NewItem);
                        AddTextNode(Doc, NewItem, "ID", Child.Id);
                        AddTextNode(Doc, NewItem, "Name", Child.Name);
                        AddTextNode(Doc, NewItem, "Description", Child.Description);
                        AddTextNode(Doc, NewItem, "Availability", "ModelElement");

                        // Nested items go into a Children element that is added only when the item
                        // has children, so leaves carry no empty Children tag.
                        if (Child.Childrens.Count > 0) AddNewtNode(Doc, NewItem, Child);
                    }

                    // Save honours the UTF-8 declaration created above when choosing the file
                    // encoding.
                    Doc.Save(Guardar.FileName);
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Dialog_Assembly_Codes_ArchiCad_Text_1, Lanravio.Properties.Resources.Dialog_Assembly_Codes_ArchiCad_Cap, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }

            // xml de revit
            if (Tipo == "Revit")
            {

                Guardar.Filter = "text file (.txt)|*.txt";

                if (Guardar.ShowDialog() == true)
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                    // Set when any activity is deeper than level 5; such activities are skipped,
                    // and the final message gains two extra paragraphs.
                    var has_level_gt_5 = false;

                    try
                    {

                        var FileName = Guardar.FileName;
                        // Encoding.Unicode writes UTF-16 little-endian with a byte order mark, and
                        // false overwrites any existing file.
                        System.IO.StreamWriter Flu = new System.IO.StreamWriter(FileName, false, System.Text.Encoding.Unicode);

                        // start in index 1 to avoid root activity
                        for (int i = 1; i < Proyect.AllActivites.Count; i++)
                        {
                            // A null name gets the localized placeholder, while an empty name gets
                            // the fixed English text.
                            var descr = Proyect.AllActivites[i].Name ?? Lanravio.Properties.Resources.No_description_;
                            if (descr == "") descr = "No Description.";

                            // ComputeNodeLevel counts a parentless node as 1, so subtracting 1
                            // makes the root's direct children level 1; an activity with three
                            // ancestors gets 4 - 1 = 3, and one with six ancestors gets 6 and is
                            // skipped.
                            var level = ComputeNodeLevel(Proyect.AllActivites[i]) - 1;
                            if (level > 5)
                            {
                                has_level_gt_5 = true;
                                continue;
                            }

                            // Each line is Id, description and level separated by tabs, with a
                            // trailing tab; for example, Id "A.1", name "Walls" and level 2 give
                            // "A.1\tWalls\t2\t".
                            FileName = Proyect.AllActivites[i].Id + "\t" + descr + "\t" + (level).ToString() + "\t";
                            Flu.WriteLine(FileName);
                        }

                        Flu.Close();

                        var msg = Lanravio.Properties.Resources.Dialog_Assembly_Codes_Revit_Text_1;
                        if (has_level_gt_5 == true)
                        {
                            msg += "\n\n" + Lanravio.Properties.Resources.Dialog_Assembly_Codes_Revit_Text_2;
                            msg += "\n\n" + Lanravio.Properties.Resources.Dialog_Assembly_Codes_Revit_Text_3;
                        }
                        System.Windows.MessageBox.Show(msg, Lanravio.Properties.Resources.Dialog_Assembly_Codes_Revit_Cap, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    catch (Exception ex)
                    {
                        // Any failure while creating or writing the file shows the exception text
                        // under the Revit error caption.
                        System.Windows.MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Dialog_Assembly_Codes_Revit_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }

                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Returns depth by walking Parent links until null: 1 for a node without a parent, 2 for
        /// its child, and so on. The argument must be an ActivityNode or the cast throws.
        /// </summary>
        private int ComputeNodeLevel(Activity act)
        {
            var level = 1;
            ActivityNode root = (ActivityNode)act;
            while ((root = root.Parent) != null)
            {
                level++;
            }

            return level;
        }
        /// <summary>
        /// Appends an element called name to main whose only content is a text node; the node is
        /// created with the element name, but its Value is replaced at once, so only value appears
        /// in the output.
        /// </summary>
        private static void AddTextNode(XmlDocument doc, XmlNode main, string name, string value)
        {
            var temp = doc.CreateElement(name);
            main.AppendChild(temp);

            var nod = doc.CreateTextNode(name);
            nod.Value = value;
            temp.AppendChild(nod);
        }
        /// <summary>
        /// Writes a Children element under Padre with one Item per child of Act, carrying ID, Name,
        /// Description and the fixed Availability "ModelElement". It recurses for each child that
        /// has children of its own, so the XML depth follows the activity tree with no depth limit,
        /// unlike the Revit text export.
        /// </summary>
        private static void AddNewtNode(XmlDocument doc, XmlNode Padre, ActivityNode Act)
        {
            var Main = doc.CreateElement("Children");
            Padre.AppendChild(Main);

            foreach (var Child in Act.Childrens)
            {
                var NewItem = doc.CreateElement("Item");
                Main.AppendChild(NewItem);
                AddTextNode(doc, NewItem, "ID", Child.Id);
                AddTextNode(doc, NewItem, "Name", Child.Name);
                AddTextNode(doc, NewItem, "Description", Child.Description);
                AddTextNode(doc, NewItem, "Availability", "ModelElement");

                if (Child.Childrens.Count > 0) AddNewtNode(doc, NewItem, Child);
            }
        }
        #endregion

        /// <summary>
        /// Drag enter and leave need no handling; only the drop is acted on.
        /// </summary>
        private void Tc_DragEnter(object sender, DragEventArgs e)
        {

        }
        private void Tc_DragLeave(object sender, DragEventArgs e)
        {

        }
        /// <summary>
        /// Handles a drop on the tab control: dragged text is treated as the URL of a BC3 file to
        /// download, and a dropped file path is routed by extension to the BC3 or IFC loader.
        /// </summary>
        private void Tc_Drop(object sender, DragEventArgs e)
        {
            // Text data is checked before file drops, so a drag that carries both formats is
            // handled as a URL.
            if (e.Data.GetDataPresent(System.Windows.DataFormats.StringFormat))
            {

                var URL = (string)e.Data.GetData(System.Windows.DataFormats.StringFormat);
                // Upper-casing makes the extension test case-insensitive, so ".bc3" passes too;
                // any text after the extension, such as a query string, makes it fail.
                if (!URL.ToUpper().EndsWith(".BC3"))
                {
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.BC3_Error_1, Lanravio.Properties.Resources.BC3_Error_0);
                    return;
                }

                // The download goes to a fresh GUID-named .plx file, so repeated drops never
                // collide. AppDataFolder is concatenated directly and must end with a path
                // separator.
                var nombre_archivo = Variables.AppDataFolder + Guid.NewGuid().ToString() + ".plx";
                var DP = new Smart.Dialogos.DialogoProgreso(Lanravio.Properties.Resources.Processing, Lanravio.Properties.Resources.Processing, true)
                {
                    ReportaProgreso = false
                };

                // Records that the dialog was already closed, by the completed event or by a
                // synchronous failure, so ShowDialog below is skipped in that case.
                var Closed = false;
                try
                {
                    using (var Client = new WebClient())
                    {
                        // Cancelling the progress dialog aborts the transfer; the completed event
                        // then reports Cancelled and nothing is loaded.
                        DP.CancelProcess += () => { Client.CancelAsync(); };
                        Client.DownloadProgressChanged += (senderi, ei) =>
                        {
                            if (ei.UserState != null)
                            {
                                DP.agragar_linea(ei.UserState.ToString());
                            }
                            DP.ReportarProgreso(ei.ProgressPercentage);
                        };
                        // WebClient raises this on the synchronization context captured when the
                        // download started, here the UI thread, so the handler can close the
                        // dialog and load the file directly.
                        Client.DownloadFileCompleted += (senderi, ei) =>
                        {
                            DP.Close();
                            Closed = true;
                            if (ei.Cancelled || ei.Error != null)
                            {
                                if (ei.Error != null)
                                {
                                    System.Windows.MessageBox.Show(ei.Error.Message, Lanravio.Properties.Resources.Connectivity_Error);
                                    File.Delete(nombre_archivo);
                                    return;
                                }
                                else return;
                            }

                            // Only a successful download reaches the loader, and the temporary
                            // file is removed after LoadBC3File has parsed it.
                            LoadBC3File(nombre_archivo);
                            File.Delete(nombre_archivo);
                        };
                        var proceso = URL.Split(new char[] { '.' });
                        Client.DownloadFileAsync(new Uri(URL), nombre_archivo);
                    }
                }
                catch (Exception ex)
                {
                    nombre_archivo = null;
                    System.Windows.MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Connectivity_Error);
                    App.LogException(ex);

                    DP.Close();
                    Closed = true;
                }

                // ShowDialog blocks while the download runs in the background, pumping messages so
                // the progress and completed events can run; closing the dialog in the completed
                // handler returns control here.
                if (!Closed) DP.ShowDialog();

                return;
            }

            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                var carpetas = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);

                // A file drop must carry exactly one path; dropping several shows an error and
                // loads nothing.
                if (carpetas.Count() > 1)
                {
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.IFC_Drop_Error,
                    "Drop error", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return;
                }

                // BC3 goes to LoadBC3File and IFC or IFCZIP to LoadIFC_Local, both matched
                // case-insensitively; any other extension gets an error box shown on the default
                // desktop.
                var URL = carpetas.First();
                if (URL.ToUpper().EndsWith(".BC3"))
                {
                    LoadBC3File(URL);
                    return;
                }
                if (URL.ToUpper().EndsWith(".IFC") || URL.ToUpper().EndsWith(".IFCZIP"))
                {
                    LoadIFC_Local(URL);
                    return;
                }

                System.Windows.MessageBox.Show("Only .BC3, .IFC or .IFCZIP are allowed", Lanravio.Properties.Resources.BC3_Error_0, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);

            }
        }

        /// <summary>
        /// Parses a BC3 cost database and opens the selection window on the result. A missing path
        /// returns silently, and a parse error only resets the cursor and Processing.
        /// </summary>
        private void LoadBC3File(string FilePath)
        {
            if (!File.Exists(FilePath)) return;

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            Variables.Processing = true;
            var Resultado = Process_BC3.Procesar_BC3(FilePath);
            if (Resultado.IsError)
            {

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                Variables.Processing = false;
                return;
            }

            // BC3 data counts as a cost database and carries its own currency, which is stored in
            // DDBB_Currency before the window opens.
            Variables.IsCostsDataBase = true;
            Variables.DDBB_Currency = Resultado.Currency;
            var F = new ActivitySelect_From_DataBase(Resultado, "BC3", FilePath);
            F.Assign_From_DataBase += Assign_From_DataBase;
            F.Show();

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            return;
        }
        /// <summary>
        /// Imports an S10 ERP Excel export with the currency fixed to PEN (Peruvian sol); a
        /// progress dialog is shown non-modally while parsing runs synchronously on the UI thread.
        /// </summary>
        private void LoadS10File(string FilePath)
        {
            if (!File.Exists(FilePath)) { return; }

            var dp = new Dialogos.DialogoProgreso("Imnportando S10 ERP", "Procesando Excel S10 ERP ...", false);
            dp.Show();

            // Invoking at Render priority from the UI thread lets pending layout and rendering run
            // first, so the dialog is drawn and given its owner before the blocking parse starts.
            Application.Current.Dispatcher.Invoke(delegate { dp.SetOwner(); }, DispatcherPriority.Render);

            try
            {
                Variables.DDBB_Currency = "PEN";
                Variables.Processing = true;
                var AssemblyCodesData = Process_S10.Procesar_S10(FilePath);
                var D = new BC3LoadResult()
                {
                    Activities = AssemblyCodesData.Activities,
                    Resources = AssemblyCodesData.Resources
                };

                var F = new ActivitySelect_From_DataBase(D, "S10 ERP", FilePath);
                F.Assign_From_DataBase += Assign_From_DataBase;
                // The fixed currency code is written into the selection window's currency box.
                F.tb_Currency.Text = Variables.DDBB_Currency;
                F.Show();

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            // Closing the dialog and clearing Processing run after the catch, so they happen on
            // both success and failure.
            Application.Current.Dispatcher.Invoke(delegate { dp.Close(); Variables.Processing = false; }, DispatcherPriority.Render);
        }
        /// <summary>
        /// Same flow as LoadS10File for S10 APU exports parsed by Process_S10APU; here the dialog
        /// is closed directly rather than through the dispatcher.
        /// </summary>
        private void LoadS10APUFile(string FilePath)
        {
            if (!System.IO.File.Exists(FilePath)) { return; }

            var dp = new Dialogos.DialogoProgreso("Imnportando APUs S10 ERP", "Procesando Excel APUs S10 ERP ...", false);
            dp.Show();

            Application.Current.Dispatcher.Invoke(delegate { dp.SetOwner(); }, DispatcherPriority.Render);

            try
            {
                Variables.DDBB_Currency = "PEN";
                Variables.Processing = true;
                var AssemblyCodesData = Process_S10APU.Procesar_S10APU(FilePath);
                var D = new BC3LoadResult()
                {
                    Activities = AssemblyCodesData.Activities,
                    Resources = AssemblyCodesData.Resources
                };

                var F = new ActivitySelect_From_DataBase(D, "S10 ERP", FilePath);
                F.Assign_From_DataBase += Assign_From_DataBase;
                F.tb_Currency.Text = Variables.DDBB_Currency;
                F.Show();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            dp.Close();
            Variables.Processing = false;
        }
        /// <summary>
        /// Imports a Sinapi workbook with the currency set to BRL (Brazilian real); unlike the S10
        /// imports, the selection window's currency box is not filled here.
        /// </summary>
        private void LoadSinapiFile(string FilePath)
        {
            if (!File.Exists(FilePath)) { return; }

            var dp = new Dialogos.DialogoProgreso(Lanravio.Properties.Resources.Importing_Sinapi_Project, Lanravio.Properties.Resources.Importing_Sinapi_Project, false);
            dp.Show();

            Application.Current.Dispatcher.Invoke(delegate { dp.SetOwner(); }, DispatcherPriority.Render);

            try
            {
                Variables.DDBB_Currency = "BRL";
                Variables.Processing = true;
                var AssemblyCodesData = Process_Sinapi.Procesar_Sinapi(FilePath);
                var D = new BC3LoadResult()
                {
                    Activities = AssemblyCodesData.Activities,
                    Resources = AssemblyCodesData.Resources
                };

                var F = new ActivitySelect_From_DataBase(D, "Sinapi", FilePath);
                F.Assign_From_DataBase += Assign_From_DataBase;
                F.Show();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }


            Application.Current.Dispatcher.Invoke(delegate { dp.Close(); Variables.Processing = false; }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Imports a generic Excel database through Process_Otro_Hospital_NorvaVan with the
        /// currency set to COP (Colombian peso), following the same show-parse-close pattern as the
        /// S10 import.
        /// </summary>
        private void LoadOtherExcelFile(string FilePath)
        {
            if (!File.Exists(FilePath)) { return; }

            var dp = new Dialogos.DialogoProgreso("Importing Excel DataBase", "Importing Excel DataBase", false);
            dp.Show();

            Application.Current.Dispatcher.Invoke(delegate { dp.SetOwner(); }, DispatcherPriority.Render);



            try
            {

                Variables.DDBB_Currency = "COP";
                Variables.Processing = true;
                var AssemblyCodesData = Process_Otro_Hospital_NorvaVan.Procesar_HNorvaVan(FilePath);
                var D = new BC3LoadResult()
                {
                    Activities = AssemblyCodesData.Activities,
                    Resources = AssemblyCodesData.Resources
                };

                var F = new ActivitySelect_From_DataBase(D, "Excel", FilePath);
                F.Assign_From_DataBase += Assign_From_DataBase;
                F.tb_Currency.Text = Variables.DDBB_Currency;
                F.Show();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            Application.Current.Dispatcher.Invoke(delegate { dp.Close(); Variables.Processing = false; }, DispatcherPriority.Render);

        }

        /// <summary>
        /// Event target for every selection window. With activities, it clones them into new
        /// project nodes, rebuilds their hierarchy and adds them to the tree; with only resources,
        /// it asks for confirmation and adds each one. If Ac is given, Res is ignored, and if both
        /// are null nothing is added.
        /// </summary>
        public void Assign_From_DataBase(List<ActivityNode> Ac, Dictionary<string, Resource> Res, ActivitySelect_From_DataBase Dialog, bool IsProjectUpdate = false)
        {
            // Processing is raised on entry and is not cleared anywhere in this method.
            Variables.Processing = true;


            List<ActivityNode> Acts = new List<ActivityNode>();

            if (Ac != null)
            {
                var dp = new DialogoProgreso("Starting Process", "Preprocessing Items from DB", false) { ReportaProgreso = true };

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                // An empty delegate at Render priority lets pending rendering run, so the wait
                // cursor takes effect before the loops start.
                Application.Current.Dispatcher.Invoke(delegate
                {
                }, DispatcherPriority.Render);

                var cont = 0;
                foreach (var act in Ac)
                {

                    // Progress is reported every 25 items to limit dispatcher round trips; with
                    // 200 items, cont = 50 reports 50 / 200 * 100 = 25 percent.
                    if (cont % 25 == 0) Application.Current.Dispatcher.Invoke(delegate
                    {
                        dp.ReportarProgreso((int)((double)(cont) / (double)Ac.Count * 100.0));
                    }, DispatcherPriority.Render);

                    cont++;
                    // Each clone is created on the project's default calendar before CloneInto
                    // copies data from the database item.
                    var CloneAct = new ActivityNode() { Calendar = Proyect.DefaultCalendar };

                    var a = Variables.ActivityIndex;

                    act.CloneInto(CloneAct, true, false, false, true);

                    // The database TempId becomes both Id and TempId so the second pass can match
                    // children by TempId; repeats and duration are then reset to 1.
                    CloneAct.Id = act.TempId;
                    CloneAct.TempId = act.TempId;

                    CloneAct.Repeats = 1;
                    CloneAct.Duration = 1;

                    Acts.Add(CloneAct);
                }

                // Rebuilds parent-child links among the clones. Acts[i] is the clone of Ac[i]
                // because both lists share one order, and each database child is looked up by
                // TempId. Children that were not selected are not found and are dropped, and with
                // duplicate TempIds, Find returns the first clone.
                for (int i = 0; i < Ac.Count; i++)
                {
                    if (i % 25 == 0) Application.Current.Dispatcher.Invoke(delegate
                    {
                        dp.ReportarProgreso((int)((double)(i) / (double)Ac.Count * 100.0));
                    }, DispatcherPriority.Render);

                    if (Ac[i].Childrens.Count > 0)
                    {
                        foreach (var item in Ac[i].Childrens)
                        {
                            var child = Acts.Find(x => x.TempId == item.TempId);
                            if (child != null) Acts[i].AddChildren(child);
                        }
                    }
                }

                // Both the progress dialog and the selection window are closed before the tree is
                // updated.
                dp.Close();
                Dialog.Close();

                // The tree receives every clone, nested ones included, with IsProjectUpdate passed
                // through unchanged.
                Tr_activities2.AddDDActivity(Acts, null, null, IsProjectUpdate);
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Arrow;

            }

            // Resource-only path: the selection window is closed first, then the user confirms the
            // count before any resource is added.
            if (Ac == null && Res != null)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                Dialog.Close();

                int total = Res.Values.Count();
                // N0 formats with the current culture's group separator and no decimals; 12345
                // gives "12,345" in English cultures.
                if (System.Windows.MessageBox.Show(total.ToString("N0") + " " + Lanravio.Properties.Resources.DB_Import_X_Resources_Will_be + "\n" + Lanravio.Properties.Resources.Do_you_want_to_proceed, Lanravio.Properties.Resources.DB_Import_Resources, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    int cont = 0;
                    foreach (var res in Res.Values)
                    {
                        cont++;
                        // Each resource is added one by one with AddResource(res, false);
                        // answering No adds nothing.
                        AddResource(res, false);
                    }
                    total = Res.Count();
                    System.Windows.MessageBox.Show(total.ToString("N0") + " " + Lanravio.Properties.Resources.DB_Import_X_Resources_Hasbeen, Lanravio.Properties.Resources.DB_Import_Resources, MessageBoxButton.OK);
                }

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;


            }
        }
    }
}
