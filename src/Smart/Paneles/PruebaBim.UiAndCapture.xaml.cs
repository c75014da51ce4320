/*
 * Drives the status banner, mouse handling and screenshot capture of a WPF panel that shows an IFC
 * model in a 3D viewport. The banner text is built from global view-mode flags and the current
 * entity selection, and switches to a yellow progress display while object matching runs. With Alt
 * held, mouse clicks collect measurement points on the model geometry and feed lengths and areas
 * to a measurement window. Capturing runs in a fixed order: hide the overlay helpers, grab the
 * main window with an external ffmpeg process into the record directory, crop to the viewport,
 * save as PNG, then restore the helpers. Many static fields here are shared across all instances
 * of the panel.
 */
using HelixToolkit.Wpf;
using Lanravio.Dialogos;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Xbim.Common;
using Xbim.Ifc2x3.Kernel;
using Xbim.Presentation.ModelGeomInfo;
using Xbim.Presentation.XplorerPluginSystem;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using Path = System.IO.Path;

namespace Smart.Paneles
{
    public partial class PruebaBim : UserControl, IXbimXplorerPluginMasterWindow
    {
        private static bool IsBudgetReportBeingProcessed = false;
        public static int SubactBudgetReport = -1;

        private void Update_Textos_Selectiom()
        {
            // The flags are checked in a fixed priority order, so the first true one decides the
            // mode text. Highlighting wins only when the priced bill export is off; with that
            // export on, the hide-unrelated text is shown even if its own flag is false.
            var currentmode = "";
            if(Variables.IFC_HighlightSelectedActivity && !Variables.IFC_ExportPricedBillOfQuantities)
                currentmode = Lanravio.Properties.Resources.View_mode__Highlight_selected_activity;
            else if(Variables.IFC_HiddeNoRealtedObjects || Variables.IFC_ExportPricedBillOfQuantities)
                currentmode = Lanravio.Properties.Resources.View_Mode_Hidde_norelated;
            else if(Variables.IFC_ShowUnassignedObjects)
                currentmode = Lanravio.Properties.Resources.View_Mode__Show_unassigned_BIM_elements;
            else if(Variables.IFC_ShowPhasedObjects)
                currentmode = Lanravio.Properties.Resources.View_Mode__Show_only_related_to_the_selected_phase;
            else if(Variables.IFC_ShowBaseLine)
                if(project.CurrentBaseLine == null || project.CurrentControl == null)
                    currentmode = Lanravio.Properties.Resources.View_Mode__Show_Base_Line + ": [" + Lanravio.Properties.Resources.No_Baseline_or_Control_defined_ + "]";
                else
                    currentmode = Lanravio.Properties.Resources.View_Mode__Show_Base_Line + ": [" + project.CurrentBaseLine.Name + "] " + Lanravio.Properties.Resources.at_Control + ": [" + project.CurrentControl.Name + "]: " + project.CurrentControl.Date.ToShortDateString();
            else if(Variables.IFC_ShowControl)
                if(project.CurrentControl == null)
                    currentmode = Lanravio.Properties.Resources.View_Mode__Show_Advance_at_Control + ": [" + Lanravio.Properties.Resources.No_Control_defined_ + "]";
                else
                    currentmode = Lanravio.Properties.Resources.View_Mode__Show_Advance_at_Control + ": [" + project.CurrentControl.Name + "]: " + project.CurrentControl.Date.ToShortDateString();
            else if(Variables.IFC_ShowActual)
                currentmode = Lanravio.Properties.Resources.View_Mode__Show_Current_Advance_at + ": " + DateTime.Now.ToShortDateString();
            else
                currentmode = Lanravio.Properties.Resources.View_Mode__No_mode_selected;

            // Stays empty when there is no selection list, so the banner then ends in ": " with
            // nothing after it.
            var selecteditem = "";
            if(EntitySelection != null)
                if(EntitySelection.Count == 0)
                    selecteditem = Lanravio.Properties.Resources.IFC_Qtty_No_elements_Selected;
                else if(EntitySelection.Count == 1)
                {
                    // IFC2x3 entities are cast to the 2x3 root type to read FriendlyName; any
                    // other schema is treated as IFC4 and its Name is read instead.
                    if(EntitySelection.First().Model.SchemaVersion.ToString()=="Ifc2X3")
                        selecteditem = EntitySelection.First().EntityLabel.ToString() + ": " + ((IfcRoot)EntitySelection.First()).FriendlyName.ToString();
                    else
                        selecteditem = EntitySelection.First().EntityLabel.ToString() + ": " + ((Xbim.Ifc4.Kernel.IfcRoot)EntitySelection.First()).Name;
                    
                    // An entity that is not in the quantities grid list gets a prefix, so the user
                    // can see that it lies outside the current context.
                    if(!Lista_dg_Items.Contains(EntitySelection.First()))
                        selecteditem = Lanravio.Properties.Resources.Selected_entity_out_of_context + selecteditem;
                }
                else if(EntitySelection.Count > 1)
                    selecteditem = Lanravio.Properties.Resources.Several_elements;

            tb_view_mode.Text = currentmode + ": " + selecteditem;
        }

        private void DrawingControl_Main_Drop(object sender, DragEventArgs e)
        {
            var drop = (String[])e.Data.GetData(DataFormats.FileDrop);
            if(drop == null)
                return;
            // Only one file may be dropped at a time; a multi-file drop is rejected before any
            // extension check.
            if(drop.Count() > 1)
            {
                MessageBox.Show(Lanravio.Properties.Resources.IFC_Drop_Error, "Drop error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // ToUpper makes the extension test case-insensitive, so "model.ifc" and "MODEL.IfcZip"
            // are both accepted.
            if(e.Data.GetDataPresent(DataFormats.FileDrop))
                if(drop.First().ToUpper().EndsWith(".IFC") || drop.First().ToUpper().EndsWith(".IFCZIP"))
                    OpenIFC(drop.First());
                else
                    MessageBox.Show("Only .IFC or .IFCZIP are allowed", Lanravio.Properties.Resources.BC3_Error_0, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void bt_help_Click(object sender, RoutedEventArgs e)
        {
            // Each tuple pairs a language label with the help document file shown for it.
            var Camposhelp = new List<Tuple<string, string>>() {
                Tuple.Create("English","Quantity_Takeoff_EN.xps") };

            var help = new ShowHelp("The Project Quantity Takeoff Process", Camposhelp);
            help.Show();
        }

        /// <summary>
        /// Default is null, and OnSelectedItemChanged runs whenever the bound selected entity
        /// changes.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem",
                                                                                                     typeof(IPersistEntity),
                                                                                                     typeof(PruebaBim),
                                                                                                     new UIPropertyMetadata(null, OnSelectedItemChanged));

        /// <summary>
        /// Can be called from a worker thread, because all UI work is marshalled to the dispatcher
        /// at ContextIdle priority. While matching is incomplete it shows progress, e.g. valor 0.5
        /// renders as 50.00 % in the current culture with the number of cached quantities. Once
        /// matching completes, it restores the white banner and rebuilds the drawings, opacity and
        /// activity highlight.
        /// </summary>
        public void Update_IsProcessing_Text(Double valor)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if(!Variables.IFC_MatchingObjectsCompleted)
                {
                    bd_view_mode.Background = System.Windows.Media.Brushes.Yellow;
                    tb_view_mode.Text = "** Processing ** " + valor.ToString("P2")
                                        + " ** ; Processed " + Variables.QuantitiesCache.Count().ToString("N0") + " properties.";
                }
                else
                {
                    bd_view_mode.Background = System.Windows.Media.Brushes.White;
                    Inicializa_DrawingControls();
                    UpdateModelOpacity();
                    UpdateSelectedActivity();
                }
            }), DispatcherPriority.ContextIdle);
        }

        public static bool IsFrom_DGQTTY_Panel = false;
        public static bool IsFrom_3D_Panel = false;
        /// <summary>
        /// Static and shared by all panel instances; the banner checks selected entities against it
        /// to flag selections that are out of context.
        /// </summary>
        private static readonly List<IPersistEntity> Lista_dg_Items = new List<IPersistEntity>();

        private static bool ModelLocked = false;

        public static bool InicialyzeDrawings = false;

        private void RemoveLostAssignedProperty(object sender, RoutedEventArgs e)
        {
            if(SelectedActivity == null)
                return;

            // After a removal the index is stepped back, so the item that shifts into the freed
            // slot is still checked. For example, with lost items at 0 and 1, removing item 0
            // moves item 1 to slot 0, and a-- makes the loop test slot 0 again.
            for(var a = 0; a < SelectedActivity.Quantities.Count; a++)
            {
                var p = SelectedActivity.Quantities[a];
                if(p == null)
                    continue;
                if(p.IsLost)
                {
                    // The cached property assignment is released before the quantity leaves the
                    // activity's list, so the two stay consistent.
                    RemoveAssignedProperty(p.PropertyItem, null); // Quita la cache de Properties 
                    SelectedActivity.Quantities.Remove(p); // quita de la lista de Properties
                    a--;
                }
            }
            UpdateGrid();
        }
        private void MouseClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            //Para mostrar el plano de corte
            if(Keyboard.IsKeyDown(Key.LeftShift))
            {
                ShowCuttingPlane();
                return;
            }

            //Para realizar las medidas
            if(Keyboard.IsKeyDown(Key.LeftAlt))
            {
                // Alt-click measuring reopens the measurement window if it was hidden.
                if(Me != null && !Me.IsVisible)
                    Me.Show();

                var p = e.GetPosition(DrawingControl_Main);
                var result = FindHit(p);

                if(result != null)
                {
                    // These visuals were saved from viewport children 9 and 10 on an earlier
                    // missed click. Here all line and point visuals are cleared and only those two
                    // are put back, so each is restored once before the references are dropped.
                    if(lines != null && points != null)
                    {
                        ClearPoints();
                        DrawingControl_Main.Viewport.Children.Add(lines);
                        DrawingControl_Main.Viewport.Children.Add(points);
                    }

                    lines = null;
                    points = null;

                    //Hemos obtenido una posición en la geometría del ifc
                    PointGeomInfo p3dWithTriangleIndex = GetClosestPoint(result);
                    Point3D point = new Point3D { X = p3dWithTriangleIndex.Point.X, Y = p3dWithTriangleIndex.Point.Y, Z = p3dWithTriangleIndex.Point.Z };

                    //Si el punto ya existe en la lista, lo borramos
                    var item = List3DPoints.LastOrDefault(x => x.Point.X == p3dWithTriangleIndex.Point.X && x.Point.Y == p3dWithTriangleIndex.Point.Y && x.Point.Z == p3dWithTriangleIndex.Point.Z);
                    var index = List3DPoints.IndexOf(item);
                    if(index >= 0 && index == List3DPoints.Count() - 1)
                    {
                        List3DPoints.Remove(item);
                        Me.ListaPuntos.Clear();
                        Me.dg_measures.ItemsSource = null;


                        // Rows are rebuilt with 1-based indices, so GetArea, GetPartialLenght and
                        // GetLenghtAcumulated for row i cover the first i points.
                        var i = 0;
                        foreach(var vertice in List3DPoints)
                        {
                            i++;
                            var area = GetArea(i);
                            // Point3D is a struct, so each Me.Add call receives its own copy of
                            // the reused variable.
                            point.X = vertice.Point.X;
                            point.Y = vertice.Point.Y;
                            point.Z = vertice.Point.Z;
                            Me.Add(point, GetPartialLenght(i), GetLenghtAcumulated(i), area.Item1, area.Item2, area.Item3, area.Item4);
                        }
                    }
                    else
                    {
                        List3DPoints.Add(p3dWithTriangleIndex);
                        // The first point has no segment or area yet, so its row is all zeros.
                        if(List3DPoints.Count() == 1)
                            Me.Add(point, 0, 0, 0, 0, 0, 0);
                        else if(List3DPoints.Count() > 1)
                        {
                            var area = GetArea(List3DPoints.Count());
                            Me.Add(point, GetPartialLenght(Count()), GetLenghtAcumulated(Count()), area.Item1, area.Item2, area.Item3, area.Item4);
                        }
                    }
                }
                else
                {
                    //Limpiamos las líneas y puntos adicionales añadidos a los drawings 
                    if(DrawingControl_Main.Viewport.Children.Count > 9)
                    {
                        lines = DrawingControl_Main.Viewport.Children[9];
                        points = DrawingControl_Main.Viewport.Children[10];
                    }
                    ClearPoints();
                }
            }
            else if(Me != null)
            {
                //Limpiamos las líneas y puntos adicionales añadidos a los drawings 
                ClearPoints();
                List3DPoints.Clear();
                Me.Clear_Grid();
            }

            void ClearPoints()
            {
                // The loop runs backwards so that removing a child does not shift the indices of
                // children not yet visited.
                for(var a = (DrawingControl_Main.Viewport.Children.Count() - 1); a >= 0; a--)
                {
                    var type = DrawingControl_Main.Viewport.Children[a];
                    if(type.GetType() == typeof(LinesVisual3D) || type.GetType() == typeof(PointsVisual3D))
                        DrawingControl_Main.Viewport.Children.Remove(type);
                }
            }
        }

        public void IFCCapture_Image()
        {
            // The window title is later passed to ffmpeg to pick the window to grab, so a title
            // that fails the ASCII check stops the capture.
            var Windows_Title = Application.Current.MainWindow.Title;
            if(project.InvalidASCIICodes(Windows_Title))
                return;

            // Setting isRecording to false makes the crop rectangle skip the quantities grid width
            // on the left.
            Variables.isRecording = false;
            // The banner, colour legend rectangles and tool icons are hidden so they do not appear
            // in the image; the finally block shows them again even when capture fails or returns
            // early.
            OcultaAyudas(true);
            try
            {
                // Deletes every file in the record directory before a new capture.
                ClearImgDir();

                using(var saveDialog = new System.Windows.Forms.SaveFileDialog()
                {
                    Filter = "PNG Files (*.png)|*.png",
                    FileName = SanitizeFileName(tb_view_mode.Text)
                })
                {
                    if(saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // Save document
                        var filePathName = saveDialog.FileName;
                        var Directory = Path.GetDirectoryName(filePathName) + Path.DirectorySeparatorChar;
                        var Name_File = Path.GetFileName(filePathName);

                        // The static error flag is reset before capturing, because SaveVideoFrame
                        // sets it only on failure.
                        SavingProcessfError = false;
                        SaveVideoFrame(Directory, Name_File, MainFrame, true);

                        if(SavingProcessfError == true)
                        {
                            MessageBox.Show(Lanravio.Properties.Resources.Dialog_Error_capturing_Image_Text_1, Lanravio.Properties.Resources.Dialog_Error_capturing_Image_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        try
                        {
                            // With shell execute on, the saved PNG opens in the default image
                            // viewer.
                            Process.Start(new ProcessStartInfo(filePathName) { UseShellExecute = true }); // Be sure to specify: UseShellExecute = true       
                        }
                        catch(Exception ex)
                        {
                            MessageBox.Show(Lanravio.Properties.Resources.Dialog_Error_Opening_Image_Txt_1 + "\t" + Name_File + "\n" + ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            finally
            {
                OcultaAyudas(false);
            }
        }

        /// <summary>
        /// Every space and every character that Path reports as invalid in file names becomes '_',
        /// e.g. "Mode: A/B" becomes "Mode__A_B".
        /// </summary>
        static string SanitizeFileName(string text)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(text.Select(c => c == ' ' || invalid.Contains(c) ? '_' : c).ToArray());
        }

        public void ClearImgDir()
        {
            var fileNames = Directory.GetFiles(Variables.recordDir);
            for(var i = 0; i < fileNames.Length; i++)
            {
                if(System.IO.File.Exists(fileNames[i]))
                    System.IO.File.Delete(fileNames[i]);
            }
        }

        public void OcultaAyudas(bool hide)
        {
            bd_view_mode.Visibility = hide ? Visibility.Hidden : Visibility.Visible;
            Rect_Amarillo.Visibility = hide ? Visibility.Hidden : Visibility.Visible;
            Rect_Lila.Visibility = hide ? Visibility.Hidden : Visibility.Visible;
            Rect_Naranja.Visibility = hide ? Visibility.Hidden : Visibility.Visible;
            Rect_Rojo.Visibility = hide ? Visibility.Hidden : Visibility.Visible;
            Rect_Verde.Visibility = hide ? Visibility.Hidden : Visibility.Visible;
            Im_Measurement.Visibility = hide ? Visibility.Hidden : Visibility.Visible;
            Im_ZoomExtend.Visibility = hide ? Visibility.Hidden : Visibility.Visible;
            bt_help.Visibility = hide ? Visibility.Hidden : Visibility.Visible;
        }

        private void gr_quantities_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Stores the combined width of the first two grid columns; GetCropRectangle uses it as
            // the left offset to cut the quantities area out of still captures.
            AnchoDGQtties = MainFrame.ColumnDefinitions[0].Width.Value +
                            MainFrame.ColumnDefinitions[1].Width.Value;
        }

        /// <summary>
        /// Saving a snapshot of the UIElement to file
        /// </summary>
        /// <param name="directory">Target directory for the cropped image, ending with a directory separator</param>
        /// <param name="filename">Image file name</param>
        /// <param name="source">UIElement to capture</param>
        /// <param name="cropCapture">True to crop image</param>
        /// <returns>True if all went well</returns>
        public static bool SaveVideoFrame(string directory, string filename, System.Windows.UIElement source, bool cropCapture)
        {
            // The raw grab always goes into the record directory. Only the cropped PNG is written
            // to the caller's directory, and without cropping the raw file is the result.
            var fullPath = Path.Combine(Variables.recordDir, filename);

            string windowTitle = null;
            var cropRect = System.Drawing.Rectangle.Empty;

            // Layout is refreshed and the title and crop rectangle are read on the UI thread at
            // Render priority, so the sizes match what is on screen. The ffmpeg call below then
            // runs on the calling thread and blocks it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                source.UpdateLayout();
                windowTitle = Application.Current.MainWindow.Title;
                if(cropCapture)
                    cropRect = GetCropRectangle(source);
            }, DispatcherPriority.Render);

            if(!CaptureWindow(windowTitle, fullPath))
            {
                SavingProcessfError = true;
                return false;
            }

            var finalPath = fullPath;

            if(cropCapture)
            {
                finalPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(filename) + ".png");
                CropImage(fullPath, finalPath, cropRect);
            }

            // Each result path is appended as a "file '...'" line, the list format that ffmpeg's
            // concat input reads.
            File.AppendAllText(Path.Combine(Variables.recordDir, "images.txt"), $"file '{finalPath}'{Environment.NewLine}");

            return true;
        }

        private static string GetFfmpegPath()
        {
            // Uses the entry assembly's folder, or the current directory if there is no entry
            // assembly location.
            var exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location) ?? ".";
            return Path.Combine(exeDir, "ffmpeg", "ffmpeg.exe");
        }

        private static bool CaptureWindow(string windowTitle, string outputPath)
        {
            var escapedTitle = EscapeArgument(windowTitle);

            // gdigrab grabs the window whose title matches; -frames:v 1 takes a single frame, -y
            // overwrites an existing file, and -nostdin stops ffmpeg from waiting on console
            // input.
            var startInfo = new ProcessStartInfo
            {
                FileName = GetFfmpegPath(),
                Arguments = $"-y -nostdin -loglevel error -f gdigrab -i title=\"{escapedTitle}\" -frames:v 1 \"{EscapeArgument(outputPath)}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                using(var process = Process.Start(startInfo))
                {
                    // Waits at most CaptureTimeoutMs; a stalled ffmpeg is killed and counted as
                    // failure.
                    if(!process.WaitForExit(CaptureTimeoutMs))
                    {
                        // ffmpeg stalled
                        try
                        {
                            process.Kill();
                        }
                        catch(InvalidOperationException)
                        {
                            // Process already exited between WaitForExit returning false and Kill — ignore
                        }
                        return false;
                    }

                    // Success needs both a zero exit code and an output file that exists.
                    return process.ExitCode == 0 && File.Exists(outputPath);
                }
            }
            catch(System.ComponentModel.Win32Exception)
            {
                // ffmpeg executable not found or failed to start
                return false;
            }
        }

        /// <summary>
        /// Escapes a value for use inside double quotes on a Windows command line. Backslashes are
        /// doubled only when they precede a quote or the end of the string, and each quote gets one
        /// more backslash. For example, a\"b becomes a\\\"b, and C:\dir\ becomes C:\dir\\ so the
        /// trailing backslash does not escape the closing quote. Backslashes in the middle of the
        /// text are left as they are.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            var sb = new StringBuilder();
            var backslashes = 0;
            foreach(var c in value)
            {
                if(c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if(c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        private static System.Drawing.Rectangle GetCropRectangle(System.Windows.UIElement source)
        {
            var origin = source.TranslatePoint(new Point(0, 0), Application.Current.MainWindow);
            var dpi = VisualTreeHelper.GetDpi(source);

            // During recording the full source is kept; for still captures the quantities grid
            // width is skipped on the left.
            var leftOffset = Variables.isRecording ? 0 : AnchoDGQtties;

            // Converts from device-independent units to pixels and trims 5 units from each edge.
            // For example, origin (0,0), width 1000, height 600, offset 300 and scale 1.5 give x
            // 457, y 7, width 1035 and height 885.
            return new System.Drawing.Rectangle(
                (int)((origin.X + leftOffset + 5) * dpi.DpiScaleX),
                (int)((origin.Y + 5) * dpi.DpiScaleX),
                (int)((source.RenderSize.Width - leftOffset - 10) * dpi.DpiScaleX),
                (int)((source.RenderSize.Height - 10) * dpi.DpiScaleX));
        }

        private static void CropImage(string inputPath, string outputPath, System.Drawing.Rectangle cropRect)
        {
            Bitmap cropped;
            using(var original = new Bitmap(inputPath))
            {
                // Clipping the rectangle to the bitmap bounds stops Clone from being asked for
                // pixels outside the captured image.
                cropRect.Intersect(new System.Drawing.Rectangle(0, 0, original.Width, original.Height));
                // The crop is cloned out before the original is disposed, which releases the
                // source file before the PNG is saved.
                cropped = original.Clone(cropRect, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            }
            using(cropped)
            {
                cropped.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
